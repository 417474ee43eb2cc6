// Stand-in for the Vungle SDK (an ad service: a plain stand-in): one VungleAd per app id, which inits
// with the placements on AdFactory.Placements (the network's dashboard, filled by the host), loads
// them, and plays an ad that starts and ends by itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Stubs;
using Windows.UI.Xaml;

namespace VungleSDK
{
    public enum VungleConsentStatus { Accepted, Denied }

    public sealed class AdConfig
    {
        public bool SoundEnabled { get; set; }
    }

    public sealed class Placement
    {
        internal Placement(string referenceId) { ReferenceId = referenceId; }
        public string ReferenceId { get; }
    }

    public sealed class ConfigEventArgs : EventArgs
    {
        public bool Initialized { get; internal set; }
        public Placement[] Placements { get; internal set; }
        public string ErrorMessage { get; internal set; }
    }

    public class AdEventArgs : EventArgs
    {
        internal AdEventArgs(string placement) { Placement = placement; }
        public string Placement { get; }
    }

    public sealed class AdEndEventArgs : AdEventArgs
    {
        internal AdEndEventArgs(string placement, bool isCompletedView) : base(placement) { IsCompletedView = isCompletedView; }
        /// <summary>Whether the ad was watched to its end.</summary>
        public bool IsCompletedView { get; }
    }

    public sealed class AdPlayableEventArgs : EventArgs
    {
        internal AdPlayableEventArgs(string placement, bool adPlayable) { Placement = placement; AdPlayable = adPlayable; }
        public string Placement { get; }
        public bool AdPlayable { get; }
    }

    public sealed class DiagnosticLogEvent : EventArgs
    {
        public string Message { get; }
    }

    public static class AdFactory
    {
        static readonly Dictionary<string, VungleAd> _Instances = new Dictionary<string, VungleAd>();

        /// <summary>The network's dashboard: the placement reference ids its apps have.</summary>
        public static List<string> Placements { get; } = new List<string>();

        public static VungleAd GetInstance(string appId)
        {
            lock (_Instances)
            {
                if (!_Instances.TryGetValue(appId, out var ad)) _Instances[appId] = ad = new VungleAd(appId);
                return ad;
            }
        }
    }

    public sealed class VungleAd
    {
        readonly HashSet<string> _Playable = new HashSet<string>();
        bool _Initialized;

        internal VungleAd(string appId)
        {
            Application.PostToUI(() =>
            {
                _Initialized = AdNetwork.HasIds(appId);
                OnInitCompleted?.Invoke(this, new ConfigEventArgs
                {
                    Initialized = _Initialized,
                    Placements = _Initialized ? AdFactory.Placements.Select(p => new Placement(p)).ToArray() : null,
                    ErrorMessage = _Initialized ? null : "No app id"
                });
            }, AdNetwork.AnswerDelay);
        }

        public event EventHandler<ConfigEventArgs> OnInitCompleted;
        public event EventHandler<AdPlayableEventArgs> OnAdPlayableChanged;
        public event EventHandler<AdEventArgs> OnAdStart;
        public event EventHandler<AdEndEventArgs> OnAdEnd;

        public string GetConsentMessageVersion() => "1";

        /// <summary>Takes the user's consent; the stand-in's ads don't depend on it.</summary>
        public void UpdateConsentStatus(VungleConsentStatus consentStatus, string consentMessageVersion) { }

        public bool IsAdPlayable(string placement) => _Playable.Contains(placement);

        public void LoadAd(string placement)
        {
            Application.PostToUI(() =>
            {
                var playable = _Initialized && AdFactory.Placements.Contains(placement);
                if (playable) _Playable.Add(placement);
                OnAdPlayableChanged?.Invoke(this, new AdPlayableEventArgs(placement, playable));
            }, AdNetwork.AnswerDelay);
        }

        /// <summary>Answers once the ad has started; it is unplayable until loaded again.</summary>
        public Task<bool> PlayAdAsync(AdConfig config, string placement)
        {
            if (!_Playable.Remove(placement)) return Task.FromResult(false);
            var started = new TaskCompletionSource<bool>();
            Application.PostToUI(() => { OnAdStart?.Invoke(this, new AdEventArgs(placement)); started.SetResult(true); }, AdNetwork.AnswerDelay);
            // This stub always reports a completed view, because its ads play to their end on
            // their own. In the Vungle SDK, IsCompletedView tells whether the user watched the ad
            // through.
            Application.PostToUI(() => OnAdEnd?.Invoke(this, new AdEndEventArgs(placement, true)), AdNetwork.AnswerDelay + AdNetwork.PlayTime);
            return started.Task;
        }
    }
}
