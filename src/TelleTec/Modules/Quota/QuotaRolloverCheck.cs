/*
 * A met quota shows as the fulfilment count increasing, for example from 3 to 4.
 */
namespace TelleTec.Modules.Quota
{
    public static class QuotaRolloverCheck
    {
        /// <summary>Whether a quota was met.</summary>
        public static bool QuotaAdvanced(int timesFulfilledBefore, int timesFulfilledAfter) => timesFulfilledAfter > timesFulfilledBefore;
    }
}
