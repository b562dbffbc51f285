/*
 * Logs a promotion's state (served or clicked), title and asset id as one line through Debug.Log.
 */
using NeonPlay;

namespace Template
{
    public sealed class TemplateAnalyticsManager : Manager
    {
        public enum PromotionState
        {
            Served,
            Clicked
        }

        public void LogPromotion(PromotionState state, string title, string assetId)
        {
            Debug.Log("Promotion " + state + ": " + title + " (" + assetId + ")");
        }
    }
}
