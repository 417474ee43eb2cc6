/*
 * Plays a 300 ms pop-in animation that fades a background panel from transparent to opaque. An
 * optional popup is scaled from 70% to full size around its center with a back-ease overshoot. All
 * animations share one storyboard, and the optional callback runs when that storyboard completes.
 */
using System;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media.Animation;
using Windows.UI.Xaml.Media;

namespace Calvevel.Ad
{
    class UIHelper
    {
        public static void RunPopupShowAnimation(Panel background, FrameworkElement popup = null, Action callback=null)
        {
            var duration = TimeSpan.FromMilliseconds(300);
            var easeFunction = new BackEase { EasingMode = EasingMode.EaseOut };

            // Opacity is zeroed before the panel is shown so it does not appear at full opacity
            // before the fade starts.
            background.Opacity = 0;
            background.Visibility = Windows.UI.Xaml.Visibility.Visible;

            Storyboard sb = new Storyboard();

            var bgAnimation = new DoubleAnimation { Duration = new Duration(duration), From = 0, To = 1 };
            Storyboard.SetTarget(bgAnimation, background);
            Storyboard.SetTargetProperty(bgAnimation, "(UIElement.Opacity)");
            sb.Children.Add(bgAnimation);

            if (popup != null)
            {
                var scale = new ScaleTransform();
                // The popup's existing render transform is replaced by a new scale, and the
                // 0.5,0.5 origin makes it grow from its center rather than its top-left corner.
                popup.RenderTransform = scale;
                popup.RenderTransformOrigin = new Windows.Foundation.Point(0.5, 0.5);

                // Start values are set directly on the transform, so each key-frame animation runs
                // from 0.7 to its single key frame value of 1 at 300 ms.
                scale.ScaleX = .7;
                scale.ScaleY = .7;

                var da = new DoubleAnimationUsingKeyFrames();
                Storyboard.SetTarget(da, scale);
                Storyboard.SetTargetProperty(da, "ScaleX");
                var doubleKeyFrame = new EasingDoubleKeyFrame
                {
                    KeyTime = KeyTime.FromTimeSpan(duration),
                    Value = 1,
                    EasingFunction = easeFunction
                };
                da.KeyFrames.Add(doubleKeyFrame);

                var da_y = new DoubleAnimationUsingKeyFrames();
                Storyboard.SetTarget(da_y, scale);
                Storyboard.SetTargetProperty(da_y, "ScaleY");
                var doubleKeyFramey = new EasingDoubleKeyFrame
                {
                    KeyTime = KeyTime.FromTimeSpan(duration),
                    Value = 1,
                    EasingFunction = easeFunction
                };
                da_y.KeyFrames.Add(doubleKeyFramey);

                sb.Children.Add(da_y);
                sb.Children.Add(da);
            }

            sb.Completed += (sender, e)=>
            {
                if (callback!=null)
                    callback();
            };

            sb.Begin();
        }

    }
}
