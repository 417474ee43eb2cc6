/*
 * Shows web ads in a UWP app. For banners, one WebView shared by all instances is navigated to the
 * URL in the first parameter, with GDPR query values added. For interstitials, a WebViewPopup is
 * loaded into a Grid the caller supplies. The constructor parses the second parameter into a
 * banner size and rotation, or an interstitial advertiser and size, then sets the canvas
 * transform. ShowBanner attaches the shared WebView to this instance's canvas and keeps it
 * invisible and unclickable until its first navigation completes; after that, navigations open in
 * the system browser. ShowInterstitial waits on a semaphore that is released by the popup's
 * success or failure events or by a 15-second timer, then reports the result.
 */
using System;
using System.Collections.Generic;
using Windows.UI.Xaml.Controls;
using Calvevel.Diagnostics;
using Windows.Storage;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI;
using System.Linq;
using Windows.System;
using Windows.Web.Http;

namespace Calvevel.Ad
{
    internal partial class CALVEVEL_SDK : CALVEVEL_BASE_SDK
    {
        /// <summary>
        /// Holds the shared banner WebView and carries the rotation transform; useView adds it to
        /// UI and releaseView removes it.
        /// </summary>
        private Canvas _Canvas;
        private bool _IsRotated;
        private int _Width;
        private int _Height;
        private int _InterWidth;
        private int _InterHeight;
        private string _InterAdvertizer;

        private Grid _InterstitialParent;
        private WebViewPopup _Popup;
        /// <summary>
        /// Set only by releaseSemaphore and read after the wait in ShowInterstitial; only a value
        /// of true counts as an ad.
        /// </summary>
        private bool? _HasAd;
        /// <summary>
        /// Created fresh on each ShowInterstitial with count 0 and maximum 1, so the wait ends only
        /// when releaseSemaphore runs.
        /// </summary>
        private System.Threading.SemaphoreSlim _WaitSemaphore;
        /// <summary>
        /// Its Tick runs the load-failed path, so a popup that never reports ends the wait after 15
        /// seconds with no ad.
        /// </summary>
        private DispatcherTimer _SemaphoreDeadlineTimer;

        public CALVEVEL_SDK(Ad_Client adClient, string p1, string p2, AdType type) : base(Advertiser.CALVEVELExt, "Calvevel", adClient, p1, p2, type)
        {
            _Canvas = new Canvas();
            _InterAdvertizer = "Unknown";

            _InterstitialParent = new Grid();
            _HasAd = false;
            _SemaphoreDeadlineTimer = new DispatcherTimer();
            _SemaphoreDeadlineTimer.Interval = TimeSpan.FromSeconds(15);

            try
            {
                // A non-numeric size makes Convert.ToInt32 throw; the error is logged, and any
                // fields assigned before the throw keep their values.
                parseSecondParameter();
            }
            catch (Exception e)
            {
                Logger.LogError("CALVEVEL_SDK parseSecondParameter", e);
            }

            // Must come after parsing, because rotate reads _IsRotated, _Width and _Height.
            rotate();

            _SemaphoreDeadlineTimer.Tick += (sender, e) =>
            {
                _popup_LoadFailed();
            };

            if (_Param1.StartsWith("http://"))
                _Param1 = _Param1.Replace("http://", "https://");
        }

        public override void Dispose()
        {
            releaseView();
            hideInterstitial();
        }

        public override async Task<bool> ShowBanner()
        {
            // Opacity 0 hides the banner until NavigationCompleted sets it to 1, and it also lets
            // NavigationStarting pass the first navigation through instead of opening it
            // externally.
            _Banner.Opacity = 0;
            _Banner.IsHitTestVisible = false;
            useView();
            navigateToExtUrl();

            // The result is true whether or not the page later loads.
            await Task.Yield();

            return true;
        }

        public override void HideBanner()
        {
            releaseView();
        }

        /// <summary>
        /// Three parts, "rotated|width|height", mean a banner, where any first value other than "0"
        /// rotates it. Two parts, "advertiser|WxH", mean an interstitial: "A|320x480" gives 320 by
        /// 480. Any other count keeps the client size with no rotation, and leaves _InterWidth at
        /// 0, so IsInterstitialReady is false.
        /// </summary>
        private void parseSecondParameter()
        {
            _Width = _AdClient.Width;
            _Height = _AdClient.Height;
            _IsRotated = false;

            var parameters = _Param2.Split('|');
            if (parameters.Length == 3) // is banner
            {
                _IsRotated = parameters[0] != "0";

                _Width = Convert.ToInt32(parameters[1]);
                _Height = Convert.ToInt32(parameters[2]);
            }
            else if (parameters.Length == 2) // is interstitial
            {
                _InterAdvertizer = parameters[0];

                var sizes = parameters[1].Split('x');
                if (sizes.Length == 2)
                {
                    _InterWidth = Convert.ToInt32(sizes[0]);
                    _InterHeight = Convert.ToInt32(sizes[1]);
                }
            }
        }

        /// <summary>
        /// In portrait 480x800 with a 320x50 banner, the canvas is turned -90 degrees about its
        /// top-left corner, which maps the strip to x 0..50, y -320..0. With TranslateX
        /// (480-50)/2=215 and TranslateY 800-(800-320)/2=560, it lands at x 215..265, y 240..560,
        /// centred. The landscape branch mirrors this with +90. The divisions are integer
        /// divisions.
        /// </summary>
        private void rotate()
        {
            if (_IsRotated)
            {
                if (_AdClient.Width < _AdClient.Height)
                {// if screen is in portrait
                    _Canvas.RenderTransformOrigin = new Windows.Foundation.Point(0, 0);
                    _Canvas.RenderTransform = new Windows.UI.Xaml.Media.CompositeTransform()
                    {
                        Rotation = -90,
                        TranslateX = (_AdClient.Width - _Height) / 2,
                        TranslateY = _AdClient.Height - (_AdClient.Height - _Width) / 2
                    };
                }
                else
                {// if screen is in landscape
                    _Canvas.RenderTransformOrigin = new Windows.Foundation.Point(0, 0);
                    _Canvas.RenderTransform = new Windows.UI.Xaml.Media.CompositeTransform()
                    {
                        Rotation = 90,
                        TranslateX = _AdClient.Width - (_AdClient.Width - _Height) / 2,
                        TranslateY = (_AdClient.Height - _Width) / 2
                    };
                }
            }
        }

        /// <summary>
        /// Static, so every instance shares one WebView. _WebViewParent records which canvas holds
        /// it, so useView can detach it from another instance's canvas first, because a XAML
        /// element can have only one parent.
        /// </summary>
        private static WebView _Banner = new WebView();
        private static Canvas _WebViewParent = null;
        private void useView()
        {
            if (_WebViewParent != null && _WebViewParent.Children.Contains(_Banner))
                _WebViewParent.Children.Remove(_Banner);

            _Banner.Width = _Width;
            _Banner.Height = _Height;
            _Banner.HorizontalAlignment =  Windows.UI.Xaml.HorizontalAlignment.Left;
            _Banner.VerticalAlignment = Windows.UI.Xaml.VerticalAlignment.Top;
            _Banner.Margin = new Thickness(0);

            // These handlers are added on every ShowBanner and removed by releaseView, so each
            // instance has at most one set on the shared WebView. The Contains checks in the handlers
            // make instances whose canvas no longer holds the banner ignore its events.
            _Banner.NavigationStarting += m_banner_NavigationStarting;
            // Each handler returns early unless this instance's canvas holds the banner.
            _Banner.NavigationCompleted += m_banner_NavigationCompleted;
            _Banner.ScriptNotify += m_banner_ScriptNotify;
            _Banner.LoadCompleted += m_banner_LoadCompleted;

            if (!_Canvas.Children.Contains(_Banner))
            {
                _WebViewParent = _Canvas;
                _Canvas.Children.Add(_Banner);
            }

            UI.Children.Add(_Canvas);
        }

        /// <summary>
        /// Removes this instance's handlers from the shared WebView, as useView's comment says.
        /// </summary>
        private void releaseView()
        {
            _Banner.NavigationStarting -= m_banner_NavigationStarting;
            _Banner.NavigationCompleted -= m_banner_NavigationCompleted;
            _Banner.ScriptNotify -= m_banner_ScriptNotify;
            _Banner.LoadCompleted -= m_banner_LoadCompleted;
            _Canvas.Children.Remove(_Banner);
            UI.Children.Remove(_Canvas);
        }

        /// <summary>
        /// Runs the mute script after each page load, so every new page in the banner is muted.
        /// </summary>
        private void m_banner_LoadCompleted(object sender, Windows.UI.Xaml.Navigation.NavigationEventArgs e)
        {
            if (!_Canvas.Children.Contains(_Banner))
                return;

            Calvevel.Diagnostics.Logger.Log("CALVEVEL_SDK: m_banner_LoadCompleted! args.Uri =" + e.Uri);

            mute();
        }

        private void m_banner_NavigationStarting(WebView sender, WebViewNavigationStartingEventArgs args)
        {
            if (!_Canvas.Children.Contains(_Banner))
            {
                return;
            }

            // Opacity is above 0 only after the first NavigationCompleted. Later navigations, such
            // as ad clicks, are cancelled in the WebView and handed to openAdLink.
            if (_Banner.Opacity > 0)
            {
                openAdLink(args.Uri.AbsoluteUri);
                args.Cancel = true;
            }
        }

        private async void mute()
        {
            // Mutes every video and audio element, recurses into iframes whose documents are
            // reachable, and reruns on each DOMSubtreeModified so that media added later is muted
            // too.
            var script = @"
                function mute()
                {
                    muteDocument(document);
                }

                function muteDocument(doc)
                {
                    var videos = doc.querySelectorAll('video'),
                    audios = doc.querySelectorAll('audio'),
                    iframes = doc.querySelectorAll('iframe');
                    [].forEach.call(videos, function(video) { video.muted = true; });
                    [].forEach.call(audios, function(audio) { audio.muted = true; }); 
                    [].forEach.call(iframes, function(iframe) 
                    { 
                        if (iframe)
                        {
                            if (iframe.contentDocument)
                                muteDocument(iframe.contentDocument);
                            else if (iframe.contentWindow && iframe.contentWindow.document)
                                muteDocument(iframe.contentWindow.document);
                        }
                    }); 
                }
                mute();
                document.addEventListener('DOMSubtreeModified', function(e) {mute();}, false);";

            try
            {
                // The script is run through eval, and any exception is discarded.
                await _Banner.InvokeScriptAsync("eval", new[] { script }).AsTask();
            }
            catch { }
        }

        private void navigateToExtUrl()
        {
            var request = new HttpRequestMessage(HttpMethod.Get, new Uri(string.Format("{0}{1}gdprApplies={2}&gdprApplies_bool={3}&gdpr_consent={4}", _Param1, (_Param1.Contains('?') ? "&" : "?"), Convert.ToInt16(_AdClient.IsEU),  _AdClient.IsEU.ToString().ToLower(), _AdClient.GdprConsent)));
            request.Headers.Add("User-Agent", UserAgentHelper.UserAgent);
            _Banner.NavigateWithHttpRequestMessage(request);
        }

        private void m_banner_NavigationCompleted(WebView sender, WebViewNavigationCompletedEventArgs args)
        {
            if (!_Canvas.Children.Contains(_Banner))
            {
                return;
            }

            Calvevel.Diagnostics.Logger.Log("CALVEVEL_SDK: m_banner_NavigationCompleted! args.Uri =" + args.Uri);
            // This makes the banner visible and clickable, and from here on NavigationStarting
            // sends navigations out of the WebView.
            _Banner.Opacity = 1;
            _Banner.IsHitTestVisible = true;
        }

        private void m_banner_ScriptNotify(object sender, NotifyEventArgs e)
        {
            if (!_Canvas.Children.Contains(_Banner))
            {
                return;
            }

            Calvevel.Diagnostics.Logger.Log("CALVEVEL_SDK: m_banner_ScriptNotify! e.Value =" + e.Value);

            processCommand(e.Value);
        }

        /// <summary>
        /// Returns true for recognised commands, but only the two consent-data commands trigger a
        /// reply to the page. The caller ignores the return value.
        /// </summary>
        private bool processCommand(string command)
        {
            if (command.StartsWith("log_"))
            {
                return true;
            }

            if (command == "getVendorConsents" || command == "getConsentData")
            {
                processQueue();
                return true;
            }

            if (command == "getPublisherConsents" || command == "ping" || command == "getVendorList")
                return true;

            return false;
        }

        private async void processQueue()
        {
            try
            {
                // Passes the EU flag as "true" or "false" together with the consent string to the
                // page function named here; a failure is logged.
                await _Banner.InvokeScriptAsync("MELTERIA_processQueue", new[] { _AdClient.IsEU.ToString().ToLower(), _AdClient.GdprConsent});
            }
            catch (Exception e)
            {
                Calvevel.Diagnostics.Logger.LogError("CALVEVEL_SDK processQueue", e);
            }
        }

        private async void openAdLink(string url)
        {
            Calvevel.Diagnostics.Logger.Log("CALVEVEL_SDK: open url = " + url);
            try
            {
                var uri = new System.Uri(url);
                // Only http and https links are launched. Other schemes and unparsable URLs end
                // here without a click being reported.
                if (!string.Equals(uri.Scheme, "http", StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(uri.Scheme, "https", StringComparison.OrdinalIgnoreCase))
                    return;

                // The click is reported before the browser is launched, so it is counted even if
                // the launch fails.
                onBannerClicked(null);
                await Launcher.LaunchUriAsync(uri);
            }
            catch { }
        }

        public override async Task<bool> IsInterstitialReady()
        {
            // Requires interstitial mode and a non-zero width parsed from the second parameter.
            if (Mode != AdType.Interstitial || _InterWidth == 0)
                return false;

            await Task.Yield();
            return true;
        }

        public override async Task<bool> ShowInterstitial(Grid parentGrid)
        {
            if (!await IsInterstitialReady())
                return false;

            _InterstitialParent = parentGrid;
            // Removes everything the caller's grid held before the popup is added.
            _InterstitialParent.Children.Clear();

            _Popup = new WebViewPopup()
            {
                WebViewSize = new Windows.Foundation.Size(_InterWidth, _InterHeight),
                SkipButton = _AdClient.SkipAdsButton,
                HasTitle = Mode == AdType.Interstitial
            };

            _InterstitialParent.Children.Add(_Popup);

            // The handlers are attached before Load, so a result reported during loading is not
            // missed.
            _Popup.LoadPageFailed += _popup_LoadFailed;
            _Popup.LoadPageSuccess += _popup_LoadSuccess;
            _Popup.ClosedButtonClick += _popup_ClosedButtonClick;

            _Popup.Load(_Param1, _AdClient);

            // wait while no response
            _WaitSemaphore = new System.Threading.SemaphoreSlim(0, 1);
            _SemaphoreDeadlineTimer.Start();
            await _WaitSemaphore.WaitAsync();

            // The request is reported after the wait on every path, followed by either a load or a
            // fail event.
            onPopupRequest(_InterAdvertizer);

            var hasAd = _HasAd.HasValue && _HasAd.Value;
            if (hasAd)
                onPopupLoad(_InterAdvertizer);
            else
                onPopupFail(_InterAdvertizer);

            return hasAd;
        }

        /// <summary>
        /// Stopping the timer keeps it from firing the failure path later. The CurrentCount check
        /// stops a second release from going past the maximum of 1, which would throw when both the
        /// timer and a popup event report.
        /// </summary>
        void releaseSemaphore(bool hasAd)
        {
            _SemaphoreDeadlineTimer.Stop();
            _HasAd = hasAd;

            if (_WaitSemaphore.CurrentCount == 0)
                _WaitSemaphore.Release();
        }

        public override void HideInterstitial()
        {
            hideInterstitial();
        }

        private void _popup_ClosedButtonClick()
        {
            hideInterstitial();
        }

        /// <summary>
        /// Success counts only if the popup is in the Loaded state; otherwise it is reported as no
        /// ad.
        /// </summary>
        private void _popup_LoadSuccess()
        {
            if (_Popup != null && (_Popup.CurrentState == WebViewPopup.State.Loaded))
            {
                onPopupAdStart(_InterAdvertizer);
                _Popup.Show();

                releaseSemaphore(true);
            }
            else
            {
                releaseSemaphore(false);
            }
        }

        /// <summary>
        /// Also run by the timer. It disposes the popup and drops the parent reference before
        /// ending the wait with no ad.
        /// </summary>
        private void _popup_LoadFailed()
        {
            _Popup?.Dispose();
            _Popup = null;
            _InterstitialParent = null;

            releaseSemaphore(false);
        }

        private void hideInterstitial()
        {
            if (_Popup != null)
            {
                // Ad end is reported only if the popup had reached the Dislayed state.
                if (_Popup.CurrentState == WebViewPopup.State.Dislayed)
                    onPopupAdEnd(_InterAdvertizer);

                _Popup.Dispose();
                _Popup = null;
            }
        }
    }
}
