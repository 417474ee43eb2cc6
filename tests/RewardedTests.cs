/*
 * Follows rewarded videos from configs that use IronSource. When the first network has no video
 * the client moves to the next one, and it refuses a second video while one plays. An early close
 * is reported as an end with no grant, and its skip is logged instead of a completion.
 */
using System;
using System.Threading.Tasks;
using Xunit;

namespace Calvevel.Tests
{
    public class RewardedTests
    {
        [Fact]
        public void AVideoPassesOverANetworkWithNoneAndHoldsThePopupLockUntilItEnds()
        {
            Host.Run(async () =>
            {
                // Microsoft, first, has no ids and so no video; IronSource follows.
                var (client, _, events) = await Host.Init("rewarded");
                await Host.Until(() => client.IsVideoReady().AsTask());
                Assert.True(await client.ShowRewardedVideo());
                // While the video plays, readiness reports false and a second show is refused,
                // because the popup lock is held.
                Assert.False(await client.IsVideoReady());
                Assert.False(await client.ShowRewardedVideo());
                await Host.Until(() => events.Contains("VideoRewardedEnd IronSource"));
                // Readiness returns only after the end event, which shows the lock was released
                // when the video ended.
                await Host.Until(() => client.IsVideoReady().AsTask());
                Assert.Equal(new[] { "AdvertizerListUpdated", "VideoRewardedStart IronSource", "VideoRewardedGranted IronSource", "VideoRewardedEnd IronSource" }, events);
                Assert.Contains("ad_failed rewarded Microsoft", Host.AdEvents);
                Assert.Contains("ad_complete rewarded IronSource", Host.AdEvents);
            });
        }

        [Fact]
        public void AVideoClosedBeforeItsEndIsACancelWithNoGrant()
        {
            Host.Run(async () =>
            {
                var (client, _, events) = await Host.Init("closedearly");
                await Host.Until(() => client.IsVideoReady().AsTask());
                Assert.True(await client.ShowRewardedVideo());
                await Host.Until(() => events.Contains("VideoRewardedEnd IronSource"));
                Assert.Equal(new[] { "AdvertizerListUpdated", "VideoRewardedStart IronSource", "VideoRewardedEnd IronSource" }, events);
                // The skip event is logged after the end event, so it is awaited separately before
                // checking that no completion was logged.
                await Host.Until(() => Host.Logged("ad_reward_skipped rewarded IronSource"));
                Assert.DoesNotContain("ad_complete rewarded IronSource", Host.AdEvents);
            });
        }
    }
}
