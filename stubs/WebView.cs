// Stand-in for UWP's WebView: a page host without layout. Navigations are real GETs through
// System.Net.Http; a loaded page's scripts run with Jint, with window, window.external.notify,
// navigator.userAgent and setTimeout as globals and no DOM. Each navigation starts a fresh engine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Jint;
using Jint.Native;
using Windows.Foundation;
using Windows.UI.Xaml.Navigation;
using Windows.Web.Http;

namespace Windows.Web.Http
{
    public sealed class HttpMethod
    {
        public HttpMethod(string method) { Method = method; }
        public static HttpMethod Get { get; } = new HttpMethod("GET");
        public string Method { get; }
    }

    public sealed class HttpRequestMessage
    {
        public HttpRequestMessage(HttpMethod method, Uri uri) { Method = method; RequestUri = uri; }
        public HttpMethod Method { get; }
        public Uri RequestUri { get; }
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
    }
}

namespace Windows.UI.Xaml.Navigation
{
    public delegate void LoadCompletedEventHandler(object sender, NavigationEventArgs e);

    public sealed class NavigationEventArgs
    {
        internal NavigationEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
    }
}

namespace Windows.UI.Xaml.Controls
{
    public delegate void NotifyEventHandler(object sender, NotifyEventArgs e);

    public sealed class NotifyEventArgs
    {
        internal NotifyEventArgs(string value) { Value = value; }
        public string Value { get; }
    }

    public sealed class WebViewNavigationStartingEventArgs
    {
        internal WebViewNavigationStartingEventArgs(Uri uri) { Uri = uri; }
        public Uri Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class WebViewNavigationCompletedEventArgs
    {
        internal WebViewNavigationCompletedEventArgs(Uri uri, bool isSuccess) { Uri = uri; IsSuccess = isSuccess; }
        public Uri Uri { get; }
        public bool IsSuccess { get; }
    }

    public sealed class WebView : FrameworkElement
    {
        /// <summary>What the stand-in sends as its User-Agent and gives scripts as navigator.userAgent.</summary>
        const string UserAgent = "Mozilla/5.0 (Windows NT 10.0; Win64; x64) WebViewStandIn/1.0";

        static readonly global::System.Net.Http.HttpClient Http = new global::System.Net.Http.HttpClient(new global::System.Net.Http.HttpClientHandler
        {
            // This stub accepts a certificate without policy errors, and also any certificate that
            // Stubs.StubServer.IsOwnCertificate matches. UWP's WebView fails the navigation on a
            // certificate error instead.
            ServerCertificateCustomValidationCallback = (message, certificate, chain, errors) => errors == SslPolicyErrors.None || Stubs.StubServer.IsOwnCertificate(certificate)
        });
        /// <summary>
        /// Only inline script bodies run here. A tag with a src attribute gives its empty body, and
        /// the file it names is never fetched, while a browser loads and runs it.
        /// </summary>
        static readonly Regex Scripts = new Regex(@"<script[^>]*>(.*?)</script>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
        static readonly Regex OnLoad = new Regex(@"<body[^>]*\sonload\s*=\s*""([^""]*)""", RegexOptions.IgnoreCase);

        Engine _Engine;
        int _Navigation;

        public event TypedEventHandler<WebView, WebViewNavigationStartingEventArgs> NavigationStarting;
        public event TypedEventHandler<WebView, WebViewNavigationCompletedEventArgs> NavigationCompleted;
        public event LoadCompletedEventHandler LoadCompleted;
        public event NotifyEventHandler ScriptNotify;

        public void Navigate(Uri source) => NavigateWithHttpRequestMessage(new HttpRequestMessage(HttpMethod.Get, source));

        public void NavigateWithHttpRequestMessage(HttpRequestMessage requestMessage) => start(requestMessage.RequestUri, requestMessage, null);

        public void NavigateToString(string text) => start(null, null, text);

        /// <summary>Ends the current navigation and page: its scripts, timers and notifications.</summary>
        public void Stop()
        {
            _Navigation++;
            // Dropping the engine makes later InvokeScriptAsync calls fail and silences pending
            // setTimeout callbacks and notify calls. UWP's WebView.Stop only halts loading and
            // keeps the page that is shown.
            _Engine = null;
        }

        /// <summary>Calls the page's global function of that name on the UI thread; fails without one.</summary>
        public IAsyncOperation<string> InvokeScriptAsync(string scriptName, IEnumerable<string> arguments)
        {
            var result = new TaskCompletionSource<string>();
            var posted = Application.PostToUI(() =>
            {
                try
                {
                    if (_Engine == null) throw new InvalidOperationException("No page is loaded.");
                    var value = _Engine.Invoke(scriptName, (arguments ?? Enumerable.Empty<string>()).ToArray<object>());
                    result.SetResult(value.IsUndefined() || value.IsNull() ? "" : value.ToString());
                }
                catch (Exception e)
                {
                    result.SetException(e);
                }
            });
            if (!posted) result.SetException(new InvalidOperationException("No app is running."));
            return result.Task.AsAsyncOperation();
        }

        void start(Uri uri, HttpRequestMessage request, string html)
        {
            int navigation = ++_Navigation;
            _Engine = null;
            Application.PostToUI(async () =>
            {
                var starting = new WebViewNavigationStartingEventArgs(uri);
                NavigationStarting?.Invoke(this, starting);
                if (starting.Cancel || navigation != _Navigation) return;
                bool success = true;
                if (request != null)
                {
                    (success, html) = await get(request);
                    if (navigation != _Navigation) return;
                }
                if (success) runPage(html, navigation);
                NavigationCompleted?.Invoke(this, new WebViewNavigationCompletedEventArgs(uri, success));
                LoadCompleted?.Invoke(this, new NavigationEventArgs(uri));
            });
        }

        static async Task<(bool, string)> get(HttpRequestMessage request)
        {
            try
            {
                using var message = new global::System.Net.Http.HttpRequestMessage(new global::System.Net.Http.HttpMethod(request.Method.Method), request.RequestUri);
                foreach (var header in request.Headers) message.Headers.TryAddWithoutValidation(header.Key, header.Value);
                if (!request.Headers.ContainsKey("User-Agent")) message.Headers.TryAddWithoutValidation("User-Agent", UserAgent);
                using var response = await Http.SendAsync(message);
                return (response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            }
            catch (Exception)
            {
                return (false, null);
            }
        }

        void runPage(string html, int navigation)
        {
            var engine = new Engine(options => options.TimeoutInterval(TimeSpan.FromSeconds(10)));
            engine.SetValue("window", engine.Global);
            engine.SetValue("external", new External(this, navigation));
            engine.Execute("var navigator = { userAgent: " + JsonSerializer.Serialize(UserAgent) + " };");
            // This setTimeout takes only a function and a delay, returns nothing and has no
            // clearTimeout. A browser's setTimeout returns a timer id and passes extra arguments
            // on to the function.
            engine.SetValue("setTimeout", new Action<JsValue, double>((function, ms) =>
                Application.PostToUI(() => { if (navigation == _Navigation) run(() => engine.Invoke(function)); }, TimeSpan.FromMilliseconds(ms))));
            _Engine = engine;
            foreach (Match script in Scripts.Matches(html))
                run(() => engine.Execute(script.Groups[1].Value));
            // Only an onload attribute on the body tag runs, after all inline scripts. A handler
            // that a script assigns to window.onload is never called here, though a browser would
            // call it.
            var onload = OnLoad.Match(html);
            if (onload.Success)
                run(() => engine.Execute(WebUtility.HtmlDecode(onload.Groups[1].Value)));
        }

        /// <summary>A script error ends that script only, as in a browser.</summary>
        static void run(Action script)
        {
            try { script(); }
            catch (Exception e) { Console.Error.WriteLine("WebView script error: " + e.Message); }
        }

        /// <summary>window.external: notify(text) raises ScriptNotify while the page is current.</summary>
        public sealed class External
        {
            readonly WebView _View;
            readonly int _Navigation;
            internal External(WebView view, int navigation) { _View = view; _Navigation = navigation; }

            /// <summary>
            /// Any page may notify here. UWP raises ScriptNotify only for pages whose URI the app's
            /// content URI rules allow.
            /// </summary>
            public void notify(string value)
            {
                Application.PostToUI(() =>
                {
                    if (_Navigation == _View._Navigation) _View.ScriptNotify?.Invoke(_View, new NotifyEventArgs(value));
                });
            }
        }
    }
}
