using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Calvevel.Ad;
using Calvevel.Diagnostics;
using Stubs;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Xunit;

// The library keeps static state: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Calvevel.Tests
{
    /// <summary>
    /// Runs each test as a host app does: on the stand-ins' UI thread, with the library's addresses on
    /// one StubServer that serves tests/www, then stubs/www.
    /// </summary>
    static class Host
    {
        public static readonly StubServer Server;

        /// <summary>The ad events that Logger raises during the current test, as "type ad_type network".</summary>
        public static readonly List<string> AdEvents = new List<string>();

        static Host()
        {
            var root = AppContext.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "stubs", "www"))) root = Path.GetDirectoryName(root.TrimEnd('/'));
            Server = new StubServer(StubServer.FreePort(), Path.Combine(root, "tests", "www"), Path.Combine(root, "stubs", "www"));
            Logger.INGA_URL_TEMPLATE = Server.Url + "/collect/{0}";
            Logger.GELF_URL = Server.Url + "/gelf";
            GPDRHelper.CONSENT_PAGE_URL = Server.Url + "/consent.html";
            VungleSDK.AdFactory.Placements.AddRange(new[] { "INTER1", "REWARDED1" });
            Logger.Instance.onEvent += (sender, e) =>
            {
                if (e.group == EventGroup.Ad)
                    lock (AdEvents) AdEvents.Add(e.event_type + " " + e.customParameters["ad_type"] + " " + e.customParameters["network"]);
            };
        }

        public static void Run(Func<Task> test)
        {
            ExceptionDispatchInfo failure = null;
            using var deadline = new Timer(_ =>
            {
                failure ??= ExceptionDispatchInfo.Capture(new TimeoutException("The test did not finish."));
                Application.Current?.Exit();
            }, null, 30000, Timeout.Infinite);
            Application.Start(async () =>
            {
                // What an earlier test left to finish has run by now; a test lets its own finish.
                lock (AdEvents) AdEvents.Clear();
                try
                {
                    await test();
                    await Task.Delay(200);
                }
                catch (Exception e) { failure ??= ExceptionDispatchInfo.Capture(e); }
                Application.Current.Exit();
            });
            failure?.Throw();
        }

        /// <summary>
        /// A client of the app named for a config in tests/www/sdk, inited, in a window whose root Grid
        /// holds a Canvas for banners and a Grid for popups.
        /// </summary>
        public static async Task<(Ad_Client Client, Canvas Banners, List<string> Events)> Init(string app, params string[] servers)
        {
            var banners = new Canvas();
            var popups = new Grid();
            var root = new Grid();
            root.Children.Add(banners);
            root.Children.Add(popups);
            Window.Current.Content = root;
            Ad_Client.Servers = servers.Length > 0 ? servers : new[] { Server.Url };
            var client = new Ad_Client(1280, 720, app, "1.0");
            var events = new List<string>();
            client.AdvertizerListUpdated += (s, e) => events.Add("AdvertizerListUpdated");
            client.BannerAd += (s, network) => events.Add("BannerAd " + network);
            client.InterstitialStart += (s, network) => events.Add("InterstitialStart " + network);
            client.InterstitialEnd += (s, network) => events.Add("InterstitialEnd " + network);
            client.VideoRewardedStart += (s, network) => events.Add("VideoRewardedStart " + network);
            client.VideoRewardedGranted += (s, network) => events.Add("VideoRewardedGranted " + network);
            client.VideoRewardedEnd += (s, network) => events.Add("VideoRewardedEnd " + network);
            await client.InitAsync();
            client.SetInterstitialParent(popups);
            return (client, banners, events);
        }

        public static async Task Until(Func<Task<bool>> done)
        {
            for (int i = 0; !await done(); i++)
            {
                if (i == 200) throw new TimeoutException("The condition was not met in 10 s.");
                await Task.Delay(50);
            }
        }

        public static Task Until(Func<bool> done) => Until(() => Task.FromResult(done()));

        public static bool Logged(string adEvent)
        {
            lock (AdEvents) return AdEvents.Contains(adEvent);
        }

        public static IEnumerable<UIElement> Descendants(Panel panel)
        {
            foreach (var child in panel.Children)
            {
                yield return child;
                if (child is Panel inner)
                    foreach (var element in Descendants(inner)) yield return element;
            }
        }
    }
}
