/*
 * Builds and shows an HTML promotion advert. CreateAdvert downloads each asset URL into the cache
 * and uses a Chain to wait until every download has finished. It then reads the cached template,
 * replaces its {{...}} placeholders with the store URL and asset file names, and writes the result
 * to a fixed file under persistent data. DisplayHtml later opens that file in a web view, logs
 * served and clicked analytics, and runs the caller's completion when the view closes. If the
 * store was opened, completion is held in deepLinkAction until the app pauses or a timeout fires.
 */
namespace Template
{
    using System;
    using System.Collections;
    using System.Text.RegularExpressions;

    using NeonPlay;

    using NeonPlay.Cache;
    using NeonPlay.Collections.Generic;

    using NeonPlay.Helper;
    using NeonPlay.Io;
    using NeonPlay.Io.Path;

    using UnityEngine;

    using Debug = NeonPlay.Debug;

    public sealed class PromotionManager : Manager
    {
        /// <summary>
        /// Name of the bundled asset set passed to ExtractAssets when an advert is built.
        /// </summary>
        private const string AdvertAsset = "Promo";
        private const string AdvertFilename = "advert.html";

        /// <summary>
        /// Used both as the cache directory for downloaded assets and as the folder under
        /// persistent data that receives the finished page.
        /// </summary>
        private const string DirectoryName = "Promo";

        /// <summary>
        /// A converted store URL recognised as a deep link has its scheme replaced with this value.
        /// </summary>
        private const string DeepLinkScheme = "deeplink";
        private const string UrlKey = "url";
        /// <summary>
        /// Seconds to wait after the advert closes before running a deferred completion that no
        /// application pause has already run.
        /// </summary>
        private const float DeepLinkTimeout = 10f;

        FileManager fileManager;
        NadsAssetManager assetManager;

        /// <summary>
        /// Deferred completion set when the view closes after a store click; whichever of the pause
        /// handler or the timeout runs first invokes it and clears it, so it runs once.
        /// </summary>
        Action deepLinkAction;

        //================================================================================
        // Accessor methods
        //--------------------------------------------------------------------------------

        private TemplateInitialiser TemplateInitialiser { get { return (TemplateInitialiser)Initialiser; } }
        private TemplateAnalyticsManager AnalyticsManager { get { return TemplateInitialiser.AnalyticsManager; } }
        private TemplateGameManager GameManager { get { return TemplateInitialiser.GameManager; } }
        private CacheManager CacheManager { get { return TemplateInitialiser.CacheManager; } }

        //================================================================================
        // Manager implementation
        //--------------------------------------------------------------------------------

        protected override void OnRegister()
        {
            base.OnRegister();

            // Both managers are acquired at registration, so CreateAdvert and the parsing methods
            // rely on OnRegister having already run.
            fileManager = Initialiser.AcquireManager<FileManager>();
            assetManager = Initialiser.AcquireManager<NadsAssetManager>();
        }

        //================================================================================
        // Private methods
        //--------------------------------------------------------------------------------

        private void DownloadAsset(string url, Chain chain, string extension = null)
        {
            // An already cached file only has its path handle disposed and adds nothing to the
            // chain; a missing file registers one chain operation that the download completes, so
            // the chain waits only for real downloads.
            var cacheComplete = new Action<CacheManager.IFilePath>(filePath =>
            {
                if (filePath.Exists)
                {
                    filePath.Dispose();
                }
                else
                {
                    assetManager.DownloadAsset(url, filePath, chain.AddOperation());
                }
            });

            CacheManager.GetPath(DirectoryName, url, cacheComplete, extension);
        }

        private static string ConvertStoreUrl(string storeUrl, string deepLinkId, TemplateGameHelper.DeepLinkType deepLinkType)
        {
            var uri = new Uri(storeUrl);
            var convertedUrl = TemplateGameHelper.ConvertStoreUrl(storeUrl, deepLinkId, deepLinkType);

            // Only URLs that TemplateGameHelper treats as deep links are rewritten; other store
            // URLs are returned exactly as converted.
            if (TemplateGameHelper.IsDeepLink(convertedUrl))
            {
                convertedUrl = new UriBuilder(convertedUrl)
                {
                    Scheme = DeepLinkScheme
                }.ToString();
            }

            return convertedUrl;
        }

        private string ParseHtml(string html, Dictionary<NadsManager.AssetType, SystemPath> assetPathMap, string storeUrl)
        {
            // Non-greedy match of {{name}} with the name in group 1; for example, "{{url}}
            // {{templatesrc}}" yields "url" and then "templatesrc".
            var regex = new Regex(@"\{{(.*?)\}}");
            var match = regex.Match(html);

            while (match.Success)
            {
                var key = match.Groups[1].Value;

                // The url key is matched case-insensitively and replaced with the converted store
                // URL.
                if (key.ToLower() == UrlKey)
                {
                    html = html.Replace("{{" + key + "}}", storeUrl);
                }
                else
                {
                    try
                    {
                        // The text "src" is stripped and the rest is parsed case-insensitively as
                        // an asset type, so "templatesrc" becomes AssetType.Template.
                        var removeSource = key.Replace("src", string.Empty);
                        // Enum.Parse throws ArgumentException for a name with no matching asset
                        // type; the catch below leaves that placeholder in the page unchanged.
                        var assetType = (NadsManager.AssetType)Enum.Parse(typeof(NadsManager.AssetType), removeSource, true);

                        SystemPath assetPath;
                        // A known type with no downloaded asset also keeps its placeholder;
                        // otherwise every occurrence is replaced with the cached file name only,
                        // so the page must sit next to its assets.
                        if (assetPathMap.TryGetValue(assetType, out assetPath))
                        {
                            html = html.Replace("{{" + key + "}}", assetPath.GetFilename());
                        }
                    }
                    catch (ArgumentException)
                    {
                        // Suppress Console Warning
                    }
                }

                // Matches come from the original text, so later replacements do not shift or hide
                // the remaining matches.
                match = match.NextMatch();
            }

            return html;
        }

        //--------------------------------------------------------------------------------

        private SystemPath HtmlPath { get { return SystemPath.PersistentDataPath.AppendRelativePath(DirectoryName).AppendRelativePath(AdvertFilename); } }

        /// <summary>
        /// Reads the cached template for url, applies the placeholder substitution, and writes the
        /// result to HtmlPath (Promo/advert.html under persistent data). onComplete runs only after
        /// the write finishes.
        /// </summary>
        private void ParseHtml(string url, Dictionary<NadsManager.AssetType, SystemPath> assetPathMap, string storeUrl, Action onComplete)
        {
            var readComplete = new Action<byte[]>(data =>
            {
                // The template is decoded as UTF-8 and encoded back as UTF-8 after substitution.
                var dataString = System.Text.Encoding.UTF8.GetString(data);
                dataString = ParseHtml(dataString, assetPathMap, storeUrl);
                var fileData = System.Text.Encoding.UTF8.GetBytes(dataString);

                var writeComplete = new DefaultAsynchronousOperation(() =>
                {
                    if (onComplete != null)
                    {
                        onComplete();
                    }
                });

                fileManager.WriteFile(HtmlPath, fileData, writeComplete, true);
            });

            var fileComplete = new Action<CacheManager.IFilePath>(filePath =>
            {
                // The reader operation is given the cache path handle, and readComplete receives
                // the file's bytes.
                var fileReader = new CacheManager.FilePathAsynchronousOperation<byte[]>(filePath, readComplete, null, true);
                fileManager.ReadFile(filePath.Path, fileReader, true);
            });

            CacheManager.GetPath(DirectoryName, url, fileComplete);
        }

        //================================================================================
        // Public methods
        //--------------------------------------------------------------------------------

        public void CreateAdvert(Dictionary<NadsManager.AssetType, string> assetUrlMap, string assetId, string storeUrl, string deepLinkId, Action onComplete)
        {
            string htmlUrl;
            // Without a Template entry there is no page to build; nothing is done and onComplete
            // is not called.
            if (assetUrlMap.TryGetValue(NadsManager.AssetType.Template, out htmlUrl))
            {
                CacheManager.ExtractAssets(AdvertAsset, DirectoryName);

                var assetPathMap = new Dictionary<NadsManager.AssetType, SystemPath>();

                // The chain's completion parses and writes the page only after every download has
                // reported, using the store URL converted for the BigNads deep link type.
                var finalChain = new Chain(() => { ParseHtml(htmlUrl, assetPathMap, ConvertStoreUrl(storeUrl, deepLinkId, TemplateGameHelper.DeepLinkType.BigNads), onComplete); });
                // This extra action keeps the chain open while downloads are still being
                // registered, so completion cannot fire early.
                var finalAction = finalChain.AddAction();

                foreach (var assetType in assetUrlMap.Keys)
                {
                    var assetUrl = assetUrlMap[assetType];

                    // Entries with a null or empty URL are skipped and get no path in the map, so
                    // their placeholders stay unresolved.
                    if (!string.IsNullOrEmpty(assetUrl))
                    {
                        var extension = NadsManager.GetFileExtention(assetType);

                        DownloadAsset(assetUrl, finalChain, extension);
                        // The expected cache path is recorded now from the same directory, URL and
                        // extension that DownloadAsset uses, so the name is known before the file
                        // exists.
                        assetPathMap.Add(assetType, CacheManager.GetPath(DirectoryName, assetUrl, extension));
                    }
                }

                // Releasing the holding action lets completion run right away when no download was
                // needed, or after the last pending download otherwise.
                finalAction();
            }
        }

        /// <summary>
        /// Shows the previously built page with "Close" as the close label.
        /// </summary>
        public bool DisplayAdvert(string title, Dictionary<NadsManager.AssetType, string> assetUrlMap, string assetId, Action onComplete, RuntimeConfiguration.Orientation orientation)
        {
            return DisplayHtml(title, assetUrlMap, assetId, "Close", onComplete, orientation);
        }

        /// <summary>
        /// When the application pauses while a completion is deferred, it runs at that point and is
        /// cleared so the timeout does nothing.
        /// </summary>
        private void OnApplicationPause(bool paused)
        {
            if (paused && (deepLinkAction != null))
            {
                deepLinkAction();
                deepLinkAction = null;
            }
        }

        /// <summary>
        /// Fallback for when no pause follows a store click: after DeepLinkTimeout seconds any
        /// completion still pending is run and cleared.
        /// </summary>
        private IEnumerator WaitForDeepLinkTimeout()
        {
            yield return new WaitForSeconds(DeepLinkTimeout);

            if (deepLinkAction != null)
            {
                deepLinkAction();
                deepLinkAction = null;
            }
        }

        bool DisplayHtml(string title, Dictionary<NadsManager.AssetType, string> assetUrlMap, string assetId, string close, Action onComplete, RuntimeConfiguration.Orientation runtimeOrientation)
        {
            // With no prepared page, or no web view to show it, completion runs at once so the caller
            // is not left waiting.
            if (File.Exists(HtmlPath))
            {
                string fileUrl = FilenameHelper.GetFileUrl(HtmlPath);
                       
                // The runtime orientation is mapped to the web view orientation by name;
                // Enum.Parse throws if no value has that name.
                var orientation = (WebView.Orientation)Enum.Parse(typeof(WebView.Orientation), runtimeOrientation.ToString(), true); 
                var webView = WebView.OpenWebView(fileUrl, title, close, false, false, orientation);

                if (webView != null)
                {
                    Action<string> onClosed = null;
                    Action<string> onOpened = null;
                    Action<string> onStoreOpened = null;

                    // Captured by the handlers below; it is set when the store is opened and read
                    // when the view closes.
                    var waitForDeepLink = false;

                    // Each handler unsubscribes itself, so each one acts at most once per shown
                    // advert.
                    onClosed = url =>
                    {
                        webView.onClosed -= onClosed;

                        // After a store click, completion is deferred until the app pauses or the
                        // timeout expires, whichever happens first.
                        if (waitForDeepLink)
                        {
                            deepLinkAction = onComplete;
                            StartCoroutine(WaitForDeepLinkTimeout());
                        }
                        else
                        {
                            onComplete();
                        }
                    };

                    onOpened = url =>
                    {
                        webView.onOpened -= onOpened;
                        AnalyticsManager.LogPromotion(TemplateAnalyticsManager.PromotionState.Served, title, assetId);
                    };

                    onStoreOpened = url =>
                    {
                        webView.onStoreOpened -= onStoreOpened;
                        waitForDeepLink = true;
                        AnalyticsManager.LogPromotion(TemplateAnalyticsManager.PromotionState.Clicked, title, assetId);
                    };

                    webView.onClosed += onClosed;
                    webView.onOpened += onOpened;
                    webView.onStoreOpened += onStoreOpened;
                }
                else
                {
                    onComplete();
                }
            }
            else
            {
                onComplete();
            }

            // Every path returns false, so callers of DisplayAdvert cannot tell from the result
            // whether the advert was shown.
            return false;
        }

        //================================================================================
        // Support classes
        //--------------------------------------------------------------------------------

        public class FileData
        {
            /// <summary>
            /// Pairs a relative file name with its contents.
            /// </summary>
            public readonly RelativePath Name;
            public readonly byte[] Data;

            public FileData(RelativePath filename, byte[] fileData)
            {
                Name = filename;
                Data = fileData;
            }
        }

        //--------------------------------------------------------------------------------

        class Chain
        {
            /// <summary>
            /// Runs once all actions handed out by AddAction have been called.
            /// </summary>
            readonly Action completionAction;

            /// <summary>
            /// Holds the actions still pending; the chain is complete when this set becomes empty.
            /// </summary>
            HashSet<Action> chainActionSet = new HashSet<Action>();

            public Chain(Action onComplete)
            {
                completionAction = onComplete;
            }

            /// <summary>
            /// Each returned action removes itself from the pending set when called. The call that
            /// empties the set runs the completion; for example, with a holding action and two
            /// downloads, the third call completes the chain.
            /// </summary>
            public Action AddAction()
            {
                Action action = null;
                action = new Action(() =>
                {
                    // A second call to the same action finds it already removed and throws.
                    if (!chainActionSet.Remove(action))
                    {
                        throw new InvalidOperationException("Action called twice");
                    }

                    // Completion can fire more than once if new actions are added after the set
                    // has emptied and are then called.
                    if (chainActionSet.Count == 0)
                    {
                        completionAction();
                    }
                });

                chainActionSet.Add(action);

                return action;
            }

            /// <summary>
            /// Wraps a new pending action in an asynchronous operation that can be passed to a
            /// download.
            /// </summary>
            public DefaultAsynchronousOperation AddOperation()
            {
                return new DefaultAsynchronousOperation(AddAction());
            }
        }
    }
}
