/*
 * Shows Lifestreet interstitials or rewarded videos as a web page in a WebViewPopup, and loads the
 * page only when a show is requested. Each Show call builds a new popup in the caller's grid and
 * starts loading the endpoint. It then waits on a semaphore until the page reports load or nobid,
 * the page fails to load, or a 15-second timer fires. The outcome sets _HasAd, which decides the
 * returned value and whether a load event or a failure event is raised. Later page messages grant
 * the reward at most once per show, and a hide message or the close button disposes the popup.
 */
using System;
using System.Threading.Tasks;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Calvevel.Ad
{
    /// <summary>
    /// Для встраивания вам нужно предоставить нам уникальные идентификаторы вашего приложения и цифровые параметры интерстишл баннеров (есть стандартные 640х480 и 480х640).
    /// </summary>
    class LifestreetSDK : CALVEVEL_BASE_SDK
    {
        private Grid _InterstitialParent;
        private WebViewPopup _Popup;

        /// <summary>
        /// Result of the latest wait: true only when the page sent load before the deadline.
        /// </summary>
        private bool? _HasAd;
        /// <summary>
        /// Recreated for each show with count 0 and maximum 1, so the awaiting Show call resumes
        /// after a single release.
        /// </summary>
        private System.Threading.SemaphoreSlim _WaitSemaphore;
        /// <summary>
        /// Deadline for the wait; its tick is handled like a page load failure and releases the
        /// wait with no ad.
        /// </summary>
        private DispatcherTimer _SemaphoreDeadlineTimer;

        private double _Width;
        private double _Height;

        /// <summary>
        /// Reset for each show; it limits the reward to one grant, and once set it keeps a later
        /// hide from being reported as a cancel.
        /// </summary>
        private bool _IsActionHandled;

        public LifestreetSDK(Ad_Client adClient, string p1, string p2, AdType type) : base(Advertiser.Lifestreet, "Lifestreet", adClient, p1, p2, type)
        {
            _InterstitialParent = new Grid();
            _HasAd = false;
            _SemaphoreDeadlineTimer = new DispatcherTimer();
            _SemaphoreDeadlineTimer.Interval = TimeSpan.FromSeconds(15);
            // Defaults of 640 by 480, replaced by initSize when _Param2 holds a WxH value.
            _Width = 640;
            _Height = 480;

            if (type == AdType.Interstitial || type == AdType.RedardedVideo)
            {
                if (_Param1.StartsWith("http://"))
                {
                    _Param1 = _Param1.Replace("http://", "https://");
                }
                initSize();
                // The timeout handler is attached only for these two types, the only ones whose
                // readiness checks can return true.
                _SemaphoreDeadlineTimer.Tick += (sender, e) => { _popup_LoadFailed(); };
            }
        }

        public override void Dispose()
        {
            hideInterstitial();
        }

        /// <summary>
        /// Only the ad type is checked; whether an ad exists is known only after ShowInterstitial
        /// has waited for the page.
        /// </summary>
        public async override Task<bool> IsInterstitialReady()
        {
            if (Mode != AdType.Interstitial)
            {
                return false;
            }
            await Task.Yield();
            return true;
        }

        public async override Task<bool> ShowInterstitial(Grid parentGrid)
        {
            if (!await IsInterstitialReady())
            {
                return false;
            }
            _InterstitialParent = parentGrid;
            await startAndWaitLoadResult();

            // _HasAd was set by releaseSemaphore just before the wait ended.
            if (_HasAd.HasValue && _HasAd.Value)
            {
                onPopupLoad(null);
            }
            else
            {
                onPopupFail(null);
            }
            return _HasAd.HasValue && _HasAd.Value;
        }

        public override void HideInterstitial()
        {
            hideInterstitial();
        }

        public async override Task<bool> IsVideoReady()
        {
            if (Mode != AdType.RedardedVideo)
            {
                return false;
            }
            await Task.Yield();
            return true;
        }

        public async override Task<bool> ShowRewardedVideo(Grid parentGrid)
        {
            if (!await IsVideoReady())
            {
                return false;
            }
            _InterstitialParent = parentGrid;
            await startAndWaitLoadResult();

            if (_HasAd.HasValue && _HasAd.Value)
            {
                onPopupLoad(null);
            }
            else
            {
                onPopupFail(null);
            }
            return _HasAd.HasValue && _HasAd.Value;
        }

        private async Task startAndWaitLoadResult()
        {
            _InterstitialParent.Children.Clear();
            // A title bar is shown only for interstitials, not for rewarded video.
            _Popup = new WebViewPopup()
            {
                WebViewSize = new Windows.Foundation.Size(_Width, _Height),
                SkipButton = _AdClient.SkipAdsButton,
                HasTitle = Mode == AdType.Interstitial
            };
            _InterstitialParent.Children.Add(_Popup);
            _Popup.LoadPageFailed += _popup_LoadFailed;
            _Popup.LoadPageSuccess += _popup_LoadSuccess;
            _Popup.ClosedButtonClick += _popup_ClosedButtonClick;
            _Popup.ScriptNotify += _popup_ScriptNotify;
            // Cleared before loading so that a reward from the previous show cannot carry over.
            _IsActionHandled = false;

            _Popup.Load(_Param1, _AdClient);
            // The awaited semaphore is released only by releaseSemaphore, which runs on load, on
            // nobid, on a load failure or on the timer tick.
            _WaitSemaphore = new System.Threading.SemaphoreSlim(0, 1);
            _SemaphoreDeadlineTimer.Start();
            onPopupRequest(null);
            await _WaitSemaphore.WaitAsync();
        }

        private void initSize()
        {
            if (!string.IsNullOrWhiteSpace(_Param2))
            {
                // For example, 480x640 sets width 480 and height 640; any other shape, or numbers
                // that fail to convert, keep the defaults.
                string[] parts = _Param2.Split('x');
                if (parts.Length == 2)
                {
                    try
                    {
                        _Width = Convert.ToDouble(parts[0]);
                        _Height = Convert.ToDouble(parts[1]);
                    }
                    catch
                    {
                    }
                }
            }
        }

        private void releaseSemaphore(bool hasAd)
        {
            // Stopping the timer first keeps a late tick from hiding a popup that already has an
            // ad.
            _SemaphoreDeadlineTimer.Stop();
            _HasAd = hasAd;
            // Releasing only at count 0 keeps a second outcome, such as a tick after nobid, from
            // exceeding the maximum count of 1, which would throw.
            if (_WaitSemaphore.CurrentCount == 0)
            {
                _WaitSemaphore.Release();
            }
        }

        private void _popup_ClosedButtonClick()
        {
            hideInterstitial();
        }

        /// <summary>
        /// A finished page load alone does not end the wait; only the page's load message counts as
        /// having an ad.
        /// </summary>
        private void _popup_LoadSuccess()
        {
        }

        private void _popup_LoadFailed()
        {
            // The popup is disposed before the wait ends, so the Show call returns false with the
            // popup already gone.
            hideInterstitial();
            releaseSemaphore(false);
        }

        private void _popup_ScriptNotify(string value)
        {
            if (_Popup == null)
            {
                return;
            }
            // The popup is made visible only after the wait has been released, within the same
            // handler.
            if (value == "load")
            {
                onPopupAdStart(null);
                releaseSemaphore(true);
                _Popup.Show();
            }
            else if (value == "hide")
            {
                // A hide with no granted reward counts as a cancel; hideInterstitial then reports the
                // ad end once, for the displayed popup.
                if (!_IsActionHandled)
                {
                    onPopupCancel(null);
                }
                hideInterstitial();
            }
            else if (value == "nobid")
            {
                // Releasing with false makes the waiting Show call raise the failure event and
                // return false.
                releaseSemaphore(false);
                hideInterstitial();
            }
            else if (value.StartsWith("action:"))
            {
                if (!_IsActionHandled)
                {
                    // action: is 7 characters, so action holds only the name, for example
                    // get_reward; other names are ignored and leave _IsActionHandled unset.
                    string action = value.Substring(7);
                    switch (action)
                    {
                        case "get_reward":
                            _IsActionHandled = true;
                            onRewardedVideoGranted(null);
                            break;
                    }
                }
            }
        }

        private void hideInterstitial()
        {
            _InterstitialParent = null;
            if (_Popup != null)
            {
                // The ad end is reported only for a displayed popup, so a popup removed before its
                // load message raises no end event.
                if (_Popup.CurrentState == WebViewPopup.State.Dislayed)
                {
                    onPopupAdEnd(null);
                }
                _Popup.Dispose();
                _Popup = null;
            }
        }
    }
}
