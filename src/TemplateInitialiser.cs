using NeonPlay;
using NeonPlay.Cache;
using UnityEngine;

namespace Template
{
    /// <summary>
    /// The start: when the engine wakes it, it acquires every manager of the template, which are
    /// then registered and initialised.
    /// </summary>
    public sealed class TemplateInitialiser : Initialiser
    {
        public string DeviceId { get { return SystemInfo.deviceUniqueIdentifier; } }

        public TemplateAnalyticsManager AnalyticsManager { get; private set; }
        public TemplateGameManager GameManager { get; private set; }
        public CacheManager CacheManager { get; private set; }

        protected override void Awake()
        {
            AnalyticsManager = AcquireManager<TemplateAnalyticsManager>();
            GameManager = AcquireManager<TemplateGameManager>();
            CacheManager = AcquireManager<CacheManager>();
            AcquireManager<TemplateDataManager>();
            AcquireManager<NadsAssetManager>();
            AcquireManager<NadsManager>();
            AcquireManager<PromotionManager>();

            base.Awake();
        }
    }
}
