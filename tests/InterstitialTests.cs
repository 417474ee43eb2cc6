/*
 * Exercises the interstitial popup in three ways. It closes a web interstitial through its skip
 * button, presses the popup's open-external button before any page has loaded, and shows the next
 * network after web networks fail to load.
 */
using System;
using System.Reflection;
using System.Threading.Tasks;
using Calvevel.Ad;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;
using Xunit;

namespace Calvevel.Tests
{
    public class InterstitialTests
    {
        [Fact]
        public void AWebInterstitialEndsOnceOnTheSkipButtonAndTheNextOneShows()
        {
            Host.Run(async () =>
            {
                var (client, _, events) = await Host.Init("interstitial");
                Assert.True(await client.IsInterstitialReady());
                Assert.True(await client.ShowInterstitial());
                // ButtonAutomationPeer.Invoke raises the button's Click as a tap would.
                new ButtonAutomationPeer(client.SkipAdsButton).Invoke();
                await Host.Until(() => events.Contains("InterstitialEnd Calvevel"));
                // The pause gives any duplicate end event time to arrive. The second show must
                // then succeed, and the list must hold exactly one end.
                await Task.Delay(300);
                Assert.True(await client.ShowInterstitial());
                Assert.Equal(new[] { "AdvertizerListUpdated", "InterstitialStart Calvevel", "InterstitialEnd Calvevel", "InterstitialStart Calvevel" }, events);
            });
        }

        [Fact]
        public void ThePopupsOpenExternalButtonOpensNothingBeforeAPageIsLoaded()
        {
            Host.Run(async () =>
            {
                var popup = new WebViewPopup();
                // The button is a private field read by reflection. The test passes if invoking it
                // raises nothing within the 100 ms wait, since Host.Run reports any exception.
                var openExternal = (Button)typeof(WebViewPopup).GetField("_OpenExternalBtn", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(popup);
                new ButtonAutomationPeer(openExternal).Invoke();
                await Task.Delay(100);
            });
        }

        [Fact]
        public void WhenWebNetworksHaveNothingToShowTheNextNetworkShows()
        {
            Host.Run(async () =>
            {
                // Calvevel's page is missing and Lifestreet's answers "nobid"; Microsoft follows.
                var (client, _, events) = await Host.Init("fallback");
                // Waiting for the load event makes sure the third network is ready before the
                // show, so ShowInterstitial picks it.
                await Host.Until(() => Host.Logged("ad_load interstitial Microsoft"));
                Assert.True(await client.ShowInterstitial());
                await Host.Until(() => events.Count == 3);
                Assert.Equal(new[] { "AdvertizerListUpdated", "InterstitialStart Microsoft", "InterstitialEnd Microsoft" }, events);
                Assert.Contains("ad_failed interstitial Calvevel", Host.AdEvents);
                Assert.Contains("ad_failed interstitial Lifestreet", Host.AdEvents);
            });
        }
    }
}
