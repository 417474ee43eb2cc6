// Stand-in for the Microsoft Advertising SDK (an ad service: a plain stand-in): a banner AdControl that
// answers once in a panel, and an InterstitialAd that is requested, shown and completes by itself.
using System;
using Stubs;
using Windows.UI.Xaml;

namespace Microsoft.Advertising.WinRT.UI
{
    public enum AdType { Display, Video }

    public enum InterstitialAdState { NotReady, Ready, Showing, Closed }

    public sealed class AdErrorEventArgs : EventArgs
    {
        internal AdErrorEventArgs(string message) { ErrorMessage = message; }
        public string ErrorMessage { get; }
    }

    public sealed class AdControl : FrameworkElement
    {
        bool _Disposed;

        public AdControl()
        {
            Loaded += (sender, e) => Application.PostToUI(() =>
            {
                if (Parent == null || _Disposed) return;
                if (AdNetwork.HasIds(ApplicationId, AdUnitId)) AdRefreshed?.Invoke(this, new RoutedEventArgs());
                else ErrorOccurred?.Invoke(this, new AdErrorEventArgs("NoAdAvailable"));
            }, AdNetwork.AnswerDelay);
        }

        public string ApplicationId { get; set; }
        public string AdUnitId { get; set; }
        /// <summary>
        /// Only stored: the control answers once after loading, while the SDK's control keeps
        /// refreshing when this is set.
        /// </summary>
        public bool IsAutoRefreshEnabled { get; set; }

        public event EventHandler<RoutedEventArgs> AdRefreshed;
        public event EventHandler<AdErrorEventArgs> ErrorOccurred;

        public void Dispose() => _Disposed = true;
    }

    public sealed class InterstitialAd
    {
        int _Request;

        public InterstitialAdState State { get; private set; }

        public event EventHandler<object> AdReady;
        public event EventHandler<object> Cancelled;
        public event EventHandler<object> Completed;
        public event EventHandler<AdErrorEventArgs> ErrorOccurred;

        public void RequestAd(AdType adType, string applicationId, string adUnitId)
        {
            int request = ++_Request;
            State = InterstitialAdState.NotReady;
            Application.PostToUI(() =>
            {
                if (request != _Request) return;
                if (AdNetwork.HasIds(applicationId, adUnitId))
                {
                    State = InterstitialAdState.Ready;
                    AdReady?.Invoke(this, null);
                }
                else ErrorOccurred?.Invoke(this, new AdErrorEventArgs("NoAdAvailable"));
            }, AdNetwork.AnswerDelay);
        }

        /// <summary>Plays a ready ad; Completed follows when it has played.</summary>
        public void Show()
        {
            if (State != InterstitialAdState.Ready) return;
            int show = ++_Request;
            State = InterstitialAdState.Showing;
            // Nothing is drawn and Completed just follows PlayTime; Cancelled is never raised,
            // where the SDK raises it when the user closes the ad early.
            Application.PostToUI(() => { if (show == _Request) Completed?.Invoke(this, null); }, AdNetwork.PlayTime);
        }

        public void Close()
        {
            _Request++;
            State = InterstitialAdState.Closed;
        }
    }
}
