/*
 * Classifies a reward result: only Granted uses up the action id, and Deferred, NoHeadroom and any
 * other result leave it pending.
 */
namespace TelleTec.Modules.Quota
{
    public static class QuotaRewardOutcome
    {
        /// <summary>Whether the action id is consumed and must not be re-sent. Only Granted consumes it;
        /// rejections and provider errors remain pending so the behaviour can correct them.</summary>
        public static bool Consumes(QuotaRewardResult result) => result == QuotaRewardResult.Granted;

        /// <summary>Whether a behaviour must keep this action pending for a later correction or retry.</summary>
        public static bool IsRetryEligible(QuotaRewardResult result) => !Consumes(result);
    }
}
