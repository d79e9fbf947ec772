/*
 * Forwards capacity reads and growth requests to the registered sales capacity service. Arguments
 * are checked before the lookup, and absence or faults become -1 or false.
 * RequiredLengthForAppendedItem is plain arithmetic that needs no service.
 */
namespace TelleTec.Modules.Sales
{
    /// <summary>
    /// Forwarding door to the sales capacity service: reads the current capacity and asks the
    /// service to grow it when items are appended.
    /// </summary>
    public static class SalesCapacity
    {
        /// <summary>True while a presentation is installed and publishes the capacity capability.</summary>
        public static bool IsAvailable =>
            ModuleCapabilityRegistry.IsAvailable("zenririx.sales.capacity");

        /// <summary>Current active capacity, or -1 when the port is absent or faults.</summary>
        public static int CurrentCapacity
        {
            get
            {
                if (!ModuleCapabilityRegistry.TryGet("zenririx.sales.capacity", out ISalesCapacityService service))
                {
                    return -1;
                }

                try
                {
                    // -1 cannot be confused with a real capacity of zero, so callers can tell a
                    // missing or failing service from an empty list.
                    return service.CurrentCapacity;
                }
                catch (System.Exception ex)
                {
                    ModuleDiagnostics.WarnOnce(
                        "sales.currentCapacity",
                        "[Sales] Capacity read failed: " + ex.GetType().Name + ": " + ex.Message);
                    return -1;
                }
            }
        }

        /// <summary>
        /// Ensures current capacity covers <paramref name="itemCount"/> items and
        /// <paramref name="vehicleCount"/> vehicles. False on a bad parameter, an absent port,
        /// or a faulting call.
        /// </summary>
        public static bool EnsureCapacity(int itemCount, int vehicleCount)
        {
            // At least one item or vehicle must be requested: (0, 0) and any negative count return
            // false without touching the service.
            if (itemCount < 0 || vehicleCount < 0 || itemCount + vehicleCount <= 0)
            {
                return false;
            }

            if (!ModuleCapabilityRegistry.TryGet("zenririx.sales.capacity", out ISalesCapacityService service))
            {
                return false;
            }

            try
            {
                return service.EnsureCapacity(itemCount, vehicleCount);
            }
            catch (System.Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "sales.ensureCapacity",
                    $"[Sales] EnsureCapacity({itemCount}, {vehicleCount}) failed: "
                        + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Ensures the port has enough capacity for one newly appended item at
        /// <paramref name="newItemIndex"/> and <paramref name="vehicleCount"/> vehicles.
        /// False on parameter error, absent port, or faulting call.
        /// </summary>
        public static bool EnsureCapacityForAppendedItem(int newItemIndex, int vehicleCount)
        {
            // Zero is accepted for both arguments here; only negatives are refused before the
            // lookup.
            if (newItemIndex < 0 || vehicleCount < 0)
            {
                return false;
            }

            if (!ModuleCapabilityRegistry.TryGet("zenririx.sales.capacity", out ISalesCapacityService service))
            {
                return false;
            }

            try
            {
                return service.EnsureCapacityForAppendedItem(newItemIndex, vehicleCount);
            }
            catch (System.Exception ex)
            {
                ModuleDiagnostics.WarnOnce(
                    "sales.ensureCapacityForAppendedItem",
                    $"[Sales] EnsureCapacityForAppendedItem({newItemIndex}, {vehicleCount}) " +
                    "failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The length required for a confirmed append: new index + 1 + vehicles, and never less
        /// than one more than the current length.
        /// </summary>
        public static int RequiredLengthForAppendedItem(int currentLength, int newItemIndex, int vehicleCount)
        {
            int appended = System.Math.Max(0, newItemIndex);
            int unlocks = System.Math.Max(0, vehicleCount);
            int current = System.Math.Max(0, currentLength);
            // Negative inputs count as zero. Example: index 4, 2 vehicles, current length 5 gives
            // max(4 + 1 + 2, 6) = 7; index 1, no vehicles, length 9 gives max(2, 10) = 10, so the
            // result always exceeds the current length by at least one.
            return System.Math.Max(appended + 1 + unlocks, current + 1);
        }
    }
}
