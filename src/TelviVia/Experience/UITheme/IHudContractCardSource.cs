namespace TelviVia.Experience.UITheme
{
    /// <summary>
    /// A surface source that exposes the current contract card state next to its Changed event.
    /// </summary>
    public interface IHudContractCardSource : IHudSurfaceSource
    {
        HudContractCardState Current { get; }
    }
}
