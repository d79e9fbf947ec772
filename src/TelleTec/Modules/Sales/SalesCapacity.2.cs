/*
 * Wraps the registered ISalesCapacityService in static calls that check their arguments and look
 * the service up on every call. A missing service or a thrown exception becomes -1 or false, and
 * each failing call site is logged once. RequiredLengthForAppendedItem is separate arithmetic that
 * needs no service.
 */
using System;

namespace TelleTec.Modules.Sales
{
    /// <summary>
    /// Direct in-house API for the sales capacity service. Every call degrades
    /// (false / -1 result) while the capability is missing or throws.
    /// </summary>
    public static class SalesCapacity
    {
        const string CapabilityKey = "zenririx.sales.capacity";

        public static bool IsAvailable
        {
            get { return ModuleCapabilityRegistry.IsAvailable(CapabilityKey); }
        }

        public static int CurrentCapacity
        {
            get
            {
                ISalesCapacityService service;
                // -1 means no answer, whether the service is missing or its read throws.
                if (!ModuleCapabilityRegistry.TryGet(CapabilityKey, out service))
                    return -1;

                try { return service.CurrentCapacity; }
                catch (Exception ex)
                {
                    ModuleDiagnostics.WarnOnce("sales.currentCapacity",
                        "[Sales] Capacity read failed: " + ex.GetType().Name + ": " + ex.Message);
                    return -1;
                }
            }
        }

        public static bool EnsureCapacity(int itemCount, int vehicleCount)
        {
            // Rejects any negative count, and also a request for nothing such as (0, 0), before
            // the service is looked up.
            if (itemCount < 0 || vehicleCount < 0 || itemCount + vehicleCount <= 0)
                return false;

            ISalesCapacityService service;
            if (!ModuleCapabilityRegistry.TryGet(CapabilityKey, out service))
                return false;

            try { return service.EnsureCapacity(itemCount, vehicleCount); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("sales.ensureCapacity",
                    string.Format("[Sales] EnsureCapacity({0}, {1}) failed: ", itemCount, vehicleCount) +
                    ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        public static bool EnsureCapacityForAppendedItem(int newItemIndex, int vehicleCount)
        {
            // Only negative arguments are rejected here, so index 0 with no vehicles still reaches
            // the service.
            if (newItemIndex < 0 || vehicleCount < 0)
                return false;

            ISalesCapacityService service;
            if (!ModuleCapabilityRegistry.TryGet(CapabilityKey, out service))
                return false;

            try { return service.EnsureCapacityForAppendedItem(newItemIndex, vehicleCount); }
            catch (Exception ex)
            {
                ModuleDiagnostics.WarnOnce("sales.ensureCapacityForAppendedItem",
                    string.Format("[Sales] EnsureCapacityForAppendedItem({0}, {1}) ", newItemIndex, vehicleCount) +
                    "failed: " + ex.GetType().Name + ": " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Negative inputs are clamped to 0, and the result is at least currentLength + 1 and at
        /// least newItemIndex + 1 + vehicleCount. Example: length 5, index 5 and 2 vehicles give
        /// max(8, 6) = 8; length 10, index 3 and 1 vehicle give max(5, 11) = 11.
        /// </summary>
        public static int RequiredLengthForAppendedItem(int currentLength, int newItemIndex, int vehicleCount)
        {
            int itemIndex = Math.Max(0, newItemIndex);
            int vehicles = Math.Max(0, vehicleCount);
            int length = Math.Max(0, currentLength);
            return Math.Max(itemIndex + 1 + vehicles, length + 1);
        }
    }
}
