/*
 * Adapts the Vungle ad library to the CALVEVEL_BASE_SDK contract for a single placement, in either
 * interstitial or rewarded-video mode. All objects of this class share one static VungleAd, and
 * each object attaches its own handlers to its events, so every handler first filters on this
 * object's _Placement. The constructor chooses the placement and, for those two modes, calls
 * createVungle, which builds the shared object once and attaches handlers. After that, library
 * events drive the base-class callbacks (request, load, fail, start, end, reward) and start a new
 * LoadAd after init, after an ad ends, and whenever the placement stops being playable. Dispose
 * detaches this object's handlers but leaves the shared object in place.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Windows.UI.Xaml.Controls;
using VungleSDK;
using Calvevel.Diagnostics;

namespace Calvevel.Ad
{
    partial class VungleSDK : CALVEVEL_BASE_SDK
    {
        /// <summary>
        /// Shared by every VungleSDK object and created once by createVungle; nothing here sets it
        /// back to null, so disposing one object leaves it usable by the others.
        /// </summary>
        static VungleAd sdkVungleInstance;
        static bool _IsInited;
        string _Placement;
        /// <summary>
        /// Last playable state reported for _Placement, which lets OnAdPlayableChanged ignore a
        /// repeat of the same state.
        /// </summary>
        bool _AdPlayable;

        public VungleSDK(Ad_Client adClient, string p1, string p2, AdType mode) 
            : base(Advertiser.Vungle, "Vungle", adClient, p1, p2, mode)
        {
            // p2 may list several placements separated by commas, and the first one containing
            // INTER (interstitial mode) or REWA (rewarded mode) wins. For example,
            // "X_INTER,Y_REWA" in rewarded mode gives "Y_REWA". If none matches, _Placement stays
            // null and the ready checks return false.
            if (p2.Contains(','))
            {
                string[] lst = p2.Split(',');
                foreach (var item in lst)
                {
                    if ((mode == AdType.Interstitial && item.Contains("INTER")) ||
                        (mode == AdType.RedardedVideo && item.Contains("REWA")))
                    {
                        _Placement = item;
                        break;
                    }
                }

            }
            else
                _Placement = p2;

            // Other modes never call createVungle, so they attach no handlers to the shared
            // instance.
            if (mode == AdType.Interstitial || mode == AdType.RedardedVideo)
            {
                createVungle();
            }
        }

        public override void Dispose()
        {
            removeVungle();
        }

        public override async Task<bool> IsInterstitialReady()
        {
            if (Mode != AdType.Interstitial)
                return false;

            // Makes the rest of the check run as a scheduled continuation rather than inline in
            // the caller.
            await Task.Yield();

            return (sdkVungleInstance != null && !string.IsNullOrWhiteSpace(_Placement) && sdkVungleInstance.IsAdPlayable(_Placement));
        }

        public override async Task<bool> ShowInterstitial(Grid parentGrid)
        {
            if (await IsInterstitialReady())
            {
                // The result of PlayAdAsync is only logged; true is returned once the awaited call
                // completes, whatever res holds.
                var res = await sdkVungleInstance.PlayAdAsync(new AdConfig { SoundEnabled = _AdClient.SoundEnabled }, _Placement);
                Logger.Log("VungleInterSDK res " + res);
                return true;
            }
            return false;
        }

        public override async Task<bool> IsVideoReady()
        {
            if (Mode != AdType.RedardedVideo)
                return false;

            await Task.Yield();

            return (sdkVungleInstance != null && !string.IsNullOrWhiteSpace(_Placement) && sdkVungleInstance.IsAdPlayable(_Placement));
        }

        public override async Task<bool> ShowRewardedVideo(Grid parentGrid)
        {
            if (await IsVideoReady())
            {
                var res = await sdkVungleInstance.PlayAdAsync(new AdConfig { SoundEnabled = _AdClient.SoundEnabled }, _Placement);
                Logger.Log("VungleInterSDK res " + res);
                return true;
            }
            return false;
        }

        #region private

        private void removeVungle()
        {
            // Before the shared instance exists there is nothing to detach.
            if (sdkVungleInstance == null)
                return;

            sdkVungleInstance.OnAdStart -= SdkVungleInstance_OnAdStart;
            sdkVungleInstance.OnAdEnd -= SdkVungleInstance_OnAdEnd;
            sdkVungleInstance.OnAdPlayableChanged -= SdkVungleInstance_OnAdPlayableChanged;
            sdkVungleInstance.OnInitCompleted -= SdkVungleInstance_OnInitCompleted;
        }

        private void createVungle()
        {
            try
            {
                // Detaching first keeps this object's handlers from being attached twice if
                // createVungle runs again.
                removeVungle();

                if (sdkVungleInstance == null)
                {
                    sdkVungleInstance = AdFactory.GetInstance(_Param1);
                    // Consent is Accepted when the user accepted GDPR consent or is outside the
                    // EU, and Denied otherwise; it is sent only when the shared instance is first
                    // created.
                    sdkVungleInstance.UpdateConsentStatus(_AdClient.GdprConsentAccepted || !_AdClient.IsEU ? VungleConsentStatus.Accepted : VungleConsentStatus.Denied, sdkVungleInstance.GetConsentMessageVersion()); 
                }

                sdkVungleInstance.OnAdStart += SdkVungleInstance_OnAdStart;
                sdkVungleInstance.OnAdEnd += SdkVungleInstance_OnAdEnd;
                sdkVungleInstance.OnAdPlayableChanged += SdkVungleInstance_OnAdPlayableChanged;
                sdkVungleInstance.OnInitCompleted += SdkVungleInstance_OnInitCompleted;
            }
            catch (Exception ex)
            {
                Logger.LogError("VungleSDK createVungle", ex);
            }
        }

        private void SdkVungleInstance_Diagnostic(object sender, DiagnosticLogEvent e)
        {
            Logger.Log("VungleSDK VUngle log: " + e.Message);
        }

        private void SdkVungleInstance_OnInitCompleted(object sender, ConfigEventArgs e)
        {
            Logger.Log("VungleSDK SdkVungleInstance_OnInitCompleted: " + e.Initialized);

            // Loading starts only after a successful init whose placement list includes this
            // object's placement, and onPopupRequest is signalled just before LoadAd.
            if (e.Initialized && sdkVungleInstance != null && e.Placements != null)
            {
                _IsInited = e.Initialized;

                if (e.Placements.ToList().Find(item => item.ReferenceId == _Placement) != null)
                {
                    onPopupRequest(null);
                    sdkVungleInstance.LoadAd(_Placement);
                }
            }
            else
                Logger.Log("VungleSDK SdkVungleInstance_OnInitCompleted error: " + e.ErrorMessage);
        }

        private void SdkVungleInstance_OnAdPlayableChanged(object sender, AdPlayableEventArgs e)
        {
            // Only a real change of state for this placement is handled, so a repeated true or
            // false is ignored.
            if (e.Placement == _Placement && _AdPlayable != e.AdPlayable)
            {
                _AdPlayable = e.AdPlayable;
                Logger.Log("VungleSDK SdkVungleInstance_OnAdPlayableChanged: " + e.Placement + ":" + e.AdPlayable);

                if (e.AdPlayable)
                    onPopupLoad(null);
                else
                    onPopupFail(null);

                // When the placement becomes unplayable, a new load is requested at once so that
                // it can refill.
                if (!e.AdPlayable && sdkVungleInstance != null)
                {
                    onPopupRequest(null);
                    sdkVungleInstance.LoadAd(_Placement);
                }
            }
        }

        private void SdkVungleInstance_OnAdStart(object sender, AdEventArgs e)
        {
            // The shared instance raises events for every placement, so events for other objects'
            // placements are ignored.
            if (e.Placement != _Placement)
                return;

            Logger.Log("VungleSDK SdkVungleInstance_OnAdStart: " + e.Placement);
            onPopupAdStart(null);
        }

        private void SdkVungleInstance_OnAdEnd(object sender, AdEndEventArgs e)
        {
            if (e.Placement != _Placement)
                return;

            Logger.Log("VungleSDK SdkVungleInstance_OnAdEnd" + e.Placement);
            // A rewarded video watched to its end grants the reward, before the end event is
            // raised; one the user closed earlier grants nothing.
            if (Mode == AdType.RedardedVideo && e.IsCompletedView)
                onRewardedVideoGranted(null);
            // The end callback follows any reward, and then a new ad is requested so the next show
            // has one ready.
            onPopupAdEnd(null);

            if (sdkVungleInstance != null)
            {
                onPopupRequest(null);
                sdkVungleInstance.LoadAd(placement: _Placement);
            }
        }
        #endregion
    }
}
