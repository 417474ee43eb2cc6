/*
 * Drives the banner flow of Ad_Client with the banners, budget and webbanner configs. It covers
 * falling back from a network with no ad, rotation and its stop, per-slot request budgets, and the
 * web banner's consent query and click handling. Each test compares the client's events and also
 * the ad events that Logger raises and Host collects in AdEvents.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Calvevel.Diagnostics;
using Xunit;
using Windows.UI.Xaml.Controls;

namespace Calvevel.Tests
{
    public class BannerTests
    {
        [Fact]
        public void BannersFallBackPastANetworkWithNoAdRotateAndStop()
        {
            Host.Run(async () =>
            {
                // AdDuplex, first, has no ids and so no ad; rotation is on, every second.
                var (client, banners, events) = await Host.Init("banners");
                client.ShowBanners(banners);
                // Three events are the list update plus one banner from each network that has an
                // ad, so rotation has moved on once before it is stopped.
                await Host.Until(() => events.Count == 3);
                client.StopBanners();

                Assert.Equal(new[] { "AdvertizerListUpdated", "BannerAd Microsoft", "BannerAd Calvevel" }, events);
                // After StopBanners the banner Canvas has no child left.
                Assert.Empty(banners.Children);
                // Logger raises ad events after an await, so the test waits for the last
                // impression before comparing the whole ordered list.
                await Host.Until(() => Host.Logged("ad_impression banner Calvevel"));
                Assert.Equal(new[] { "ad_request banner AdDuplex", "ad_failed banner AdDuplex", "ad_request banner Microsoft", "ad_load banner Microsoft",
                    "ad_impression banner Microsoft", "ad_request banner Calvevel", "ad_load banner Calvevel", "ad_impression banner Calvevel" }, Host.AdEvents);
                // After 1.5 s, longer than the one-second rotation period, the event count must
                // still be 3, which shows StopBanners also ended the rotation.
                await Task.Delay(1500);
                Assert.Equal(3, events.Count);
            });
        }

        [Fact]
        public void ANetworkWhoseSlotBudgetIsSpentIsSkippedUntilTheSlotIsRefilled()
        {
            Host.Run(async () =>
            {
                // Slot 1: AdDuplex (no ad, 2 requests) and Microsoft (1 request); slot 2: Calvevel. No rotation.
                var (client, banners, events) = await Host.Init("budget");
                client.ShowBanners(banners);
                await Host.Until(() => events.Count == 4);
                client.StopBanners();
                // The full list is compared so that an extra banner from the first slot would fail
                // the test. The first slot's network with ads appears before and after the second
                // slot.
                Assert.Equal(new[] { "AdvertizerListUpdated", "BannerAd Microsoft", "BannerAd Calvevel", "BannerAd Microsoft" }, events);
            });
        }

        [Fact]
        public void TheWebBannerLoadsItsPageWithConsentShowsItAndOpensALaterNavigation()
        {
            Host.Run(async () =>
            {
                var (client, banners, events) = await Host.Init("webbanner");
                client.ShowBanners(banners);
                // Single also checks that the banner placed exactly one WebView anywhere under the
                // Canvas.
                var view = Host.Descendants(banners).OfType<WebView>().Single();
                // The page counts as shown only when it is fully opaque and takes input, and only
                // then is a navigation treated as a click.
                await Host.Until(() => view.Opacity == 1 && view.IsHitTestVisible);
                Assert.Equal(new[] { "AdvertizerListUpdated", "BannerAd Calvevel" }, events);
                // Outside the EU the page address carries gdprApplies=0, gdprApplies_bool=false
                // and an empty gdpr_consent.
                Assert.Contains(Host.Server.Requests, r => r.Path == "/calvevel/banner.html?gdprApplies=0&gdprApplies_bool=false&gdpr_consent=");
                // The page reports the consent it read through ScriptNotify, and the library
                // writes that report to its log.
                await Host.Until(() => Logger.GetAllLog().Contains("m_banner_ScriptNotify! e.Value =log_consent: isEU=false consent="));

                // Once shown, a navigation is a click: it is cancelled and opened by the shell instead.
                view.Navigate(new Uri(Host.Server.Url + "/landing.html"));
                await Host.Until(() => Host.Logged("ad_click banner Calvevel"));
                // The landing page never reached the server, so the WebView's own navigation was
                // cancelled.
                Assert.DoesNotContain(Host.Server.Requests, r => r.Path == "/landing.html");
            });
        }

        [Fact]
        public void AClickOnTheWebBannerShownASecondTimeByRotationIsOneClick()
        {
            Host.Run(async () =>
            {
                // Rotation, every second: Microsoft, Calvevel, Microsoft, Calvevel.
                var (client, banners, events) = await Host.Init("banners");
                client.ShowBanners(banners);
                // Two impressions of the Calvevel banner mean rotation has shown it a second time;
                // Single below checks that it is still one WebView.
                await Host.Until(() => events.Count(e => e == "BannerAd Calvevel") == 2);
                var view = Host.Descendants(banners).OfType<WebView>().Single();
                client.StopBanners(); // ends the rotation; the shown banner keeps its handlers
                await Host.Until(() => view.Opacity == 1);

                // Console output is captured because the shell launch is checked through the line
                // it writes there. The finally block restores stdout even when the wait times out.
                var stdout = Console.Out;
                var launched = new StringWriter();
                Console.SetOut(launched);
                try
                {
                    view.Navigate(new Uri(Host.Server.Url + "/landing.html"));
                    await Host.Until(() => Host.Logged("ad_click banner Calvevel"));
                    await Task.Delay(300); // Logger raises each event after an await: let any second click in
                }
                finally { Console.SetOut(stdout); }
                // The banner was shown twice, yet exactly one click event may be logged for it.
                Assert.Single(Host.AdEvents, "ad_click banner Calvevel");
                // The launch line carries the landing address, so the cancelled navigation was
                // handed on to the shell.
                Assert.Equal("Launcher: " + Host.Server.Url + "/landing.html", launched.ToString().Trim());
            });
        }
    }
}
