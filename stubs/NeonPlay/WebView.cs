// Plain stand-in for the device's web view, not a browser: it opens an existing page, raises
// onOpened on the next frame, and lets the host act as the user through Current.
using System;
using System.Collections;
using System.Text.RegularExpressions;
using UnityEngine;

namespace NeonPlay
{
    public sealed class WebView : MonoBehaviour
    {
        public enum Orientation
        {
            Portrait,
            Landscape
        }

        /// <summary>The open web view, for the host to tap and close.</summary>
        public static WebView Current { get; private set; }

        public event Action<string> onOpened;
        public event Action<string> onStoreOpened;
        public event Action<string> onClosed;

        public string Url { get; private set; }

        public Orientation ScreenOrientation { get; private set; }

        /// <summary>Null when the page does not exist.</summary>
        public static WebView OpenWebView(string url, string title, string close, bool showUrlBar, bool transparent, Orientation orientation)
        {
            if (!System.IO.File.Exists(new Uri(url).LocalPath))
            {
                return null;
            }

            Current = new WebView { Url = url, ScreenOrientation = orientation };
            Current.StartCoroutine(Current.Open());
            return Current;
        }

        private IEnumerator Open()
        {
            yield return null;

            if (onOpened != null)
            {
                onOpened(Url);
            }
        }

        /// <summary>Taps the page's first link, which the page names as its store link.</summary>
        public void TapStoreLink()
        {
            string page = System.IO.File.ReadAllText(new Uri(Url).LocalPath);
            string link = Regex.Match(page, "href=\"([^\"]*)\"").Groups[1].Value;

            if (onStoreOpened != null)
            {
                onStoreOpened(link);
            }
        }

        public void Close()
        {
            Current = null;

            if (onClosed != null)
            {
                onClosed(Url);
            }
        }
    }
}
