/*
 * Wraps an external popup-ad SDK for interstitial and rewarded-video ads and reports the ad's
 * lifecycle through the base class's onPopup* callbacks. For either ad type the constructor starts
 * initInstance. That method waits, retrying every 30 seconds, until the window content is a Panel.
 * It then initializes the SDK at most once per process under a shared semaphore and calls
 * createPopup to get a popup that draws into _PopupRoot. The show methods put _PopupRoot into the
 * caller's grid, and the AdClosed handler takes it out and calls createPopup again, so the next ad
 * is prepared straight after each close.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using Calvevel.Diagnostics;
using System.Threading;
using Windows.UI.Xaml.Media;

namespace Calvevel.Ad
{
    partial class AdDealsSDK : CALVEVEL_BASE_SDK
    {
        /// <summary>
        /// The SDK popup for the current Mode. It is null until createPopup finishes, and each
        /// createPopup call replaces it.
        /// </summary>
        private AdDealsUniversalSDKW81.Views.UserControls.AdDealsPopupAd _PopupAd;
        /// <summary>
        /// One-slot semaphore shared by all instances, so concurrent initInstance calls run init
        /// and createPopup one at a time.
        /// </summary>
        private static SemaphoreSlim _InitSemaphore = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Static, so once InitSDK succeeds, later instances skip it and only reapply consent.
        /// </summary>
        private static Boolean _Inited = false;
        /// <summary>
        /// Non-null only while a retry is pending; initInstance checks it so a second timer is
        /// never started.
        /// </summary>
        private DispatcherTimer _reInitTimer;

        /// <summary>
        /// Set by ShowInterstitial and cleared by close or hide; HideInterstitial does nothing
        /// while it is false.
        /// </summary>
        private Boolean _isDisplayed = false;
        /// <summary>
        /// Overlay host handed to GetPopupAd. It is moved between parent grids and never recreated.
        /// </summary>
        private readonly Grid _PopupRoot;
        /// <summary>
        /// Cleared when a video is shown and set by VideoRewardGranted; AdClosed reads it to tell a
        /// finished video from a cancelled one.
        /// </summary>
        private bool _IsVideoRewardGranted;
        public AdDealsSDK(Ad_Client adClient, String p1, String p2, AdType type)
            : base(Advertiser.AdDeals, "AdDeals", adClient, p1, p2, type)
        {
            // Full-size overlay in semi-transparent black that takes hit tests, so taps behind the
            // ad don't reach the app.
            _PopupRoot = new Grid()
            {
                Background = new SolidColorBrush(Color.FromArgb(0x88, 0, 0, 0)),
                IsHitTestVisible = true,
                Visibility = Visibility.Collapsed,
                VerticalAlignment = VerticalAlignment.Stretch,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };

            // Other ad types get no SDK setup, so _PopupAd stays null and both ready checks return
            // false.
            if (type == AdType.Interstitial || type == AdType.RedardedVideo)
            {
                // initInstance is async void, so the constructor returns before the SDK is ready.
                this.initInstance(p1, p2, adClient);
            }
        }

        public override void Dispose()
        {
            // A pending reinit would bring the disposed instance back to life.
            this._reInitTimer?.Stop();
            this._reInitTimer = null;
            // Unhooks the popup's handlers and drops the reference so no further SDK events reach
            // this instance.
            this.deletePopup();
        }

        public override void HideInterstitial()
        {
            if (this._isDisplayed)
            {
                try
                {
                    if (this._PopupAd.Parent != null)
                    {
                        (this._PopupAd.Parent as Popup).IsOpen = false;
                    }
                    // Puts the app root back at full opacity.
                    var root = AdDealsSDK.getRoot();
                    if (root != null)
                    {
                        root.Opacity = 1;
                    }

                    // Detaches the overlay, then builds a fresh popup so a new interstitial starts
                    // caching for the next show.
                    this.removeFromAppGrid();
                    this.createPopup();
                    _isDisplayed = false;


                }
                catch (Exception err)
                {
                    Logger.LogError("AdDeals hide interstitial:", err);
                }
            }
        }
        public async override Task<Boolean> IsInterstitialReady()
        {
            // The check itself is synchronous; the yield makes the returned task finish
            // asynchronously.
            await Task.Yield();
            if (this._PopupAd != null && this.Mode == AdType.Interstitial)
            {
                // A rewarded-video instance always gets false here; it uses IsVideoReady instead.
                return this._PopupAd.IsCachedAdAvailable();
            }
            return false;
        }

        public async override Task<Boolean> ShowInterstitial(Grid parentGrid)
        {
            if (await this.IsInterstitialReady())
            {
                // A UIElement can have only one parent, so the overlay is detached from any
                // earlier grid before it is added here.
                this.removeFromAppGrid();
                parentGrid.Children.Add(this._PopupRoot);
                UIHelper.RunPopupShowAnimation(this._PopupRoot);
                this._PopupAd.ShowAd();
                this._isDisplayed = true;
                this.onPopupAdStart(null);
                return true;
            }
            else
            {
                Logger.Log("AdDeals: Cached data IS NOT Available");
                // Caching starts only if none is already running, so repeated failed shows don't
                // stack requests. The outcome arrives through CacheAdSuccess or CacheAdFailed.
                if (this._PopupAd != null && !this._PopupAd.IsCachingAd())
                {
                    this._PopupAd.CacheAd();
                    this.onPopupRequest(null);
                }
                return false;
            }
        }
        public async override Task<Boolean> IsVideoReady()
        {
            if (this._PopupAd != null && this.Mode == AdType.RedardedVideo)
            {
                // Video mode asks the SDK directly; createPopup makes no CacheAd call for videos.
                return await this._PopupAd.IsVideoAvailable();
            }
            return false;
        }
        public async override Task<Boolean> ShowRewardedVideo(Grid parentGrid)
        {
            if (await this.IsVideoReady())
            {
                // Cleared before showing so a grant from an earlier video can't count for this
                // one.
                _IsVideoRewardGranted = false;
                this.removeFromAppGrid();
                parentGrid.Children.Add(this._PopupRoot);
                UIHelper.RunPopupShowAnimation(this._PopupRoot);
                this._PopupAd.ShowAd();
                this.onPopupAdStart(null);
                return true;
            }
            else
            {
                Logger.Log("AdDeals: Video IS NOT Available");
                return false;
            }
        }


        private async void initInstance(String appID, String appKey, Ad_Client adClient)
        {
            // When the content is not yet a Panel (for example at launch), a 30-second timer
            // retries the whole method, and nothing else happens until then.
            var root = AdDealsSDK.getRoot();
            if (root == null)
            {
                if (this._reInitTimer == null)
                {
                    Logger.Log("AdDeals start reInit timer");
                    this._reInitTimer = new DispatcherTimer();
                    this._reInitTimer.Interval = TimeSpan.FromSeconds(30);
                    // The handler nulls the field before retrying. Dispose also nulls it, so a
                    // disposed instance ignores a late tick.
                    this._reInitTimer.Tick += (sender, e) => {
                        Logger.Log("AdDeals reInit timer tick");
                        if (this._reInitTimer != null)
                        {
                            this._reInitTimer.Stop();
                            this._reInitTimer = null;
                            this.initInstance(appID, appKey, adClient);
                        }
                    };
                    this._reInitTimer.Start();
                }
                return;
            }

            // Held across both init and createPopup, so the SDK is set up before any instance asks
            // it for a popup.
            await AdDealsSDK._InitSemaphore.WaitAsync();
            try
            {
                await AdDealsSDK.init(appID, appKey, adClient, root);
            }
            catch (Exception err)
            {
                // On failure the semaphore is still released and no popup is created. No retry is
                // scheduled, so _PopupAd stays null.
                Logger.LogError("AdDeals init", err);
                _InitSemaphore.Release();
                return;
            }
            this.createPopup();
            _InitSemaphore.Release();

        }

        /// <summary>
        /// The app's root panel; null while the window's content is not a Panel.
        /// </summary>
        private static Panel getRoot()
        {
            return Window.Current?.Content as Panel;
        }

        private static async Task init(String appID, String appKey, Ad_Client adClient, Panel root)
        {
            Logger.Log("AdDeals: Init");
            // InitSDK is retried only while earlier calls returned false; a false result leaves
            // _Inited false, so the next instance tries again.
            if (!AdDealsSDK._Inited)
            {
                if (adClient.TestMode)
                {
                    // test ids
                    AdDealsSDK._Inited = await AdDealsUniversalSDKW81.AdManager.InitSDK(root, "YOUR_TEST_APP_ID", "YOUR_TEST_APP_KEY");
                }
                else
                {
                    AdDealsSDK._Inited = await AdDealsUniversalSDKW81.AdManager.InitSDK(root, appID, appKey);
                }
            }
            if (AdDealsSDK._Inited)
            {
                // Consent is set on every init call: a non-EU client gets Unknown, and an EU
                // client gets Accepted or Declined from GdprConsentAccepted.
                AdDealsUniversalSDKW81.AdManager.SetConsent(adClient.IsEU ? (adClient.GdprConsentAccepted ? AdDealsUniversalSDKW81.AdManager.PrivacyPolicyConsent.Accepted : AdDealsUniversalSDKW81.AdManager.PrivacyPolicyConsent.Declined) : AdDealsUniversalSDKW81.AdManager.PrivacyPolicyConsent.Unknown);
                Logger.Log("AdDeals: Inited");
            }
        }

        private async void createPopup()
        {
            // Detaches the previous popup's handlers first, so only one popup raises events into
            // this instance.
            this.deletePopup();
            // If the root is gone, _PopupAd stays null after the delete above.
            if (AdDealsSDK.getRoot() != null)
            {
                Logger.Log("AdDeals: createPopup: " + this.Mode);
                this._PopupAd = await AdDealsUniversalSDKW81.AdManager.GetPopupAd(this._PopupRoot, this.Mode == AdType.RedardedVideo ? AdDealsUniversalSDKW81.AdManager.AdKind.RewardedVideo : AdDealsUniversalSDKW81.AdManager.AdKind.Interstitial);
                this._PopupAd.CacheAdFailed += this._PopupAd_CacheAdFailed;
                this._PopupAd.CacheAdSuccess += this._PopupAd_CacheAdSuccess;
                this._PopupAd.AdClosed += this._PopupAd_AdClosed;
                this._PopupAd.AdClicked += this._PopupAd_AdClicked;
                this._PopupAd.MinDelayBtwAdsNotReached += this._PopupAd_MinDelayBtwAdsNotReached;
                this._PopupAd.ShowAdFailed += _PopupAd_ShowAdFailed;
                this._PopupAd.ShowAdSuccess += _PopupAd_ShowAdSuccess;
                this._PopupAd.VideoRewardGranted += this._PopupAd_VideoRewardGranted;

                // Only interstitials prefetch here; video availability is checked at show time.
                if (this.Mode == AdType.Interstitial)
                {
                    var isCached = await this._PopupAd.CacheAd();
                    Logger.Log("AdDeals: createPopup: isCached = " + isCached);
                }

                // Raised for both modes once the popup exists, whether or not caching succeeded.
                this.onPopupRequest(null);
            }
        }
        private void deletePopup()
        {
            if (this._PopupAd != null)
            {
                this._PopupAd.CacheAdFailed -= this._PopupAd_CacheAdFailed;
                this._PopupAd.CacheAdSuccess -= this._PopupAd_CacheAdSuccess;
                this._PopupAd.AdClosed -= this._PopupAd_AdClosed;
                this._PopupAd.AdClicked -= this._PopupAd_AdClicked;
                this._PopupAd.MinDelayBtwAdsNotReached -= this._PopupAd_MinDelayBtwAdsNotReached;
                this._PopupAd.VideoRewardGranted -= this._PopupAd_VideoRewardGranted;
                this._PopupAd.ShowAdFailed -= _PopupAd_ShowAdFailed;
                this._PopupAd.ShowAdSuccess -= _PopupAd_ShowAdSuccess;
                this._PopupAd = null;
            }
        }

        private void removeFromAppGrid()
        {
            // Works for any Panel parent, which is the only kind ShowInterstitial and
            // ShowRewardedVideo ever attach the overlay to.
            if (this._PopupRoot.Parent != null)
            {
                (this._PopupRoot.Parent as Panel).Children.Remove(this._PopupRoot);
            }
        }

        void _PopupAd_VideoRewardGranted(object sender, EventArgs e)
        {
            Logger.Log("AdDeals: _PopupAd_VideoRewardGranted");
            // A grant only counts in rewarded-video mode, and it is what keeps AdClosed from
            // reporting a cancel.
            if (this.Mode == AdType.RedardedVideo)
            {
                _IsVideoRewardGranted = true;
                this.onRewardedVideoGranted(null);
            }
        }

        async void _PopupAd_AdClosed(object sender, EventArgs e)
        {
            this._PopupRoot.Visibility = Visibility.Collapsed;
            // A cancel is reported only when a rewarded video closes without a grant;
            // interstitials go straight to onPopupAdEnd.
            if (!_IsVideoRewardGranted && this.Mode == AdType.RedardedVideo)
            {
                this.onPopupCancel(null);
            }
            _IsVideoRewardGranted = false;
            this.onPopupAdEnd(null);
            this.removeFromAppGrid();
            Logger.Log("AdDeals: _PopupAd_AdClosed");
            this._isDisplayed = false;
            // The yield returns control to the SDK's event raise before createPopup unhooks and
            // replaces the popup raising this event.
            await Task.Yield();
            this.createPopup();
        }

        void _PopupAd_MinDelayBtwAdsNotReached(object sender, EventArgs e)
        {
            Logger.Log("AdDeals: _PopupAd_MinDelayBtwAdsNotReached");
        }

        void _PopupAd_AdClicked(object sender, EventArgs e)
        {
            this.onPopupClick(null);
            Logger.Log("AdDeals: _PopupAd_AdClicked");
        }

        void _PopupAd_CacheAdSuccess(object sender, EventArgs e)
        {
            // A successful cache is reported as a load, and the next show can then succeed.
            this.onPopupLoad(null);
            Logger.Log("AdDeals: _PopupAd_CacheAdSuccess");
        }

        void _PopupAd_CacheAdFailed(object sender, EventArgs e)
        {
            // A failed cache is reported as a fail. Nothing retries here; the next
            // ShowInterstitial call starts caching again.
            this.onPopupFail(null);
            Logger.Log("AdDeals: _PopupAd_CacheAdFailed");
        }

        void _PopupAd_ShowAdSuccess(object sender, EventArgs e)
        {
            Logger.Log("AdDeals: _PopupAd_ShowAdSuccess");
        }

        void _PopupAd_ShowAdFailed(object sender, EventArgs e)
        {
            Logger.Log("AdDeals: _PopupAd_ShowAdFailed");
        }
    }
}
