/*
 * Unit-checks rules in the network wrappers: the request budget of CALVEVEL_BASE_SDK, and how
 * Microsoft_SDK and CALVEVEL_SDK turn their second parameter into size, rotation and ad form.
 */
using System.Linq;
using Calvevel.Ad;
using Windows.UI.Xaml.Controls;
using Windows.UI.Xaml.Media;
using Xunit;
using MicrosoftAdControl = Microsoft.Advertising.WinRT.UI.AdControl;

namespace Calvevel.Tests
{
    public class SdkRulesTests
    {
        [Fact]
        public void ConsumeRequestIsUnlimitedAtZeroAndCountsDownABudget()
        {
            // Max_Requests of 0 means no budget, so every call returns true.
            var unlimited = new CALVEVEL_BASE_SDK(Advertiser.Unknown, "Any", null, "", "", AdType.Banner) { Max_Requests = 0 };
            Assert.Equal(new[] { true, true, true }, new[] { unlimited.ConsumeRequest(), unlimited.ConsumeRequest(), unlimited.ConsumeRequest() });

            var two = new CALVEVEL_BASE_SDK(Advertiser.Unknown, "Any", null, "", "", AdType.Banner) { Max_Requests = 2 };
            // With a budget of 2, the first two calls succeed and the third is refused, and
            // RemainingRequests stays at 0 rather than going negative.
            Assert.Equal(new[] { true, true, false }, new[] { two.ConsumeRequest(), two.ConsumeRequest(), two.ConsumeRequest() });
            Assert.Equal(0, two.RemainingRequests);
        }

        [Fact]
        public void MicrosoftSecondParameterIsUnitRotationAndSizeOrTheUnitAlone()
        {
            Host.Run(async () =>
            {
                var (client, _, _) = await Host.Init("banners");

                // The pipe form is unit, rotation flag, width and height. Here 1 gives a 90-degree
                // CompositeTransform on the wrapping canvas and sets the ad control to 728 by 90.
                var rotated = new Microsoft_SDK(client, "test-ms-app", "unit|1|728|90", AdType.Banner);
                Assert.True(await rotated.ShowBanner());
                var canvas = (Canvas)rotated.UI.Children.Single();
                var control = (MicrosoftAdControl)canvas.Children.Single();
                Assert.Equal(("unit", 728.0, 90.0), (control.AdUnitId, control.Width, control.Height));
                Assert.Equal(90, ((CompositeTransform)canvas.RenderTransform).Rotation);

                // Given the unit alone, the control takes the client's 1280 by 720 size, and the
                // canvas gets no transform.
                var plain = new Microsoft_SDK(client, "test-ms-app", "unit", AdType.Banner);
                Assert.True(await plain.ShowBanner());
                canvas = (Canvas)plain.UI.Children.Single();
                control = (MicrosoftAdControl)canvas.Children.Single();
                Assert.Equal(("unit", 1280.0, 720.0), (control.AdUnitId, control.Width, control.Height));
                Assert.Null(canvas.RenderTransform);
            });
        }

        [Fact]
        public void CalvevelSecondParameterIsABannerOrAnInterstitialForm()
        {
            Host.Run(async () =>
            {
                var (client, _, _) = await Host.Init("banners");
                var page = Host.Server.Url + "/calvevel/banner.html";

                // For a banner the parameter is rotation, width and height: 1|320|50 gives a 320
                // by 50 WebView rotated 90 degrees.
                var banner = new CALVEVEL_SDK(client, page, "1|320|50", AdType.Banner);
                Assert.True(await banner.ShowBanner());
                var canvas = (Canvas)banner.UI.Children.Single();
                var view = (WebView)canvas.Children.Single();
                Assert.Equal((320.0, 50.0), (view.Width, view.Height));
                Assert.Equal(90, ((CompositeTransform)canvas.RenderTransform).Rotation);
                banner.HideBanner();

                // An interstitial needs both AdType.Interstitial and the name|WxH form. The banner
                // form, or the interstitial form on a banner wrapper, reports not ready.
                Assert.True(await new CALVEVEL_SDK(client, page, "Calvevel|640x480", AdType.Interstitial).IsInterstitialReady());
                Assert.False(await new CALVEVEL_SDK(client, page, "1|320|50", AdType.Interstitial).IsInterstitialReady());
                Assert.False(await new CALVEVEL_SDK(client, page, "Calvevel|640x480", AdType.Banner).IsInterstitialReady());
            });
        }
    }
}
