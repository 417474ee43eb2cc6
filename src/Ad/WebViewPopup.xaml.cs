using Windows.Foundation;
using Windows.Graphics.Display;
using Windows.System.Display;
using Windows.UI.Popups;
using Windows.UI.ViewManagement;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media.Imaging;
using Windows.UI.Xaml.Navigation;

namespace Calvevel.Ad
{
    public sealed partial class WebViewPopup : UserControl
    {
        public Button SkipButton { get; set; }
        public bool HasTitle { get; set; }
        public Size WebViewSize { get; set; }

        /// <summary>
        /// Lists the popup's lifecycle stages, from Empty through Loading, Loaded and Dislayed to
        /// Disposed.
        /// </summary>
        public enum State
        {
            Empty,
            Loading,
            Loaded,
            Dislayed,
            Disposed
        };

        /// <summary>
        /// Getter-only, so it can only be assigned in a constructor; the shown code never assigns
        /// it, so it stays Empty.
        /// </summary>
        public State CurrentState { get; }
       
    }
}
