/*
 * Supplies a browser user-agent string and uses a hard-coded fallback until InitAsync has read the
 * real one from a WebView. InitAsync is serialized by a semaphore, so concurrent callers wait and
 * only a caller that finds no stored value loads the page. A blank result leaves the fallback in
 * use, and a later call tries again.
 */
using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.UI.Xaml.Controls;
using Calvevel.Diagnostics;

namespace Calvevel.Ad
{
    class UserAgentHelper
    {
        private static string _UserAgent = null;

        /// <summary>
        /// Returned by UserAgent whenever the loaded value is null or blank.
        /// </summary>
        public static string _UserAgentDefault = "Mozilla/5.0 (compatible; MSIE 10.0; Windows NT 6.2; WOW64; Trident/6.0)";


        public static string UserAgent
        {
            get
            {
                if (!string.IsNullOrWhiteSpace(_UserAgent))
                    return _UserAgent;
                return _UserAgentDefault;
            }
        }

        private static SemaphoreSlim _InitSemaphore = new SemaphoreSlim(1, 1);

        async public static Task InitAsync()
        {
            await _InitSemaphore.WaitAsync();

            try
            {
                if (string.IsNullOrWhiteSpace(_UserAgent))
                    _UserAgent = await readUserAgentFromWebView();

            }
            finally
            {
                _InitSemaphore.Release();
            }
        }
        

        private static WebView _View = null;

        private async static Task<string> readUserAgentFromWebView()
        {
            // Starts with no free slot, so the await below blocks until the page script notifies
            // and the handler releases the semaphore.
            var signal_done = new SemaphoreSlim(0, 1);
            string res = null;
            
            _View = new WebView();
            _View.ScriptNotify += (sender,args) =>
            {
                res = args.Value;

                signal_done.Release();
            };
            // The inline page reports navigator.userAgent through window.external.notify when it
            // loads, which raises ScriptNotify.
            _View.NavigateToString(@"<!DOCTYPE HTML PUBLIC ""-//W3C//DTD HTML 4.01 Transitional//EN"">
                            <html>
                            <head>
                                <script language=""javascript"" type=""text/javascript"">
                                    function notifyUA() { window.external.notify(navigator.userAgent); } 
                                </script>
                            </head>
                            <body onload=""notifyUA();""></body>
                            </html>");

            await signal_done.WaitAsync();
            _View = null;

            return res;
        }
    }
}
