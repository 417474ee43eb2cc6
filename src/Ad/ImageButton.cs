using Windows.UI.Xaml.Controls;

namespace Calvevel.Ad
{
    /// <summary>
    /// Button control without regular font style and Foreground settings for proper work with bitmap font images
    /// </summary>
    public sealed class ImageButton : Button
    {
        public ImageButton()
        {
            // Makes the control use the style keyed on ImageButton instead of the Button theme
            // style.
            this.DefaultStyleKey = typeof(ImageButton);
        }
    }
}
