// Stand-in for WebBug, the client of the vendor's manifest, ad and share service, which cannot be
// reached here. It holds only the members the app calls and never has a manifest, so the app takes
// its no-manifest path: no web tabs, no ad, no share items. Compiled into EventLogConsolidator.
using System;
using System.Collections.Generic;
using System.Windows.Media.Imaging;

namespace EventLogConsolidator
{
    public static class WebBug
    {
        public enum TextRelation
        {
            Overlay,
            ImageRightOfText,
            ImageLeftOfText,
            ImageAboveText,
            ImageBelowText
        }

        public class WebAction
        {
            public string Title { get; set; }

            public string Url { get; set; }
        }

        public class ShareAction
        {
        }

        public class TabInfo
        {
            public DateTime LastUpdated { get; set; }

            public string Url { get; set; }
        }

        public class WebImage
        {
            public BitmapImage Image { get; set; }

            public TextRelation TextRelation { get; set; }
        }

        private static readonly Dictionary<string, WebAction> _actionItems = new Dictionary<string, WebAction>
        {
            { "learn_more", new WebAction { Title = string.Empty, Url = string.Empty } }
        };

        public static bool HasManifest
        {
            get { return false; }
        }

        public static Dictionary<string, WebAction> ActionItems
        {
            get { return _actionItems; }
        }

        public static Dictionary<string, ShareAction> ShareItems
        {
            get { return new Dictionary<string, ShareAction>(); }
        }

        public static Dictionary<string, TabInfo> TabItems
        {
            get { return new Dictionary<string, TabInfo>(); }
        }

        /// <summary>
        /// Would fetch the manifest; there is none to fetch.
        /// </summary>
        public static void Initialize()
        {
        }

        public static void LoadManifestData()
        {
        }

        public static WebImage GetImage(string name)
        {
            return null;
        }

        public static void PerformShareAction(string target)
        {
        }

        public static void SendShareCounts()
        {
        }
    }
}
