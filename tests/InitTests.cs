/*
 * Inspects what InitAsync builds from a config reply. It reads the client's private banner and
 * interstitial wrapper lists by reflection, checks the extra fields and the query sent to the sdk
 * route, and covers how init walks the server list past failures.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using Calvevel.Ad;
using Stubs;
using Xunit;

namespace Calvevel.Tests
{
    public class InitTests
    {
        /// <summary>
        /// Reads a private List&lt;CALVEVEL_BASE_SDK&gt; field of the client by name and turns each
        /// wrapper into its type name and Mode, so order and mode compare as plain strings.
        /// </summary>
        static IEnumerable<string> wrappers(Ad_Client client, string list)
        {
            var sdks = (List<CALVEVEL_BASE_SDK>)typeof(Ad_Client).GetField(list, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(client);
            return sdks.Select(sdk => sdk.GetType().Name + " " + sdk.Mode);
        }

        [Fact]
        public void InitBuildsAWrapperPerKnownNetworkAndReadsExtra()
        {
            Host.Run(async () =>
            {
                var (client, _, events) = await Host.Init("init");

                Assert.Equal(new[] { "AdvertizerListUpdated" }, events);
                // The order of each list is asserted along with its contents, so a reordered
                // config would fail here.
                Assert.Equal(new[] { "AdDuplexSDK Banner", "Microsoft_SDK Banner", "CALVEVEL_SDK Banner" }, wrappers(client, "_Networks"));
                Assert.Equal(new[] { "CALVEVEL_SDK Interstitial", "IronSourceSDK RedardedVideo", "LifestreetSDK Interstitial", "AdDealsSDK RedardedVideo", "Microsoft_SDK RedardedVideo" },
                    wrappers(client, "_Inetworks"));
                Assert.Equal((true, 7, "opt", false), (client.TestMode, client.RefreshRate, client.ExtraOptionalData, client.IsEU));
                // The server is shared by every test, so Last picks the newest sdk request rather
                // than one an earlier test made.
                var query = Host.Server.Requests.Last(r => r.Path.StartsWith("/sdk/?")).Path;
                Assert.StartsWith("/sdk/?platform=windows8&app=init&version=1.0&lib=1.0.0.0&rid=", query);
                // The device id is URL-encoded as it is in the query, and idfa ends the query with
                // an empty value.
                Assert.EndsWith("&width=1280&height=720&hid=" + WebUtility.UrlEncode(DeviceIDHelper.GetDeviceID()) + "&idfa=", query);
            });
        }

        [Fact]
        public void InitGoesOnToTheNextServerWhenOneFails()
        {
            Host.Run(async () =>
            {
                // A free port with nothing listening on it gives the first server a refused
                // connection.
                var refused = "http://127.0.0.1:" + StubServer.FreePort();
                // Servers are tried in order: the refused one, then a path with no config, then
                // the working server, whose config sets RefreshRate to 7.
                var (client, _, events) = await Host.Init("init", refused, Host.Server.Url + "/none", Host.Server.Url);
                Assert.Equal(new[] { "AdvertizerListUpdated" }, events);
                Assert.Equal(7, client.RefreshRate);
                Assert.Contains(Host.Server.Requests, r => r.Path.StartsWith("/none/sdk/?"));

                // A reply that is not JSON fails the only server: no update, and no config to read.
                var (broken, _, brokenEvents) = await Host.Init("broken");
                Assert.Empty(brokenEvents);
                // With no config loaded, reading RefreshRate throws NullReferenceException.
                Assert.Throws<NullReferenceException>(() => broken.RefreshRate);

                // A reply whose extra is null fails too, and a later init of that client still runs.
                var (noExtra, _, noExtraEvents) = await Host.Init("noextra");
                await noExtra.InitAsync();
                Assert.Empty(noExtraEvents);
            });
        }
    }
}
