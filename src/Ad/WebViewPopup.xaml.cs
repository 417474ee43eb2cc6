/*
 * Builds the popup's layout in code: a web view above a button row, centered in a root grid.
 */
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;

namespace Calvevel.Ad
{
    /// <summary>
    /// What the XAML compiler generates from WebViewPopup.xaml: the named elements, and
    /// InitializeComponent, which builds that tree and hooks its event handlers.
    /// </summary>
    public sealed partial class WebViewPopup : UserControl
    {
        private Grid _Root;
        private Border _Border;
        private StackPanel _Panel;
        private WebView _View;
        private Grid _Title;
        private ImageButton _OpenExternalBtn;
        private ImageButton _CloseBtn;

        /// <summary>
        /// Column 1 of the title grid is star-sized and empty, which pushes the close button in
        /// column 3 to the right edge.
        /// </summary>
        private void InitializeComponent()
        {
            _View = new WebView() { Width = 640, Height = 480 };
            _View.NavigationStarting += _View_NavigationStarting;
            _View.NavigationCompleted += _View_NavigationCompleted;
            _View.ScriptNotify += _View_ScriptNotify;

            _OpenExternalBtn = new ImageButton();
            Grid.SetColumn(_OpenExternalBtn, 0);
            _OpenExternalBtn.Click += _OpenExternalBtn_Click;
            _CloseBtn = new ImageButton();
            Grid.SetColumn(_CloseBtn, 3);
            _CloseBtn.Click += _CloseBtn_Click;

            _Title = new Grid();
            _Title.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            _Title.ColumnDefinitions.Add(new ColumnDefinition() { Width = new GridLength(1, GridUnitType.Star) });
            _Title.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            _Title.ColumnDefinitions.Add(new ColumnDefinition() { Width = GridLength.Auto });
            _Title.Children.Add(_OpenExternalBtn);
            _Title.Children.Add(_CloseBtn);

            _Panel = new StackPanel() { Width = 640 };
            _Panel.Children.Add(_View);
            _Panel.Children.Add(_Title);

            _Border = new Border()
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Child = _Panel
            };
            _Root = new Grid();
            _Root.Children.Add(_Border);
            Content = _Root;
        }
    }
}
