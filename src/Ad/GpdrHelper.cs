/*
 * Keeps the two consent strings used as the accepted and denied values, which can be replaced by
 * values reported from a hidden web view. UpdateGDPRString loads the consent page in a WebView.
 * When the page script notifies, its JSON is parsed as an InitResponse, and both strings are
 * overwritten if the accepted string is non-blank. Parse failures are logged and the current
 * strings stay in place.
 */
using System;
using Newtonsoft.Json;
using Windows.Foundation;
using Windows.Storage;
using Windows.Storage.Streams;
using Windows.UI.Xaml.Controls;
using Calvevel.Diagnostics;
using System.Net.Http;

namespace Calvevel.Ad
{
    internal class GPDRHelper
    {
        public static string CONSENT_ACCEPTED_STRING = "BORfnl3ORfnl3ABABBENBW-AAAAfDAAA";
        public static string CONSENT_DENIED_STRING = "BORfnl3ORfnl3ABABBENBW-AAAAfCAAA";

        /// <summary>
        /// The consent page, whose script notifies JSON with both strings.
        /// </summary>
        public static string CONSENT_PAGE_URL = "https://puzzles.example/tags/c5fmq4rtev6lp329";

        /// <summary>
        /// Set before the WebView is created, so only the first call does any work and every later
        /// call returns at once, even if the page never answers.
        /// </summary>
        private static bool _IsConsentStringRequested = false;

        public static void UpdateGDPRString()
        {
            if (_IsConsentStringRequested)
                return;
            _IsConsentStringRequested = true;

            var wv = new WebView();

            wv.ScriptNotify += (sender, args) =>
                {
                    try {
                        var data = JsonConvert.DeserializeObject<InitResponse>(args.Value);

                        if (!string.IsNullOrWhiteSpace(data.CONSENT_ACCEPTED_STRING))
                        {
                            CONSENT_ACCEPTED_STRING = data.CONSENT_ACCEPTED_STRING;
                            CONSENT_DENIED_STRING = data.CONSENT_DENIED_STRING;
                        }
                    }
                    catch (Exception ex) {
                        Logger.LogError("UpdateGDPRString", ex);
                    }
                    wv = null;
                };

            wv.Navigate(new Uri(CONSENT_PAGE_URL));
        }
    }
}
