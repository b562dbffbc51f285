using System;

namespace Template
{
    public static class TemplateGameHelper
    {
        public enum DeepLinkType
        {
            BigNads
        }

        /// <summary>
        /// Adds a referrer query parameter carrying the deep link id and type, so the install that
        /// the store link brings is attributed.
        /// </summary>
        public static string ConvertStoreUrl(string storeUrl, string deepLinkId, DeepLinkType deepLinkType)
        {
            string referrer = "deep_link_id=" + deepLinkId + "&deep_link_type=" + deepLinkType;
            return storeUrl + (storeUrl.Contains("?") ? "&" : "?") + "referrer=" + Uri.EscapeDataString(referrer);
        }

        /// <summary>True when the scheme is a store's or app's own, not http or https.</summary>
        public static bool IsDeepLink(string url)
        {
            string scheme = new Uri(url).Scheme;
            return scheme != Uri.UriSchemeHttp && scheme != Uri.UriSchemeHttps;
        }
    }
}
