// Stand-in for the AdDuplex SDK's banner control (an ad service: a plain stand-in). Once in a panel it
// raises AdLoaded when AppKey and AdUnitId are set, NoAd otherwise.
using System;
using Stubs;
using Windows.UI.Xaml;
using AdDuplex.Universal.Win.WinRT.Models;

namespace AdDuplex.Universal.Win.WinRT.Models
{
    public sealed class AdLoadedEventArgs : EventArgs { }

    public sealed class AdLoadingErrorEventArgs : EventArgs
    {
        public Exception Error { get; }
    }

    public sealed class AdClickEventArgs : EventArgs { }

    public sealed class NoAdEventArgs : EventArgs { }
}

namespace AdDuplex.Universal.Controls.Win.XAML
{
    public sealed class AdControl : FrameworkElement
    {
        public AdControl()
        {
            Loaded += (sender, e) => Application.PostToUI(() =>
            {
                if (Parent == null) return;
                if (AdNetwork.HasIds(AppKey, AdUnitId)) AdLoaded?.Invoke(this, new AdLoadedEventArgs());
                else NoAd?.Invoke(this, new NoAdEventArgs());
            }, AdNetwork.AnswerDelay);
        }

        public string AppKey { get; set; }
        public string AdUnitId { get; set; }
        public bool IsTest { get; set; }
        public int RefreshInterval { get; set; }

        public event EventHandler<AdLoadedEventArgs> AdLoaded;
        public event EventHandler<AdLoadingErrorEventArgs> AdLoadingError;
        public event EventHandler<AdClickEventArgs> AdClick;
        public event EventHandler<NoAdEventArgs> NoAd;
    }
}
