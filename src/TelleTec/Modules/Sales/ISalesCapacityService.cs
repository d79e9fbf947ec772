namespace TelleTec.Modules.Sales;

/// <summary>Optional capability for presentation add-ons. Core owns the replacement and all
/// planning reads; implementations never raise or lower scan or iterator limits directly.</summary>
public interface ISalesCapacityService
{
    /// <summary>Positive count already granted by Core. Zero means unmodified capacity.</summary>
    int CurrentCapacity { get; }

    /// <summary>False when demand exceeds safe capacity.</summary>
    bool EnsureCapacity(int itemCount, int vehicleCount);

    /// <summary>Ensures capacity for item <paramref name="newItemIndex"/> before the list appends it.</summary>
    bool EnsureCapacityForAppendedItem(int newItemIndex, int vehicleCount);
}
