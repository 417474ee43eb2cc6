/*
 * Shows IronSource rewarded videos in a WebViewPopup, and the page in the popup drives the flow
 * through script notifications. For the rewarded-video type, the constructor forces an https
 * endpoint and preloads the page off screen. The page's READY, OPEN, COMPLETION and CLOSE messages
 * move a private State value, and IsVideoReady is true only while that value is Ready.
 * ShowRewardedVideo puts the preloaded popup into the caller's grid and asks the page to play.
 * When the video closes, whether from the page or from the close button, the popup is disposed and
 * a fresh one is loaded at once, so another video can become ready for the next show.
 */
using System;
using System.Threading.Tasks;
using Windows.Foundation;
using Windows.UI.Xaml.Controls;

namespace Calvevel.Ad
{
    /// <summary>
    /// http://www.supersonicads.com/inapp/howToIntegrate.php
    /// Примечания:
    /// Rewarded Video endpoint находится в таблице дополнительных параметров для WinApp SDK под строкой Parameter 1, вы должны уметь достать оттуда нужную ссылку.
    /// Изначально содержащаяся там ссылка с использованием http://, но полагаем, что вам удобнее её использовать с https://. 
    /// </summary>
    class IronSourceSDK : CALVEVEL_BASE_SDK
    {
        /// <summary>
        /// Added to the height that the page reports in a RESIZE_ message; for example,
        /// RESIZE_640x480 gives a 640 by 531 view.
        /// </summary>
        private const int POPUP_HEADER_HEIGHT = 51;

        /// <summary>
        /// Initial view size used when the page is created, until a RESIZE_ message replaces it.
        /// </summary>
        private double _Width = 704;
        private double _Height = 446;

        Grid _InterstitialParent;
        WebViewPopup _Popup;

        /// <summary>
        /// Starts at NoCampaigns as the enum default, so no video counts as ready until the page
        /// sends READY.
        /// </summary>
        State _State;

        /// <summary>
        /// Set only by a COMPLETION that follows OPEN, and read on CLOSE to choose between granting
        /// the reward and reporting a cancel.
        /// </summary>
        private bool _IsRewarded;

        public IronSourceSDK(Ad_Client adClient, string p1, string p2, AdType type) : base(Advertiser.IronSource, "IronSource", adClient, p1, p2, type)
        {
            // Only rewarded video is preloaded; other types create no popup, and IsVideoReady
            // returns false for them.
            if (type == AdType.RedardedVideo)
            {
                if (_Param1.StartsWith("http://"))
                {
                    _Param1 = _Param1.Replace("http://", "https://");
                }
                loadPage();
            }
        }

        public override void Dispose()
        {
            hideInterstitial();
        }

        public async override Task<bool> IsVideoReady()
        {
            await Task.Yield();
            return Mode == AdType.RedardedVideo && _State == State.Ready;
        }

        public override async Task<bool> ShowRewardedVideo(Grid parentGrid)
        {
            if (!await IsVideoReady())
            {
                return false;
            }
            // The grid is emptied so the popup is its only child; hideInterstitial empties it
            // again when the campaign ends.
            _InterstitialParent = parentGrid;
            _InterstitialParent.Children.Clear();
            _InterstitialParent.Children.Add(_Popup);
            // showRV is a function in the loaded page; the call is not awaited, so the popup is
            // shown without waiting for the script.
            _Popup.InvokeScriptAsync("showRV");
            _Popup.Show();
            onPopupAdStart(null);
            return true;
        }

        private void loadPage()
        {
            // Normally null here, because hideInterstitial clears the reference before each
            // reload.
            _InterstitialParent?.Children.Clear();

            _Popup = new WebViewPopup()
            {
                WebViewSize = new Size(_Width, _Height),
                HasTitle = false,
            };
            _Popup.ClosedButtonClick += _popup_ClosedButtonClick;
            _Popup.ScriptNotify += _popup_ScriptNotify;

            // The new popup is not placed in any grid; it loads off screen until ShowRewardedVideo
            // attaches it.
            _Popup.Load(_Param1, _AdClient);
            onPopupRequest(null);
        }

        private void _popup_ClosedButtonClick()
        {
            // A close from the button skips the reward check: only the ad end is reported, and a
            // new page is loaded for the next show.
            hideInterstitial();
            loadPage();
        }

        /// <summary>
        /// Закрываем кампейн
        /// </summary>
        private void hideInterstitial()
        {
            _InterstitialParent?.Children.Clear();
            _InterstitialParent = null;
            _State = State.Closed;
            // A reward earned by this campaign ends with it, however it was closed.
            _IsRewarded = false;

            if (_Popup != null)
            {
                // The ad end is reported only for a popup that was actually displayed, so
                // disposing a preloaded, unseen page raises nothing.
                if (_Popup.CurrentState == WebViewPopup.State.Dislayed)
                {
                    onPopupAdEnd(null);
                }
                _Popup.Dispose();
                _Popup = null;
            }
        }

        private void updateViewSize(string size)
        {
            if (_Popup == null)
            {
                return;
            }

            // Input that does not split into exactly two parts, or whose parts fail to convert,
            // leaves the size unchanged.
            string[] parts = size.Split('x');
            if (parts.Length == 2)
            {
                try
                {
                    _Popup.WebViewSize = new Size(Convert.ToDouble(parts[0]), Convert.ToDouble(parts[1]) + POPUP_HEADER_HEIGHT);
                }
                catch
                {
                }
            }
        }

        private void _popup_ScriptNotify(string value)
        {
            if (_Popup == null)
            {
                return;
            }
            // RESIZE_ is 7 characters, so Substring(7) passes only the WxH part.
            if (value.StartsWith("RESIZE_"))
            {
                updateViewSize(value.Substring(7));
                return;
            }
            switch (value)
            {
                case "READY":
                    _State = State.Ready;
                    onPopupLoad(null);
                    break;
                case "NO_CAMPAIGNS":
                    onPopupFail(null);
                    // The state stays out of Ready unless the page later sends READY, so no video
                    // can be shown meanwhile.
                    _State = State.NoCampaigns;
                    break;
                case "CLOSE":
                    // The reward decision is made before hideInterstitial, which resets
                    // _IsRewarded, so the grant reflects the campaign that just closed.
                    _State = State.Closed;
                    if (_IsRewarded)
                    {
                        _IsRewarded = false;
                        onRewardedVideoGranted(null);
                    }
                    else
                    {
                        onPopupCancel(null);
                    }
                    hideInterstitial();
                    loadPage();
                    break;
                case "COMPLETION":
                    // A COMPLETION without a preceding OPEN earns no reward.
                    if (_State == State.Opened)
                    {
                        _IsRewarded = true;
                    }
                    _State = State.Completion;
                    break;
                case "OPEN":
                    _State = State.Opened;
                    break;
            }
        }

        enum State
        {
            NoCampaigns,
            Ready,
            Opened,
            Closed,
            Completion
        }
    }
}
