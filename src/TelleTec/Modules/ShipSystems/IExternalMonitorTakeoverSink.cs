namespace TelleTec.Modules.ShipSystems;

/// <summary>A takeover-only optional presentation seam. Core obtains a normal monitor lease before calling it.</summary>
public interface IExternalMonitorTakeoverSink
{
    void BeginTakeover(object takeoverTexture);
    void UpdateTakeoverTexture(object takeoverTexture);
    void EndTakeover();
}
