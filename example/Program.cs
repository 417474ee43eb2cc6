// The host app's part, in short: serves stubs/www with StubServer, points the library's addresses at
// it, and on the one UI thread runs init, banners, an interstitial, a rewarded video and analytics.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Calvevel.Ad;
using Calvevel.Diagnostics;
using Stubs;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Automation.Peers;
using Windows.UI.Xaml.Controls;

// Finds the served files by walking up from the build output, points every library endpoint at a
// local server before the UI starts, then drives the ad client through steps that each wait for
// the one before. Both end events append to one list whose length the waits check. A 90-second
// watchdog exits with code 1 if the steps stall.
var www = AppContext.BaseDirectory;
while (!Directory.Exists(Path.Combine(www, "stubs", "www"))) www = Path.GetDirectoryName(www.TrimEnd('/'));
www = Path.Combine(www, "stubs", "www");

using var server = new StubServer(StubServer.FreePort(), www);
Ad_Client.Servers = new[] { server.Url };
Logger.INGA_URL_TEMPLATE = server.Url + "/collect/{0}";
Logger.GELF_URL = server.Url + "/gelf";
Logger.AppId = "example";
Logger.AppVersion = "1.0";
Logger.GraylogFacility = "example";
VungleSDK.AdFactory.Placements.AddRange(new[] { "INTER1", "REWARDED1" });
// Not awaited: if Exit below has not run within 90 seconds, the process ends with code 1.
_ = Task.Delay(TimeSpan.FromSeconds(90)).ContinueWith(_ => { Console.Error.WriteLine("The example did not finish."); Environment.Exit(1); });

// Checks done, then waits 50 ms, and throws TimeoutException when the 201st check is still false,
// so one wait spends at most about 10 seconds in delays.
static async Task until(Func<Task<bool>> done)
{
    for (int i = 0; !await done(); i++)
    {
        if (i == 200) throw new TimeoutException();
        await Task.Delay(50);
    }
}

Application.Start(async () =>
{
    var banners = new Canvas();
    var popups = new Grid();
    var root = new Grid();
    root.Children.Add(banners);
    root.Children.Add(popups);
    Window.Current.Content = root;
    Window.Current.Activate();

    // One network name per finished interstitial or rewarded video; the waits expect 1 entry after
    // the interstitial and 2 after the video.
    var ended = new List<string>();
    var client = new Ad_Client(1280, 720, "example", "1.0");
    client.AdvertizerListUpdated += (s, e) => Console.WriteLine("AdvertizerListUpdated");
    client.BannerAd += (s, network) => Console.WriteLine("BannerAd: " + network);
    client.InterstitialStart += (s, network) => Console.WriteLine("InterstitialStart: " + network);
    client.InterstitialEnd += (s, network) => { Console.WriteLine("InterstitialEnd: " + network); ended.Add(network); };
    client.VideoRewardedStart += (s, network) => Console.WriteLine("VideoRewardedStart: " + network);
    client.VideoRewardedGranted += (s, network) => Console.WriteLine("VideoRewardedGranted: " + network);
    client.VideoRewardedEnd += (s, network) => { Console.WriteLine("VideoRewardedEnd: " + network); ended.Add(network); };
    Logger.Instance.onEvent += (s, e) =>
    {
        if (e.event_type == "ad_failed") Console.WriteLine("No ad from " + e.customParameters["network"] + " (" + e.customParameters["ad_type"] + ")");
    };

    await client.InitAsync();
    // Reads the file StubServer sends for GET /sdk/?app=example, the app name given to Ad_Client;
    // the {server} substitution does not change its array lengths.
    var config = JsonDocument.Parse(File.ReadAllText(Path.Combine(www, "sdk", "example.json"))).RootElement;
    Console.WriteLine("Config: " + config.GetProperty("networks").GetArrayLength() + " banner networks, "
        + config.GetProperty("inetworks").GetArrayLength() + " popup networks; TestMode = " + client.TestMode
        + ", RefreshRate = " + client.RefreshRate);

    client.ShowBanners(banners);
    // For a RefreshRate of 10, banners run 25 seconds before StopBanners.
    await Task.Delay(TimeSpan.FromSeconds(client.RefreshRate * 2.5));
    client.StopBanners();

    client.SetInterstitialParent(popups);
    await until(() => client.IsInterstitialReady().AsTask());
    Console.WriteLine("ShowInterstitial: " + await client.ShowInterstitial());
    await Task.Delay(500);
    // If no InterstitialEnd came within 500 ms, the skip button is pressed through its automation
    // peer, as a user would; the next wait needs one end either way.
    if (ended.Count == 0) new ButtonAutomationPeer(client.SkipAdsButton).Invoke();
    await until(() => Task.FromResult(ended.Count == 1));

    await until(() => client.IsVideoReady().AsTask());
    Console.WriteLine("ShowRewardedVideo: " + await client.ShowRewardedVideo());
    await until(() => Task.FromResult(ended.Count == 2));

    // Not awaited; the wait below for a POST to /collect/game_events shows that its batch reached
    // the server.
    Logger.LogGameEvent("example_finished", new Dictionary<string, object> { { "level", 1 } });
    await Logger.LogGraylog("example_finished", "banners, interstitial and rewarded video shown");
    await until(() => Task.FromResult(server.Requests.Any(r => r.Path == "/collect/game_events")));
    // Only POSTs, grouped by path, so each collector route prints once with its count.
    foreach (var route in server.Requests.Where(r => r.Method == "POST").GroupBy(r => r.Path))
        Console.WriteLine("Collector " + route.Key + ": " + route.Count() + " posts");
    Application.Current.Exit();
});
