// Stand-in for the AdDeals SDK (an ad service: a plain stand-in): AdManager inits with a root panel and
// both ids, and gives popup ads that cache, show in an open Popup inside their panel and close by
// themselves (a rewarded video grants its reward first).
using System;
using System.Threading.Tasks;
using Stubs;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Controls.Primitives;
using AdDealsUniversalSDKW81.Views.UserControls;

namespace AdDealsUniversalSDKW81
{
    public static class AdManager
    {
        public enum PrivacyPolicyConsent { Unknown, Accepted, Declined }

        public enum AdKind { Interstitial, RewardedVideo }

        internal static bool Inited { get; private set; }

        public static async Task<bool> InitSDK(Panel root, string appID, string appKey)
        {
            await Task.Delay(AdNetwork.AnswerDelay);
            Inited = root != null && AdNetwork.HasIds(appID, appKey);
            return Inited;
        }

        /// <summary>Takes the user's consent; the stand-in's ads don't depend on it.</summary>
        public static void SetConsent(PrivacyPolicyConsent consent) { }

        public static async Task<AdDealsPopupAd> GetPopupAd(Panel parent, AdKind kind)
        {
            await Task.Delay(AdNetwork.AnswerDelay);
            return new AdDealsPopupAd(parent, kind);
        }
    }
}

namespace AdDealsUniversalSDKW81.Views.UserControls
{
    public sealed class AdDealsPopupAd : UserControl
    {
        readonly Panel _Parent;
        readonly AdManager.AdKind _Kind;
        bool _Cached;
        bool _Caching;

        internal AdDealsPopupAd(Panel parent, AdManager.AdKind kind) { _Parent = parent; _Kind = kind; }

        public event EventHandler CacheAdFailed;
        public event EventHandler CacheAdSuccess;
        public event EventHandler AdClosed;
        public event EventHandler AdClicked;
        public event EventHandler MinDelayBtwAdsNotReached;
        public event EventHandler ShowAdFailed;
        public event EventHandler ShowAdSuccess;
        public event EventHandler VideoRewardGranted;

        public bool IsCachedAdAvailable() => _Cached;
        public bool IsCachingAd() => _Caching;
        public Task<bool> IsVideoAvailable() => Task.FromResult(AdManager.Inited);

        public async Task<bool> CacheAd()
        {
            _Caching = true;
            await Task.Delay(AdNetwork.AnswerDelay);
            _Caching = false;
            _Cached = AdManager.Inited;
            (_Cached ? CacheAdSuccess : CacheAdFailed)?.Invoke(this, EventArgs.Empty);
            return _Cached;
        }

        public void ShowAd()
        {
            var rewarded = _Kind == AdManager.AdKind.RewardedVideo;
            if (!(rewarded ? AdManager.Inited : _Cached))
            {
                Application.PostToUI(() => ShowAdFailed?.Invoke(this, EventArgs.Empty));
                return;
            }
            _Cached = false;
            var popup = new Popup { Child = this, IsOpen = true };
            _Parent.Children.Add(popup);
            Application.PostToUI(() => ShowAdSuccess?.Invoke(this, EventArgs.Empty));
            Application.PostToUI(() =>
            {
                if (rewarded) VideoRewardGranted?.Invoke(this, EventArgs.Empty);
                popup.IsOpen = false;
                popup.Child = null;
                _Parent.Children.Remove(popup);
                AdClosed?.Invoke(this, EventArgs.Empty);
            }, AdNetwork.PlayTime);
        }
    }
}
