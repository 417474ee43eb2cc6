/*
 * Manages ads for a XAML app. Init fetches a JSON configuration from one of a rotating list of
 * optimizer servers and builds one SDK wrapper per listed network, putting banners in one list and
 * popups (interstitials and rewarded videos) in another. It then schedules itself to run again. A
 * dispatcher timer rotates banners through a private canvas, while ShowInterstitial and
 * ShowRewardedVideo try popup networks in turn inside a grid the caller supplies. Three one-slot
 * semaphores coordinate this: one serializes init, one guards banner work and one guards popups,
 * and processServerResponse takes the last two before it replaces the lists. Wrapper callbacks
 * become analytics events and public events.
 */
using System;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Windows.Networking.Connectivity;
using Windows.UI.Xaml;
using Windows.UI.Xaml.Controls;
using Newtonsoft.Json;
using Windows.UI.Core;
using Windows.UI;
using Calvevel.Diagnostics;
using System.Net;
using System.Linq;
using System.Collections.Generic;
using System.Reflection;
using Windows.Foundation;
using Calvevel.Ad;

namespace Calvevel.Ad
{
    public sealed class Ad_Client
    {
        /// <summary>
        /// Set by the host; GdprConsent reads it only when IsEU is true.
        /// </summary>
        public bool GdprConsentAccepted { get; set; }
        public bool SoundEnabled { get; set; }

        /// <summary>
        /// Created in the constructor for the host to place. A click hides every popup wrapper in
        /// interstitial mode.
        /// </summary>
        public Button SkipAdsButton { get { return _SkipAdsButton; } }

        private void _SkipAdsButton_Click(object sender, RoutedEventArgs e)
        {
            hideAllInterstitials();
        }

        /// <summary>
        /// Reads the parsed extra block, so it has a value only after a successful init has set
        /// _Extra. TestMode, RefreshRate and ExtraOptionalData below work the same way.
        /// </summary>
        public bool IsEU { get { return _Extra.gdprApplies; } }

        /// <summary>
        /// Outside the GDPR scope this is the empty string. Inside it, the flag picks the denied or
        /// the accepted constant.
        /// </summary>
        public string GdprConsent
        {
            get
            {
                if (!IsEU) { return ""; }
                if (!GdprConsentAccepted) { return GPDRHelper.CONSENT_DENIED_STRING; }
                return GPDRHelper.CONSENT_ACCEPTED_STRING;
            }
        }

        public int Width { get; private set; }
        public int Height { get; private set; }
        public string Version { get; private set; }
        public string AppName { get; private set; }

        public bool TestMode { get { return _Extra.test_mode; } }

        public int RefreshRate { get { return _Extra.refresh_rate; } }

        public string ExtraOptionalData { get { return _Extra.optional; } }

        public static string Lib
        {
            get
            {
                // The assembly full name holds "Version=" followed by the version and then a
                // comma. The two Substring calls keep only the text between them.
                string res = typeof(Ad_Client).GetTypeInfo().Assembly.FullName;
                res = res.Substring(res.IndexOf("Version=") + 8);
                res = res.Substring(0, res.IndexOf(","));
                return res;
            }
        }

        /// <summary>
        /// Delays passed to scheduleReInit: one minute after every server failed, one hour after a
        /// successful init.
        /// </summary>
        private const int AUTO_RETRY_ON_FAILURE_INIT_SECONDS = 60;
        private const int AUTO_RETRY_ON_SUCCESS_INIT_SECONDS = 3600;
        /// <summary>
        /// Drives banner rotation. Its interval is set in processServerResponse from the reply's
        /// refresh_rate.
        /// </summary>
        private DispatcherTimer _BannerRotationTimer;

        /// <summary>
        /// Holds the parsed reply between parseServerResponse and processServerResponse, which sets
        /// it back to null once it is applied.
        /// </summary>
        private OptimizerResponse _OptimizerResponse;
        private Extra _Extra;

        /// <summary>
        /// Banner wrappers built from the reply's networks list, in sorted order.
        /// </summary>
        private List<CALVEVEL_BASE_SDK> _Networks;
        /// <summary>
        /// Popup wrappers built from the inetworks list. Interstitial and rewarded modes share this
        /// list, and the show methods filter by Mode.
        /// </summary>
        private List<CALVEVEL_BASE_SDK> _Inetworks;
        /// <summary>
        /// Inner canvas that ShowBanners creates and adds to the host's canvas. Banner UI is
        /// swapped inside it.
        /// </summary>
        private Canvas _ParentCanvas;
        private Grid _InterstitialGrid;
        /// <summary>
        /// Wrappers that showed the last interstitial and the current banner. When rotation is on,
        /// they mark where the next attempt starts.
        /// </summary>
        private CALVEVEL_BASE_SDK _LastInterstitialSDK;
        private CALVEVEL_BASE_SDK _CurBanner;

        /// <summary>
        /// Last state seen from Window.Activated. Its default is not Deactivated, so banners rotate
        /// before the first activation event.
        /// </summary>
        private CoreWindowActivationState _WindowActivationState;

        /// <summary>
        /// Each semaphore has a count of 1. Code tests CurrentCount == 0 to mean "held", and
        /// releases only when held, so a second release cannot push the count past its maximum of 1
        /// and throw.
        /// </summary>
        private SemaphoreSlim _InitSemaphore;
        private SemaphoreSlim _BusySemaphore;
        private SemaphoreSlim _BusySemaphoreBanners;

        /// <summary>
        /// Static, so every client instance shares the server list and the rotation index below.
        /// </summary>
        private static string[] _Servers = new string[] {
            "https://opt.optimizer.example",
            "https://opt1.optimizer.example",
            "https://opt2.optimizer.example"
        };

        /// <summary>
        /// The placeholders match the argument order in ServerRequestParameters.
        /// </summary>
        private const string OptimizerParametersTemplate = "?" +
            "platform=windows8" +
            "&app={0}" +
            "&version={1}" +
            "&lib={2}" +
            "&rid={3}" +
            "&width={4}" +
            "&height={5}" +
            "&hid={6}" +
            "&idfa={7}";

        private static int _CurServerIndex = 0;

        /// <summary>
        /// The optimizer servers that init tries in order; a new list starts from its first entry.
        /// </summary>
        public static string[] Servers { get { return _Servers; } set { _Servers = value; _CurServerIndex = 0; } }

        /// <summary>
        /// The server at the shared index. A failed attempt moves the index forward through
        /// switchToNextServer.
        /// </summary>
        private static string Server { get { return _Servers[_CurServerIndex]; } }

        private string OptimizerServerPath { get { return (Server + "/sdk/"); } }

        /// <summary>
        /// Rebuilt on every read. Each access gets a fresh GUID as rid and re-reads the advertising
        /// and device ids.
        /// </summary>
        private string ServerRequestParameters
        {
            get
            {
                string advertisingId = "";
                string hid = "";

                // If the advertising id can't be read, it stays empty and the request still goes
                // out.
                try
                {
                    advertisingId = Windows.System.UserProfile.AdvertisingManager.AdvertisingId;

                }
                catch { }

                try
                {

                    hid = DeviceIDHelper.GetDeviceID();
                }
                catch { }

                // Only the device id is URL-encoded here.
                return String.Format(OptimizerParametersTemplate, AppName, Version, Lib, Guid.NewGuid().ToString(), Width, Height, WebUtility.UrlEncode(hid), advertisingId);
            }
        }

        private string ServerUrl { get { return OptimizerServerPath + ServerRequestParameters; } }

        private DispatcherTimer _TryLaterTimer;
        private Button _SkipAdsButton;
        private bool _IsDisableCheckFocus;

        public event EventHandler<RoutedEventArgs> AdvertizerListUpdated;

        public event EventHandler<string> BannerAd;

        public event EventHandler<string> VideoRewardedStart;
        public event EventHandler<string> VideoRewardedEnd;
        public event EventHandler<string> VideoRewardedGranted;

        public event EventHandler<string> InterstitialStart;
        public event EventHandler<string> InterstitialEnd;

        /// <summary>
        /// The client does no network work until InitAsync is called. This constructor only wires
        /// timers, the skip button and window activation.
        /// </summary>
        public Ad_Client(int width, int height, string name, string version)
        {
            _BannerRotationTimer = new DispatcherTimer();

            _Networks = new List<CALVEVEL_BASE_SDK>();
            _Inetworks = new List<CALVEVEL_BASE_SDK>();

            _InitSemaphore = new SemaphoreSlim(1, 1);
            _BusySemaphore = new SemaphoreSlim(1, 1);
            _BusySemaphoreBanners = new SemaphoreSlim(1, 1);

            Width = width;
            Height = height;
            Version = version;
            AppName = name;

            _BannerRotationTimer.Tick += _BannerRotationTimer_Tick;
            _SkipAdsButton = new Button();
            _SkipAdsButton.Click += _SkipAdsButton_Click;

            // With no current window, activation is never tracked and _WindowActivationState keeps
            // its default.
            if (Window.Current != null)
            {
                Window.Current.Activated += WindowCurrent_Activated;
            }
        }

        private void WindowCurrent_Activated(object sender, WindowActivatedEventArgs e)
        {
            Logger.Log("WindowCurrent_Activated: " + e.WindowActivationState);
            _WindowActivationState = e.WindowActivationState;
            // Hiding interstitials on deactivation also stops banner ticks, because
            // _BannerRotationTimer_Tick checks the same state.
            if (_WindowActivationState == CoreWindowActivationState.Deactivated)
            {
                hideAllInterstitials();
            }
        }

        /// <summary>
        /// Tries servers until one returns a reply that parses and is applied. It then raises
        /// AdvertizerListUpdated and schedules the next run, either an hour later on success or a
        /// minute later if every server failed.
        /// </summary>
        private async Task init()
        {
            // Concurrent InitAsync calls and timer-driven re-inits queue here, so replies are
            // applied one at a time.
            await _InitSemaphore.WaitAsync();
            await UserAgentHelper.InitAsync();
            var ua = UserAgentHelper.UserAgent;

            Logger.Log("Init module (lib =" + Ad_Client.Lib + "): name = " + AppName + "; version = " + Version);
            // ServerUrl is rebuilt on each read, so this logged URL carries a different rid from
            // the one used by the request below.
            Logger.Log("SDK URL = " + ServerUrl);
            Logger.Log("User agent = " + ua);
            int sec = AUTO_RETRY_ON_FAILURE_INIT_SECONDS;
            // Tries each server at most once per init, starting at the shared index. With three
            // servers and the index at 1, the order is 1, 2, 0.
            for (int i = 0; i < _Servers.Length; i++)
            {
                try
                {
                    HttpClient httpClient = new HttpClient();
                    var uri = new System.Uri(ServerUrl);

                    var httpRequestMessage = new HttpRequestMessage(HttpMethod.Get, uri);
                    if (!string.IsNullOrWhiteSpace(ua))
                    {
                        httpRequestMessage.Headers.Add("User-Agent", ua);
                    }

                    // Always catch network exceptions for async methods
                    var response = await httpClient.SendAsync(httpRequestMessage);
                    // Throws on a non-success status, so the catch moves on to the next server.
                    response.EnsureSuccessStatusCode();
                    string message = await response.Content.ReadAsStringAsync();
                    Logger.Log("Navigation to " + ServerUrl + " success\nData=\n" + message);
                    // parseServerResponse rethrows on bad JSON, which also lands in the catch and
                    // switches servers.
                    parseServerResponse(message);
                    await processServerResponse();
                    sec = AUTO_RETRY_ON_SUCCESS_INIT_SECONDS;
                    // Raised only after the new wrapper lists are in place.
                    AdvertizerListUpdated?.Invoke(this, new RoutedEventArgs());
                    break;
                }
                catch (Exception ex)
                {
                    Logger.LogError("Error: init to (" + ServerUrl + ")", ex);
                    switchToNextServer();
                }
            }
            // Released before scheduling so the timer's later init can enter. The loop catches
            // every exception, so this line is always reached.
            _InitSemaphore.Release();
            scheduleReInit(sec);
            return;
        }

        /// <summary>
        /// Removes exactly the nine handlers that getSDK adds, then disposes the wrapper. Any
        /// handler added there must also be removed here.
        /// </summary>
        private void dispose(CALVEVEL_BASE_SDK network)
        {
            if (network == null) { return; }
            network.RewardedVideoGranted -= sdk_RewardedVideoGranted;
            network.BannerClicked -= sdk_BannerClicked;
            network.PopupClick -= sdk_PopupClick;
            network.PopupEnd -= sdk_PopupEnd;
            network.PopupFailed -= sdk_PopupFailed;
            network.PopupLoaded -= sdk_PopupLoaded;
            network.PopupRequest -= sdk_PopupRequest;
            network.PopupStart -= sdk_PopupStart;
            network.PopupCancel -= sdk_PopupCancel;
            network.Dispose();
        }

        /// <summary>
        /// Drops the rotation markers first so rotation does not look for wrappers that have been
        /// disposed.
        /// </summary>
        private void disposeAll()
        {
            _CurBanner = null;
            _LastInterstitialSDK = null;
            // Runs before the lists are cleared because hideAllInterstitials walks _Inetworks.
            hideAllInterstitials();
            foreach (var item in _Networks)
            {
                dispose(item);
            }
            _Networks.Clear();

            foreach (var item in _Inetworks)
            {
                dispose(item);
            }
            _Inetworks.Clear();
        }

        private void parseServerResponse(string data)
        {
            try
            {
                _OptimizerResponse = JsonConvert.DeserializeObject<OptimizerResponse>(data);
                // Only the banner list is sorted with NetworkData.Compare; inetworks keeps its
                // JSON order.
                _OptimizerResponse.networks.Sort(NetworkData.Compare);
                _Extra = _OptimizerResponse.extra;
            }
            catch (Exception ex)
            {
                Logger.LogError("Can't parse server json " + data, ex);
                // Rethrown so init logs the failure and tries the next server.
                throw ex;
            }
        }

        /// <summary>
        /// Swaps in a freshly parsed reply. It waits until no banner tick and no popup holds a
        /// semaphore, disposes the old wrappers and builds new ones.
        /// </summary>
        private async Task processServerResponse()
        {
            if (_OptimizerResponse != null)
            {
                Logger.Log("_BusySemaphore::processServerResponse::wait" + _BusySemaphore.CurrentCount);
                // Takes the banner lock before the popup lock. A rewarded video that was shown
                // successfully keeps the popup lock until it ends, so this waits that long.
                await _BusySemaphoreBanners.WaitAsync();
                Logger.Log("_BusySemaphoreBanners::waited ok" + _BusySemaphoreBanners.CurrentCount);
                await _BusySemaphore.WaitAsync();
                Logger.Log("_BusySemaphore::waited ok" + _BusySemaphore.CurrentCount);
                try
                {
                    // Takes the reply and clears the field, so a repeated call does nothing until
                    // a new reply is parsed.
                    var resp = _OptimizerResponse;
                    _OptimizerResponse = null;
                    disposeAll();
                    fillSDKList(_Networks, resp.networks, AdType.Banner);
                    fillSDKList(_Inetworks, resp.inetworks, AdType.Interstitial);
                    // Seconds from the reply. For example, refresh_rate 30 gives a banner tick
                    // every 30 seconds.
                    _BannerRotationTimer.Interval = new TimeSpan(0, 0, _Extra.refresh_rate);
                    if (IsEU)
                    {
                        GPDRHelper.UpdateGDPRString();
                    }
                }
                finally
                {
                    // Released even when the reply can't be applied, so banners, popups and the
                    // next init don't wait for good.
                    Logger.Log("_BusySemaphore::release" + _BusySemaphore.CurrentCount);
                    // The finally block frees both locks even if disposal or building throws. Each
                    // release is guarded because the count may already be 1.
                    if (_BusySemaphore.CurrentCount == 0) { _BusySemaphore.Release(); }
                    Logger.Log("_BusySemaphoreBanners::release" + _BusySemaphoreBanners.CurrentCount);
                    if (_BusySemaphoreBanners.CurrentCount == 0) { _BusySemaphoreBanners.Release(); }
                }
            }
        }

        /// <summary>
        /// Unknown network ids give null from getSDK and are skipped. Order follows the JSON list.
        /// </summary>
        private void fillSDKList(List<CALVEVEL_BASE_SDK> list, List<NetworkData> jsonData, AdType type)
        {
            foreach (var net in jsonData)
            {
                // The network's priority becomes the wrapper's SlotID, and request_count becomes
                // Max_Requests. resetRemainingRequestCountForEmptySlots groups wrappers by that
                // SlotID.
                var sdk = getSDK(net.id, net.param1, net.param2, type, net.priority, net.request_count);
                if (sdk != null)
                {
                    list.Add(sdk);
                }
            }
        }

        private CALVEVEL_BASE_SDK getSDK(int id, string p1, string p2, AdType type, int slot_id, int max_request_count)
        {
            CALVEVEL_BASE_SDK sdk = null;
            // Ids with no case leave sdk null, so the caller skips them.
            switch ((Advertiser)id)
            {
                case Advertiser.AdDuplexWin10:
                case Advertiser.AdDuplex:
                    sdk = new AdDuplexSDK(this, p1, p2, type) {Max_Requests = max_request_count, SlotID = slot_id };
                    break;
                case Advertiser.Microsoft:
                    sdk = new Microsoft_SDK(this, p1, p2, type) { Max_Requests = max_request_count, SlotID = slot_id };
                    break;
                case Advertiser.MicrosoftRewarded:
                    // Rewarded ids force RedardedVideo mode whichever list they come from, so
                    // showRewardedVideo can find them in _Inetworks.
                    sdk = new Microsoft_SDK(this, p1, p2, AdType.RedardedVideo) { Max_Requests = max_request_count, SlotID = slot_id };
                    break;
                case Advertiser.CALVEVELExt:
                    sdk = new CALVEVEL_SDK(this, p1, p2, type) { Max_Requests = max_request_count, SlotID = slot_id };
                    break;
                case Advertiser.AdDeals:
                    sdk = new AdDealsSDK(this, p1, p2, type) { Max_Requests = max_request_count, SlotID = slot_id };
                    break;
                case Advertiser.AdDealsRewarded:
                    sdk = new AdDealsSDK(this, p1, p2, AdType.RedardedVideo) { Max_Requests = max_request_count, SlotID = slot_id };
                    break;
                case Advertiser.Vungle:
                    sdk = new VungleSDK(this, p1, p2, type) { Max_Requests = max_request_count, SlotID = slot_id };
                    break;
                case Advertiser.VungleRewarded:
                    sdk = new VungleSDK(this, p1, p2, AdType.RedardedVideo) { Max_Requests = max_request_count, SlotID = slot_id };
                    break;
                case Advertiser.Lifestreet:
                    sdk = new LifestreetSDK(this, p1, p2, type) { Max_Requests = max_request_count, SlotID = slot_id };
                    break;
                case Advertiser.LifestreetRewarded:
                    sdk = new LifestreetSDK(this, p1, p2, AdType.RedardedVideo) { Max_Requests = max_request_count, SlotID = slot_id };
                    break;
                case Advertiser.IronSource:
                    sdk = new IronSourceSDK(this, p1, p2, type) { Max_Requests = max_request_count, SlotID = slot_id };
                    break;
                case Advertiser.IronSourceRewarded:
                    sdk = new IronSourceSDK(this, p1, p2, AdType.RedardedVideo) { Max_Requests = max_request_count, SlotID = slot_id };
                    break;
            }
            if (sdk != null)
            {
                // Every created wrapper gets the same nine handlers that dispose removes.
                sdk.RewardedVideoGranted += sdk_RewardedVideoGranted;
                sdk.BannerClicked += sdk_BannerClicked;
                sdk.PopupClick += sdk_PopupClick;
                sdk.PopupEnd += sdk_PopupEnd;
                sdk.PopupFailed += sdk_PopupFailed;
                sdk.PopupLoaded += sdk_PopupLoaded;
                sdk.PopupRequest += sdk_PopupRequest;
                sdk.PopupStart += sdk_PopupStart;
                sdk.PopupCancel += sdk_PopupCancel;
            }
            return sdk;
        }

        /// <summary>
        /// Wraps to the first server after the last. With three servers, index 2 goes to 0.
        /// </summary>
        private void switchToNextServer()
        {
            if (_CurServerIndex >= _Servers.Length - 1)
            {
                _CurServerIndex = 0;
            }
            else
            {
                _CurServerIndex++;
            }
        }

        /// <summary>
        /// Keeps at most one pending re-init. While a timer is waiting, further requests are
        /// ignored, whatever their interval.
        /// </summary>
        private void scheduleReInit(int interval)
        {
            Logger.Log("scheduleReInit: seconds = " + interval);
            if (_TryLaterTimer != null)
            {
                return;
            }
            _TryLaterTimer = new DispatcherTimer();
            _TryLaterTimer.Interval = TimeSpan.FromSeconds(interval);
            _TryLaterTimer.Tick += async (sndr, args) =>
            {
                // The timer is cleared before init runs, so init's own scheduleReInit call can
                // create the next timer.
                _TryLaterTimer.Stop();
                _TryLaterTimer = null;
                await init();
                // Starts a banner rotation right after the new wrapper lists are in place, without
                // waiting for the rotation timer.
                on_BannerRotationTimer_Tick();
            };
            _TryLaterTimer.Start();
        }

        private void _BannerRotationTimer_Tick(object sender, object e)
        {
            // Banners rotate unless the window is deactivated, or when _IsDisableCheckFocus is
            // set.
            if (_IsDisableCheckFocus || _WindowActivationState != CoreWindowActivationState.Deactivated)
            {
                on_BannerRotationTimer_Tick();
            }
        }

        /// <summary>
        /// Shows one banner: hides the current one, then tries each banner wrapper once, starting
        /// after the current one if rotation is on. It stops at the first that reports an ad.
        /// Exceptions from a wrapper are logged and the next one is tried.
        /// </summary>
        private async void on_BannerRotationTimer_Tick()
        {
            // A snapshot, not a lock. If a tick or reply processing holds the banner lock, this
            // tick is dropped rather than queued.
            if (_BusySemaphoreBanners.CurrentCount == 0)
            {
                Logger.Log("on_BannerRotationTimer_Tick: (Busy) skip!");
                return;
            }
            else if (_CurBanner != null)
            {
                _CurBanner.HideBanner();
            }
            // Returns before acquiring the lock, so no release is needed on this path.
            if (_Networks.Count == 0 || _ParentCanvas == null || !isConnectedToInternet())
            {
                return;
            }

            Logger.Log("_BusySemaphoreBanners::on_BannerRotationTimer_Tick::wait" + _BusySemaphoreBanners.CurrentCount);
            await _BusySemaphoreBanners.WaitAsync();
            Logger.Log("_BusySemaphoreBanners::waited ok" + _BusySemaphoreBanners.CurrentCount);

            // Refills any slot whose wrappers have used up all their requests before choosing.
            resetRemainingRequestCountForEmptySlots(_Networks);

            int curBannerIndex = 0;
            if (_CurBanner != null && _Extra.rotation && _Networks.Count > 1)
            {
                // Example: three wrappers with the current one at index 2 gives 3 % 3 = 0, so the
                // search restarts at the first wrapper. If rotation is off, the search always
                // starts at 0.
                int indx = _Networks.FindIndex(item => _CurBanner == item);
                if (indx != -1)
                {
                    indx++;
                    curBannerIndex = indx % _Networks.Count;
                }
            }

            // Runs at most Count times and wraps the index, so every wrapper is tried once per
            // tick.
            for (int i = 0; i < _Networks.Count; i++)
            {
                var banner = _Networks[curBannerIndex];
                curBannerIndex = (curBannerIndex + 1) % _Networks.Count;
                try
                {
                    // Uses up one of the wrapper's requests. When none remained, the wrapper is
                    // skipped below.
                    var hasRequests = banner.ConsumeRequest();
                    _ParentCanvas.Children.Clear();
                    _ParentCanvas.Children.Add(banner.UI);
                    Logger.Log("Try show banner: " + banner.Name 
                        + "; hasRequests = " + hasRequests
                        +"; banner.SlotID = " + banner.SlotID);
                    
                    if (!hasRequests)
                    {
                        Logger.Log("Skip " + banner.Name);
                        continue;
                    }

                    var abParameters = createAdEventParameters(banner.Name, "banner");
                    Logger.LogAdEvent("ad_request", abParameters);

                    bool ret = await banner.ShowBanner();

                    if (ret)
                    {
                        Logger.LogAdEvent("ad_load", abParameters);
                        Logger.LogAdEvent("ad_impression", abParameters);

                        Logger.Log("Receive and display banner: " + banner.Name);

                        // Remembered so the next tick hides it and, with rotation on, starts after
                        // it.
                        _CurBanner = banner;
                        BannerAd?.Invoke(this, banner.Name);
                        break;
                    }
                    else
                    {
                        Logger.LogAdEvent("ad_failed", abParameters);

                        Logger.Log("Get 'No ads' from: " + banner.Name);
                        _ParentCanvas.Children.Clear();
                    }
                }
                catch (Exception ex)
                {
                    Logger.LogError("ShowBanner " + banner.Name, ex);
                }
            }
            Logger.Log("_BusySemaphoreBanners::release" + _BusySemaphoreBanners.CurrentCount);
            // Freed after the loop whether or not a banner was shown.
            if (_BusySemaphoreBanners.CurrentCount == 0) { _BusySemaphoreBanners.Release(); }
        }

        /// <summary>
        /// Groups wrappers by SlotID. A slot whose RemainingRequests add up to zero has every
        /// wrapper reset. For example, slot 1 with counts 0 and 0 is reset, while slot 2 with 0 and
        /// 3 is left alone.
        /// </summary>
        private void resetRemainingRequestCountForEmptySlots(List<CALVEVEL_BASE_SDK> list)
        {
            Dictionary<int, List<CALVEVEL_BASE_SDK>> dict = new Dictionary<int, List<CALVEVEL_BASE_SDK>>();
            foreach (var item in list)
            {
                if (dict.ContainsKey(item.SlotID))
                {
                    dict[item.SlotID].Add(item);
                }
                else
                {
                    List<CALVEVEL_BASE_SDK> l = new List<CALVEVEL_BASE_SDK>();
                    l.Add(item);
                    dict.Add(item.SlotID, l);
                }
            }

            foreach (var item in dict)
            {
                int sumCurrent = item.Value.Sum(item0 => item0.RemainingRequests);
                if (sumCurrent == 0)
                {
                    foreach (var item1 in item.Value)
                    {
                        item1.ResetRemainingRequests();
                    }
                }
            }
        }

        /// <summary>
        /// Common parameters for every analytics ad event: ad kind, tracking user id and network
        /// name.
        /// </summary>
        private Dictionary<string, object> createAdEventParameters(string network, string type)
        {
            Dictionary<string, object> d = new Dictionary<string, object>();
            d.Add("ad_type", type);
            d.Add("appsflyer_ID", Logger.AppsFlyerUID);
            d.Add("network", network);
            return d;
        }

        private void sdk_BannerClicked(string network)
        {
            Calvevel.Diagnostics.Logger.LogAdEvent("ad_click", createAdEventParameters(network, "banner"));
        }

        private void sdk_RewardedVideoGranted(string network)
        {
            Logger.LogAdEvent("ad_complete", createAdEventParameters(network, "rewarded"));
            VideoRewardedGranted?.Invoke(this, network);
        }

        /// <summary>
        /// The sender must be a popup wrapper, whose Mode picks the public event. Offer walls raise
        /// no public event.
        /// </summary>
        private void sdk_PopupStart(object sender, string network)
        {
            var sdk = sender as CALVEVEL_BASE_SDK;
            logPopupEvent("ad_impression", network, sdk);
            switch (sdk.Mode)
            {
                case AdType.Interstitial:
                    InterstitialStart?.Invoke(this, network);
                    break;
                case AdType.RedardedVideo:
                    VideoRewardedStart?.Invoke(this, network);
                    break;
                case AdType.OfferWall:
                    break;
            }
        }

        /// <summary>
        /// Counterpart to the show methods. It frees the popup lock that a successful rewarded
        /// video kept, before the host's end handler runs, so the handler can start another popup.
        /// </summary>
        private void sdk_PopupEnd(object sender, string network)
        {
            var sdk = sender as CALVEVEL_BASE_SDK;
            logPopupEvent("ad_closed", network, sdk);
            EventHandler<string> handler = null;
            switch (sdk.Mode)
            {
                case AdType.Interstitial:
                    handler = InterstitialEnd;
                    break;
                case AdType.RedardedVideo:
                    handler = VideoRewardedEnd;
                    break;
                case AdType.OfferWall:
                    break;
            }
            Logger.Log("_BusySemaphore::release" + _BusySemaphore.CurrentCount);
            if (_BusySemaphore.CurrentCount == 0) { _BusySemaphore.Release(); }
            handler?.Invoke(this, network);
            // Clearing is posted to the current window's dispatcher at high priority. With no
            // current window, the grid is left as it is.
            Window.Current?.Dispatcher.RunAsync(CoreDispatcherPriority.High, () =>
            {
                _InterstitialGrid?.Children.Clear();
            });
        }

        /// <summary>
        /// Maps the wrapper's mode to an analytics ad kind. A wrapper in Banner mode logs nothing
        /// here.
        /// </summary>
        private void logPopupEvent(string name, string network, CALVEVEL_BASE_SDK sdk)
        {
            switch (sdk.Mode)
            {
                case AdType.Interstitial:
                    Calvevel.Diagnostics.Logger.LogAdEvent(name, createAdEventParameters(network, "interstitial"));
                    break;
                case AdType.OfferWall:
                    Calvevel.Diagnostics.Logger.LogAdEvent(name, createAdEventParameters(network, "offerwall"));
                    break;
                case AdType.RedardedVideo:
                    Calvevel.Diagnostics.Logger.LogAdEvent(name, createAdEventParameters(network, "rewarded"));
                    break;
            }
        }

        private void sdk_PopupRequest(object sender, string network)
        {
            var sdk = sender as CALVEVEL_BASE_SDK;
            logPopupEvent("ad_request", network, sdk);
        }

        private void sdk_PopupLoaded(object sender, string network)
        {
            var sdk = sender as CALVEVEL_BASE_SDK;
            logPopupEvent("ad_load", network, sdk);
        }

        private void sdk_PopupFailed(object sender, string network)
        {
            var sdk = sender as CALVEVEL_BASE_SDK;
            logPopupEvent("ad_failed", network, sdk);
        }

        private void sdk_PopupClick(object sender, string network)
        {
            var sdk = sender as CALVEVEL_BASE_SDK;
            logPopupEvent("ad_click", network, sdk);
        }

        private void sdk_PopupCancel(object sender, string network)
        {
            var sdk = sender as CALVEVEL_BASE_SDK;
            // Only rewarded videos log a skip, since only they carry a reward.
            if (sdk.Mode == AdType.RedardedVideo)
            {
                logPopupEvent("ad_reward_skipped", network, sdk);
            }
        }

        /// <summary>
        /// True only at the full InternetAccess level. Local or constrained connections, no
        /// profile, or an exception all give false.
        /// </summary>
        private bool isConnectedToInternet()
        {
            try
            {
                ConnectionProfile connections = NetworkInformation.GetInternetConnectionProfile();
                return (connections != null && connections.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Wraps the Task so the method can be exposed as a Windows Runtime async operation. The
        /// other public async methods do the same.
        /// </summary>
        public IAsyncOperation<bool> IsVideoReady()
        {
            return isVideoReady().AsAsyncOperation();
        }

        /// <summary>
        /// Returns false while a popup holds the lock. Otherwise it asks each popup wrapper in list
        /// order, and the first that says yes wins. A throwing wrapper is logged and skipped.
        /// </summary>
        private async Task<bool> isVideoReady()
        {
            bool hasAds = false;
            if (_BusySemaphore.CurrentCount == 0)
            {
                Logger.Log("isVideoReady: (Busy) skip!");
                return false;
            }
            for (int i = 0; i < _Inetworks.Count; i++)
            {
                CALVEVEL_BASE_SDK sdk = _Inetworks[i];
                try
                {
                    Logger.Log("isVideoReady for " + sdk.Name + "?");
                    hasAds = await sdk.IsVideoReady();
                    Logger.Log("isVideoReady res = " + hasAds.ToString());
                    if (hasAds)
                        break;
                }
                catch (Exception e)
                {
                    Logger.LogError(sdk.Name + " sdk.IsVideoReady(): ", e);
                }
            }
            return hasAds;
        }

        public IAsyncOperation<bool> IsInterstitialReady()
        {
            return isInterstitialReady().AsAsyncOperation();
        }

        /// <summary>
        /// Same scan as isVideoReady but with no busy check, so it can run while a popup is
        /// showing.
        /// </summary>
        private async Task<bool> isInterstitialReady()
        {
            bool res = false;
            for (int i = 0; i < _Inetworks.Count; i++)
            {
                var item = _Inetworks[i];
                try
                {
                    res = await item.IsInterstitialReady();
                    if (res) { break; }
                }
                catch (Exception ex)
                {
                    Logger.LogError(item.Name + " sdk.IsInterstitialReady()", ex);
                }
            }
            return res;
        }

        /// <summary>
        /// When the grid is replaced, the old one is emptied so no ad UI is left behind in it.
        /// </summary>
        public void SetInterstitialParent(Grid parentGrid)
        {
            if (_InterstitialGrid != null && parentGrid != _InterstitialGrid)
            {
                _InterstitialGrid.Children.Clear();
            }
            _InterstitialGrid = parentGrid;
        }

        public IAsyncOperation<bool> ShowRewardedVideo()
        {
            return showRewardedVideo().AsAsyncOperation();
        }

        /// <summary>
        /// Tries rewarded-mode wrappers in list order, always from the first, with no rotation. It
        /// returns true at the first that shows a video.
        /// </summary>
        private async Task<bool> showRewardedVideo()
        {
            if (_Inetworks.Count == 0 || _Extra == null || _InterstitialGrid == null || !isConnectedToInternet())
            {
                return false;
            }

            // A snapshot check: while another popup or reply processing holds the lock, the call
            // returns false instead of waiting.
            if (_BusySemaphore.CurrentCount == 0)
            {
                Logger.Log("isVideoReady: (Busy) skip!");
                return false;
            }

            // Refills exhausted slots before the lock is taken, so a call waiting on the lock
            // works with counts reset before it waited.
            resetRemainingRequestCountForEmptySlots(_Inetworks);
            Logger.Log("_BusySemaphore::showRewardedVideo::wait" + _BusySemaphore.CurrentCount);
            await _BusySemaphore.WaitAsync();
            Logger.Log("_BusySemaphore::waited ok" + _BusySemaphore.CurrentCount);

            for (int i = 0; i < _Inetworks.Count; i++)
            {
                var banner = _Inetworks[i];
                if (banner.Mode == AdType.RedardedVideo && _InterstitialGrid != null)
                {
                    bool ret = false;
                    try
                    {
                        _InterstitialGrid.Children.Clear();
                        var hasRequests = banner.ConsumeRequest();
                        Logger.Log("Try ShowRewardedVideo from: " + banner.Name
                            + "; hasRequests = " + hasRequests
                            + "; banner.SlotID = " + banner.SlotID);
                        
                        if (!hasRequests)
                        {
                            Logger.Log("Skip " + banner.Name);
                            continue;
                        }
                        ret = await banner.ShowRewardedVideo(_InterstitialGrid);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(banner.Name + " sdk.ShowRewardedVideo()" , e);
                    }
                    if (ret)
                    {
                        // Returns while still holding the popup lock. sdk_PopupEnd frees it when
                        // the video closes.
                        return true;
                    }
                    _InterstitialGrid?.Children.Clear();
                }
            }
            Logger.Log("_BusySemaphore::release" + _BusySemaphore.CurrentCount);
            if (_BusySemaphore.CurrentCount == 0) { _BusySemaphore.Release(); }
            return false;
        }

        public IAsyncOperation<bool> ShowInterstitial()
        {
            return showInterstitial().AsAsyncOperation();
        }

        /// <summary>
        /// Like showRewardedVideo but for interstitial-mode wrappers, and with rotation starting
        /// after the wrapper that showed last. This one waits for the lock instead of returning
        /// early.
        /// </summary>
        private async Task<bool> showInterstitial()
        {
            bool res = false;

            if (_Inetworks.Count == 0 || _Extra == null || _InterstitialGrid == null || !isConnectedToInternet())
            {
                return false;
            }

            resetRemainingRequestCountForEmptySlots(_Inetworks);
            Logger.Log("_BusySemaphore::showInterstitial::wait" + _BusySemaphore.CurrentCount);
            await _BusySemaphore.WaitAsync();
            Logger.Log("_BusySemaphore::waited ok" + _BusySemaphore.CurrentCount);

            // Any interstitial still on screen is hidden before a new one is tried.
            hideAllInterstitials();

            int ind = 0;
            int i;
            if ((_LastInterstitialSDK != null) && _Extra.rotation && (_Inetworks.Count > 1))
            {
                // Example: with four popup wrappers and the last shown at index 3, the next search
                // starts at 4 % 4 = 0.
                i = _Inetworks.FindIndex(item => _LastInterstitialSDK == item);
                if (i != -1)
                {
                    i++;
                    ind = i % _Inetworks.Count;
                }
            }

            for (i = 0; i < _Inetworks.Count; i++)
            {
                var banner = _Inetworks[ind];
                ind = (ind + 1) % _Inetworks.Count;
                // Rewarded-mode wrappers are passed over, but each still uses up one turn of the
                // loop.
                if ((banner.Mode == AdType.Interstitial) && (_InterstitialGrid != null))
                {
                    bool ret = false;
                    try
                    {
                        var hasRequests = banner.ConsumeRequest();
                        _InterstitialGrid.Children.Clear();
                        
                        Logger.Log("Try ShowInterstitial from: " + banner.Name 
                        + "; hasRequests = " + hasRequests
                        + "; banner.SlotID = " + banner.SlotID);
                        if (!hasRequests)
                        {
                            Logger.Log("Skip " + banner.Name);
                            continue;
                        }
                        
                        ret = await banner.ShowInterstitial(_InterstitialGrid);
                    }
                    catch (Exception e)
                    {
                        Logger.LogError(banner.Name + " sdk.ShowInterstitial()", e);
                    }
                    if (ret)
                    {
                        // Stored only on success, so a failed round does not move the rotation
                        // start.
                        _LastInterstitialSDK = banner;
                        res = true;
                        break;
                    }
                    Logger.Log("No Interstitial from: " + banner.Name);
                    _InterstitialGrid?.Children.Clear();
                }
            }
            Logger.Log("_BusySemaphore::release" + _BusySemaphore.CurrentCount);
            // Released even on success. sdk_PopupEnd's guarded release then has nothing left to
            // free.
            if (_BusySemaphore.CurrentCount == 0) { _BusySemaphore.Release(); }
            return res;
        }

        /// <summary>
        /// Acts only on interstitial-mode wrappers. Rewarded videos are left running.
        /// </summary>
        private void hideAllInterstitials()
        {
            foreach (var sdk in _Inetworks)
            {
                if (sdk.Mode == AdType.Interstitial)
                {
                    sdk.HideInterstitial();
                }
            }
        }

        /// <summary>
        /// Adds a fresh inner canvas to ad_canvas, tries a banner at once and then starts periodic
        /// rotation.
        /// </summary>
        public void ShowBanners(Canvas ad_canvas)
        {
            _ParentCanvas = new Canvas();
            ad_canvas.Children.Add(_ParentCanvas);
            on_BannerRotationTimer_Tick();
            _BannerRotationTimer.Start();
        }

        /// <summary>
        /// Stops rotation and detaches the inner canvas. A later ShowBanners call builds a new one.
        /// </summary>
        public void StopBanners()
        {
            _BannerRotationTimer.Stop();
            if (_ParentCanvas == null) { return; }

            if (_ParentCanvas.Parent != null)
            {
                (_ParentCanvas.Parent as Canvas).Children.Remove(_ParentCanvas);
            }
            _ParentCanvas.Children.Clear();
            _ParentCanvas = null;
        }

        /// <summary>
        /// Callers await this before showing ads, since the wrapper lists and the extra block exist
        /// only after a successful init.
        /// </summary>
        public IAsyncAction InitAsync()
        {
            return init().AsAsyncAction();
        }
    }
}
