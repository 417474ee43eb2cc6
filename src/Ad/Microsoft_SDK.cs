/*
 * Serves ads from the Microsoft Advertising WinRT SDK through the base SDK contract: a banner
 * AdControl, or a video InterstitialAd used in interstitial or rewarded mode, chosen by the type
 * passed to the constructor. ShowBanner builds a possibly rotated Canvas holding an AdControl
 * inside UI, then awaits a semaphore. The control's refresh or error event, or a 15-second
 * deadline timer, releases that semaphore. In interstitial and rewarded modes, one InterstitialAd
 * is created and asked for a video at construction. Its events drive the base class popup hooks,
 * and each close or cancel requests the next ad. After the first failed request, a 600-second
 * timer keeps retrying.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Advertising.WinRT.UI;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Media;
using Windows.Foundation;
using System.Threading;

namespace Calvevel.Ad
{
    partial class Microsoft_SDK : CALVEVEL_BASE_SDK
    {
        /// <summary>
        /// Current banner control, or null when no banner is up, since destroyBanner clears it.
        /// </summary>
        AdControl _AdControl = null;
        /// <summary>
        /// Banner result read by ShowBanner: null while a request is pending (set by createBanner),
        /// true after AdRefreshed, false after an error or timeout.
        /// </summary>
        bool? _HasAd = false;
        /// <summary>
        /// Created anew in each ShowBanner call, so releaseSemaphore relies on ShowBanner having
        /// run first.
        /// </summary>
        SemaphoreSlim _WaitSemaphore = null;
        /// <summary>
        /// Deadline for one banner request: its Tick calls releaseSemaphore(false), so a banner
        /// with neither a refresh nor an error within 15 seconds counts as no ad.
        /// </summary>
        Windows.UI.Xaml.DispatcherTimer _SemaphoreDeadlineTimer = new Windows.UI.Xaml.DispatcherTimer() { Interval = TimeSpan.FromSeconds(15) };
        /// <summary>
        /// Static, so it is shared by all instances; it is appended to each AdControl name and then
        /// incremented, so two banners of the same client size get names ending _0 and _1.
        /// </summary>
        private static int counter = 0;
        private bool _IsRotated = false;
        private int _Width;
        private int _Height;
        private string _UnitID = "";
        private InterstitialAd _InterstitialAd;
        /// <summary>
        /// Created on the first interstitial error and kept running; each tick calls requestAd.
        /// </summary>
        private Windows.UI.Xaml.DispatcherTimer _refreshTimer;

        public Microsoft_SDK(Ad_Client adClient, string p1, string p2, AdType type)
            : base(Advertiser.Microsoft, "Microsoft", adClient, p1, p2, type)
        {
            // Must run before createInterstitial, because requestAd reads _UnitID and _Param1.
            parseSecondParameter();

            //1. init SemaphoreDeadlineTimer
            _SemaphoreDeadlineTimer.Tick += (sender, e) =>
            {
                releaseSemaphore(false);
            };
            // Banner types create nothing here; ShowBanner builds the banner later.
            if (type == AdType.Interstitial || type == AdType.RedardedVideo)
            {
                createInterstitial();
            }

        }

        public override void Dispose()
        {
            destroyBanner();
            _AdControl?.Dispose();
            _SemaphoreDeadlineTimer.Stop();
            destroyInterstitial();
        }

        
        /// <summary>
        /// create a banner AD view
        /// 
        /// !!!USE IT AFTER 'UI' was initialized!!!
        /// !!!IT SHOULD BE CALLED ON UI THREAD!!!
        /// </summary>
       
        public override async Task<bool> ShowBanner()
        {
            //1. create UI
            createBanner();

            //2. wait
            // The semaphore starts at 0 with a maximum of 1, so WaitAsync blocks until
            // AdRefreshed, ErrorOccurred or the 15-second deadline timer calls releaseSemaphore.
            _WaitSemaphore = new SemaphoreSlim(0, 1);
            // Started only after the semaphore exists, so a tick always finds a semaphore to
            // release.
            _SemaphoreDeadlineTimer.Start();
            await _WaitSemaphore.WaitAsync();
            // A still-null _HasAd counts as no ad.
            return _HasAd != null && (bool)_HasAd;
        }

        /// <summary>
        /// The single completion point of a banner request: it stops the deadline so a timeout
        /// cannot follow a real result, and removes the banner on failure. The count check guards
        /// the semaphore's maximum of 1. A second call, such as an error after a timeout, only
        /// overwrites _HasAd instead of throwing SemaphoreFullException.
        /// </summary>
        private void releaseSemaphore(bool hasAd)
        {
            _SemaphoreDeadlineTimer.Stop();
            if (!hasAd)
            {
                destroyBanner();
            }
            _HasAd = hasAd;
            if (1 > _WaitSemaphore.CurrentCount)
            {
                _WaitSemaphore.Release();
            }
        }

        /// <summary>
        /// parse parameter 2.
        ///   format： "unit_id|IsRotated|width|height"
        /// </summary>
        private void parseSecondParameter()
        {
            // Example: "123|1|728|90" gives unit 123, rotated, 728 wide, 90 high. Any other part
            // count uses all of _Param2 as the unit and takes the client's size. A second field of
            // "0" means unrotated, and any other value means rotated. A non-numeric size makes
            // Convert.ToInt32 throw.
            var splits = _Param2.Split('|');
            if (splits.Length == 4)
            {
                _IsRotated = !splits[1].Equals("0");
                _Width = Convert.ToInt32(splits[2]);
                _Height = Convert.ToInt32(splits[3]);
                _UnitID = splits[0];
            }
            else
            {
                _UnitID = _Param2;
                _Width = _AdClient.Width;
                _Height = _AdClient.Height;
                _IsRotated = false;
            }
        }

        private void createBanner()
        {
            // Keeps at most one banner, removing the previous one together with its canvas.
            destroyBanner();

            //0. rotate
            Canvas canvas = new Canvas();
            // Rotates about the canvas top-left and centres the turned ad in the client. Example:
            // a client 100 wide and 800 high with a 728x90 ad gives -90 degrees, TranslateX
            // (100-90)/2=5 and TranslateY 800-(800-728)/2=764, so the ad spans x 5..95 and y
            // 36..764.
            if (_IsRotated)
            {
                if (_AdClient.Width < _AdClient.Height)
                {
                    canvas.RenderTransformOrigin = new Point(0, 0);
                    canvas.RenderTransform = new CompositeTransform()
                    {
                        Rotation = -90,
                        TranslateX = (_AdClient.Width - _Height) / 2,
                        TranslateY = _AdClient.Height - (_AdClient.Height - _Width) / 2
                    };
                }
                else
                {
                    // Wider-than-tall clients turn the other way. The ad's height is centred
                    // horizontally from the right edge, and its width is centred vertically.
                    canvas.RenderTransformOrigin = new Point(0, 0);
                    canvas.RenderTransform = new CompositeTransform()
                    {
                        Rotation = 90,
                        TranslateX = _AdClient.Width - (_AdClient.Width - _Height) / 2,
                        TranslateY = (_AdClient.Height - _Width) / 2
                    };
                }
            }

            //1. AdControl
            _AdControl = new AdControl()
            {
                AdUnitId = _AdClient.TestMode ? "10865270" : _UnitID,
                ApplicationId = _AdClient.TestMode ? "3f83fe91-d6be-434d-a0ae-7351c5a997f1" : _Param1,
                Height = this._Height,
                Width = this._Width,
                IsAutoRefreshEnabled = false,
                Name = "MS_Ad_Ctl_" + _AdClient.Height + "_" + _AdClient.Width + "_" + counter
            };
            // Incremented after naming, so the first banner uses 0.
            counter++;

            // Detached again in destroyBanner, so a removed control cannot resolve a later
            // request.
            _AdControl.AdRefreshed += adctrl_AdRefreshed;
            _AdControl.ErrorOccurred += adctrl_ErrorOccurred;
            canvas.Children.Add(_AdControl);
            // UI must already exist, and this must run on the UI thread.
            UI.Children.Add(canvas);

            // Marks the request pending until one of the two handlers or the deadline settles it.
            _HasAd = null;

        }

        private void destroyBanner()
        {
            if (null == _AdControl)
            {
                return;
            }
            _AdControl.AdRefreshed -= adctrl_AdRefreshed;
            _AdControl.ErrorOccurred -= adctrl_ErrorOccurred;
            // UI holds the rotation canvas that holds the control.
            UI.Children.Remove(_AdControl.Parent as UIElement);
            _AdControl = null;
        }


        void adctrl_ErrorOccurred(object sender, Microsoft.Advertising.WinRT.UI.AdErrorEventArgs e)
        {
            Calvevel.Diagnostics.Logger.Log("Microsoft adctrl_ErrorOccurred: " + e.ErrorMessage);
            //5. Failed, notify quit!
            releaseSemaphore(false);
        }

        void adctrl_AdRefreshed(object sender, RoutedEventArgs e)
        {
            Calvevel.Diagnostics.Logger.Log("Microsoft adctrl_AdRefreshed!");
            //5. Success, notify quit!
            releaseSemaphore(true);
        }

        public override async Task<bool> IsInterstitialReady()
        {
            // Yields so the check resumes asynchronously on the caller's context.
            await Task.Yield();
            return _InterstitialAd != null && InterstitialAdState.Ready == _InterstitialAd.State;
        }

        public override async Task<bool> ShowInterstitial(Grid parent)
        {
            await Task.Yield();
            // Rewarded instances get false here and must use ShowRewardedVideo; parent is not
            // used.
            return (Mode !=  AdType.Interstitial)? false : startInter();
        }

        private bool startInter()
        {
            Calvevel.Diagnostics.Logger.Log("Miscorost startInter: _InterstitialAd.State = " + (_InterstitialAd != null ? _InterstitialAd.State.ToString() : "null"));

            // Shows only what the SDK reports as Ready; otherwise returns false without
            // requesting.
            if (null == _InterstitialAd || InterstitialAdState.Ready != _InterstitialAd.State)
            {
                return false;
            }
            _InterstitialAd.Show();
            onPopupAdStart(null);
            return true;
        }

        /// <summary>
        /// hide interstitial AD
        /// </summary>
        public override void HideInterstitial()
        {
            // Only interstitial instances respond; rewarded ones end through the Completed or
            // Cancelled events.
            if (Mode != AdType.Interstitial)
            {
                return;
            }
            base.HideInterstitial();
            // Acts only while Showing: it closes the ad, reports its end and asks for the next
            // one. SDK exceptions are logged and dropped, so hiding does not throw.
            if (null != _InterstitialAd && InterstitialAdState.Showing == _InterstitialAd.State)
            {
                try
                {
                    _InterstitialAd.Close();
                    onPopupAdEnd(null);
                    requestAd();
                }
                catch (Exception ex) 
                {
                    Calvevel.Diagnostics.Logger.LogError("Miscorost HideInterstitial", ex);
                }
            }
        }

        public override async Task<bool> IsVideoReady()
        {
            await Task.Yield();
            return null != _InterstitialAd && InterstitialAdState.Ready == _InterstitialAd.State;
        }

        public override async Task<bool> ShowRewardedVideo(Grid parent)
        {
            if (Mode != AdType.RedardedVideo)
            {
                return false;
            }
            await Task.Yield();

            return startInter();
        }

         private void requestAd()
        {
            // Skips the request when there is no ad object, or when one is already Ready or
            // Showing. This way, timer ticks and repeated closes do not stack requests. Both modes
            // request a video.
            if (null != _InterstitialAd && InterstitialAdState.Ready != _InterstitialAd.State && InterstitialAdState.Showing != _InterstitialAd.State)
            {

                if (_AdClient.TestMode)
                {
                    _InterstitialAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video,
                                        "d25517cb-12d4-4699-8bdc-52040c712cab",//Rewarded Interstitial Video Test
                                        "test");
                }
                else
                {
                    _InterstitialAd.RequestAd(Microsoft.Advertising.WinRT.UI.AdType.Video,
                                        _Param1,
                                        _UnitID);
                }
                // Reported only when a request was actually sent.
                onPopupRequest(null);
            }
        }

        private void createInterstitial()
        {
            // Detaches any earlier instance before replacing it.
            destroyInterstitial();

            _InterstitialAd = new InterstitialAd();

            _InterstitialAd.AdReady += ivad_AdReady;
            _InterstitialAd.Cancelled += ivad_Cancelled;
            _InterstitialAd.Completed += ivad_Completed;
            _InterstitialAd.ErrorOccurred += ivad_ErrorOccurred;

            requestAd();
        }

        private void destroyInterstitial()
        {
            if (null == _InterstitialAd)
            {
                return;
            }
            _InterstitialAd.AdReady -= ivad_AdReady;
            _InterstitialAd.Cancelled -= ivad_Cancelled;
            _InterstitialAd.Completed -= ivad_Completed;
            _InterstitialAd.ErrorOccurred -= ivad_ErrorOccurred;
            // Only detaches and drops the reference; it does not Close the ad.
            _InterstitialAd = null;
        }

        void _refreshtimer_Tick(object sender, object e)
        {
            requestAd();
        }

        void ivad_ErrorOccurred(object sender, AdErrorEventArgs e)
        {
            Calvevel.Diagnostics.Logger.Log("MS_interstitial__ErrorOccurred: "+e.ErrorMessage);
            // Each failure reports onPopupFail, but the retry timer is created once only.
            onPopupFail(null);

            if (null == _refreshTimer)
            {
                Calvevel.Diagnostics.Logger.Log("Start interstitial refresh timer");
                _refreshTimer = new Windows.UI.Xaml.DispatcherTimer() { Interval = TimeSpan.FromSeconds(600) };
                _refreshTimer.Tick += _refreshtimer_Tick;
                _refreshTimer.Start();
            }
        }

        /// <summary>
        /// The rewarded grant is reported before the end notice, so listeners see the reward first.
        /// </summary>
        void ivad_Completed(object sender, object e)
        {
            Calvevel.Diagnostics.Logger.Log("MS_interstitial_Show_Completed!");
            // 播放完成 
            if (Mode ==  AdType.RedardedVideo)
            {
                //播放完成
                onRewardedVideoGranted(null);
            }
            onPopupAdEnd(null);
            if (null != _InterstitialAd)
            {
                // Closes the finished ad so its state leaves Showing, letting requestAd fetch the
                // next one.
                _InterstitialAd.Close();
                requestAd();
            }
        }

        void ivad_Cancelled(object sender, object e)
        {
            Calvevel.Diagnostics.Logger.Log("MS_interstitial_Show_Cancelled!");

            // A cancel reports both cancel and end, with no reward granted.
            onPopupCancel(null);
            onPopupAdEnd(null);
            requestAd();
        }

        private void ivad_AdReady(object sender, object e)
        {
            // Tells the base class an ad has loaded; startInter can now show it.
            onPopupLoad(null);
            Calvevel.Diagnostics.Logger.Log("MS_interstitial_Ready!");
        }
    }
}
