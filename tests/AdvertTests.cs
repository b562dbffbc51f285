/*
 * Exercises the advert path against the loopback service. It downloads an asset into the cache and
 * builds an advert page from a started session's stored promotion. It then shows that page in the
 * web view, taps and closes it, and builds store links. Each test wakes the initialiser on a
 * persistent data folder through Harness and pumps frames with RunUntil until the callback it
 * waits on has run.
 */
using System;
using System.IO;
using NeonPlay;
using NeonPlay.Collections.Generic;
using Template;
using Xunit;

namespace Tests
{
    public class AdvertTests
    {
        /// <summary>
        /// Records the error a download reports; its completion action fails the test, so a
        /// download that succeeds by mistake is caught.
        /// </summary>
        private sealed class FailedOperation : DefaultAsynchronousOperation
        {
            public string Error;

            public FailedOperation()
                : base(() => Assert.Fail("completed"))
            {
            }

            public override void OnFailed(string error)
            {
                Error = error;
            }
        }

        [Fact]
        public void DownloadWritesTheServedBytesAndAFailureReleasesThePath()
        {
            var initialiser = Harness.Wake();
            var assets = initialiser.AcquireManager<NadsAssetManager>();
            string url = Harness.BaseUrl + "/assets/bg.png";
            bool done = false;
            // GetPath hands the callback the cache file path for the url, and the download writes
            // the served bytes there before running the completion that sets done.
            initialiser.CacheManager.GetPath("Promo", url, filePath => assets.DownloadAsset(url, filePath, new DefaultAsynchronousOperation(() => done = true)));
            Harness.RunUntil(() => done);
            // The cached file must match data/assets/bg.png beside the program byte for byte; the
            // second GetPath, with no callback, is used here only for the path it returns.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "assets", "bg.png")),
                File.ReadAllBytes(initialiser.CacheManager.GetPath("Promo", url, (string)null).ToString()));

            string missing = Harness.BaseUrl + "/assets/missing.png";
            var failed = new FailedOperation();
            initialiser.CacheManager.GetPath("Promo", missing, filePath => assets.DownloadAsset(missing, filePath, failed));
            Harness.RunUntil(() => failed.Error != null);
            bool released = false;
            // After the failed download, the missing url's path holds no file, which is what the
            // test takes as the path being released.
            initialiser.CacheManager.GetPath("Promo", missing, filePath => released = !filePath.Exists);
            Assert.True(released);
        }

        /// <summary>Starts a session in the folder, then builds the advert of its promotion.</summary>
        private static Dictionary<NadsManager.AssetType, string> BuildAdvert(string folder, out TemplateInitialiser initialiser)
        {
            initialiser = Harness.Wake(folder);
            Harness.StartSession(initialiser);
            return BuildAdvert(initialiser);
        }

        /// <summary>
        /// Relies on GetPromotion answering before it returns, since the promotion is read on the
        /// next line; the advert is built from the first asset's map.
        /// </summary>
        private static Dictionary<NadsManager.AssetType, string> BuildAdvert(TemplateInitialiser initialiser)
        {
            NadsManager.StartResponse.Promotion promotion = null;
            initialiser.AcquireManager<NadsManager>().GetPromotion(found => promotion = found);
            var assetMap = promotion.assetList[0].AssetMap;
            bool built = false;
            initialiser.AcquireManager<PromotionManager>().CreateAdvert(assetMap, "other-advert", promotion.StoreUrl, "deep-1", () => built = true);
            Harness.RunUntil(() => built);
            return assetMap;
        }

        [Fact]
        public void AdvertNamesTheCachedFilesAndStoreLinkAndASecondBuildReusesThem()
        {
            string folder = Harness.NewFolder();
            TemplateInitialiser initialiser;
            var assetMap = BuildAdvert(folder, out initialiser);

            string html = File.ReadAllText(Path.Combine(folder, "Promo", "advert.html"));
            foreach (var type in new[] { NadsManager.AssetType.Bg, NadsManager.AssetType.Header, NadsManager.AssetType.PlayNow, NadsManager.AssetType.Free })
            {
                Assert.Contains("\"" + initialiser.CacheManager.GetPath("Promo", assetMap[type], (string)null).GetFilename() + "\"", html);
            }
            // The page must hold this exact store link, with deep-1 and BigNads inside the
            // percent-encoded referrer, while the version placeholder stays as written.
            Assert.Contains("href=\"deeplink://details/?id=com.example.other&referrer=deep_link_id%3Ddeep-1%26deep_link_type%3DBigNads\"", html);
            Assert.Contains("{{version}}", html);

            // Every cached file is backdated to 2000; after a second build only advert.html may
            // have a newer write time, showing the assets were reused and only the page rewritten.
            var old = new DateTime(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            foreach (string file in Directory.GetFiles(Path.Combine(folder, "Promo")))
            {
                File.SetLastWriteTimeUtc(file, old);
            }
            BuildAdvert(initialiser);
            foreach (string file in Directory.GetFiles(Path.Combine(folder, "Promo")))
            {
                Assert.Equal(Path.GetFileName(file) == "advert.html", File.GetLastWriteTimeUtc(file) != old);
            }
        }

        [Fact]
        public void ShownAdvertLogsAndCompletesOnCloseAfterTheDeepLinkTimeoutWhenTapped()
        {
            string folder = Harness.NewFolder();
            TemplateInitialiser initialiser;
            var assetMap = BuildAdvert(folder, out initialiser);
            var promotions = initialiser.AcquireManager<PromotionManager>();
            // The served and clicked lines are read from console output, so Console.Out is swapped
            // for a writer and restored in finally even when an assertion fails.
            var log = new StringWriter();
            var output = Console.Out;
            Console.SetOut(log);
            try
            {
                bool complete = false;
                promotions.DisplayAdvert("Other Game", assetMap, "other-advert", () => complete = true, RuntimeConfiguration.Orientation.Landscape);
                var view = WebView.Current;
                Assert.Equal(new Uri(Path.Combine(folder, "Promo", "advert.html")).AbsoluteUri, view.Url);
                Assert.Equal(WebView.Orientation.Landscape, view.ScreenOrientation);
                // The web view raises onOpened only on the next frame, so the served line can
                // appear only once frames run.
                Harness.RunUntil(() => log.ToString().Contains("Promotion Served: Other Game (other-advert)"));

                view.TapStoreLink();
                Assert.Contains("Promotion Clicked: Other Game (other-advert)", log.ToString());
                DateTime closed = DateTime.UtcNow;
                view.Close();
                // After a tap, completion comes no sooner than about ten seconds after the close;
                // the 15 second limit outlasts the default 10, and 9.9 leaves slack for timing.
                Harness.RunUntil(() => complete, 15);
                Assert.True(DateTime.UtcNow - closed >= TimeSpan.FromSeconds(9.9));

                // Without a tap, closing completes the advert during Close itself.
                complete = false;
                promotions.DisplayAdvert("Other Game", assetMap, "other-advert", () => complete = true, RuntimeConfiguration.Orientation.Portrait);
                WebView.Current.Close();
                Assert.True(complete);
            }
            finally
            {
                Console.SetOut(output);
            }
        }

        [Fact]
        public void WithNoPageTheAdvertCompletesAtOnce()
        {
            bool complete = false;
            // With an empty asset map there is no page, so completion runs during the call and no
            // web view is left open.
            Harness.Wake().AcquireManager<PromotionManager>().DisplayAdvert("Other Game", new Dictionary<NadsManager.AssetType, string>(), "other-advert", () => complete = true, RuntimeConfiguration.Orientation.Portrait);
            Assert.True(complete);
            Assert.Null(WebView.Current);
        }

        [Fact]
        public void StoreLinksCarryTheDeepLinkAndOnlyOwnSchemesAreDeepLinks()
        {
            // The referrer is appended as a query with its inner separators percent-encoded; an
            // https store url is not taken as a deep link, while a market url is.
            string url = TemplateGameHelper.ConvertStoreUrl("https://store.example/app", "deep-1", TemplateGameHelper.DeepLinkType.BigNads);
            Assert.Equal("https://store.example/app?referrer=deep_link_id%3Ddeep-1%26deep_link_type%3DBigNads", url);
            Assert.False(TemplateGameHelper.IsDeepLink(url));
            Assert.True(TemplateGameHelper.IsDeepLink("market://details?id=com.example.other"));
        }
    }
}
