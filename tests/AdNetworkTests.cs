/*
 * Runs, for each of four app configs that each name one network, a full interstitial and
 * rewarded-video cycle through the client. It then checks the exact sequence of client events that
 * Host.Init recorded.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace Calvevel.Tests
{
    public class AdNetworkTests
    {
        /// <summary>Each config lists the network's interstitial and its rewarded video.</summary>
        [Theory]
        [InlineData("lifestreet", "Lifestreet")]
        [InlineData("addeals", "AdDeals")]
        [InlineData("microsoft", "Microsoft")]
        [InlineData("vungle", "Vungle")]
        public void EachNetworkShowsAnInterstitialAndAGrantedVideoThatEndOnce(string app, string network)
        {
            Host.Run(async () =>
            {
                var (client, _, events) = await Host.Init(app);
                // Host.Until polls the readiness task every 50 ms and fails after 200 tries, about
                // 10 s, so a network that never loads fails the test instead of hanging it.
                await Host.Until(() => client.IsInterstitialReady().AsTask());
                Assert.True(await client.ShowInterstitial());
                await Host.Until(() => events.Contains("InterstitialEnd " + network));
                await Host.Until(() => client.IsVideoReady().AsTask());
                Assert.True(await client.ShowRewardedVideo());
                await Host.Until(() => events.Contains("VideoRewardedEnd " + network));
                // The 300 ms pause lets any late duplicate start, grant or end event arrive, so
                // the exact-sequence check below would catch an event raised twice.
                await Task.Delay(300);
                Assert.Equal(new[] { "AdvertizerListUpdated", "InterstitialStart " + network, "InterstitialEnd " + network,
                    "VideoRewardedStart " + network, "VideoRewardedGranted " + network, "VideoRewardedEnd " + network }, events);
            });
        }
    }
}
