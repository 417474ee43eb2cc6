/*
 * Keeps a text log in memory and a queue of analytics events that is saved to app local storage
 * and posted over HTTP. The static methods all go through the lazily created Instance, so the
 * first call starts the session. LogAdEvent and LogGameEvent build an IngaEvent, and logEvent
 * loads any saved queue once, appends the event, saves the whole queue and calls sendEvents.
 * sendEvents posts Ad and Game events as separate messages, drops the ones that were accepted, and
 * starts a one-minute retry timer when nothing was accepted. _EventsAccessSemaphore guards the
 * queue and its file, while a lock on _Log guards the text lines that writeLogToFile appends to a
 * per-session file.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Calvevel.Diagnostics
{
    /// <summary>
    /// One text line of the log; the implicit conversion from string lets Log pass plain text to
    /// log, with IsError left false.
    /// </summary>
    public class LogEntry
    {
        public string Message { get; set; }
        public bool IsError { get; set; }

        public static implicit operator LogEntry(string str)
        {
            return new LogEntry() { Message = str };
        }
        /// <summary>
        /// writeLogToFile relies on this when it appends entries with string concatenation.
        /// </summary>
        public override string ToString()
        {
            return this.Message;
        }
    }

    public sealed class Logger
    {
        /// <summary>
        /// Stored in local settings, so it survives restarts and reads as 0 until first set.
        /// sendEvents adds one for each round in which no event was removed, and any OK response in
        /// sendIngaMessage resets it to 0.
        /// </summary>
        public static int IngaFailsCounter
        {
            get
            {
                var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
                if (localSettings.Values.ContainsKey("_IngaFailsCounter"))
                    return (int)localSettings.Values["_IngaFailsCounter"];
                return 0;
            }
            private set { Windows.Storage.ApplicationData.Current.LocalSettings.Values["_IngaFailsCounter"] = value; }
        }

        #region Write Only
        /// <summary>
        /// Goes into both version and full_message of every Graylog message.
        /// </summary>
        public static string AppVersion { get; set; } = "";
        /// <summary>
        /// When this is empty or whitespace, logGraylog sends nothing.
        /// </summary>
        public static string GraylogFacility { get; set; } = "";
        public static string AppsFlyerUID { get; set; } = "";
        public static string AppId { get; set; } = "";
        public static string AdsSDKVersion { get; set; } = "";
        public static string UserID { get; set; } = "";
        public static string DeviceID { get; set; } = "";
        //Unix timestamp в сек. - время первого запуска
        public static int InstallTime { get; private set; } = 0;
        #endregion

        #region events
        /// <summary>
        /// Raised after a line is stored, with the formatted text and Instance as sender.
        /// </summary>
        public event EventHandler<string> onLog;
        /// <summary>
        /// Raised after the event is queued, before it is saved or sent.
        /// </summary>
        public event EventHandler<IngaEvent> onEvent;
        /// <summary>
        /// Raised after every writeLogToFile pass that was not skipped as busy, whether the write
        /// worked or not, with a null argument.
        /// </summary>
        public event EventHandler<string> LogFileCreated;
        #endregion

        //Analytics
        private string _SessionID;
        /// <summary>
        /// Set before deserialize is awaited, so a second init call during the load returns at once
        /// instead of loading again.
        /// </summary>
        private bool _IsInited = false;
        /// <summary>
        /// Single-slot async lock for _UnsentIngaEvents and its file; lock statements cannot span
        /// the awaits these sections contain.
        /// </summary>
        private SemaphoreSlim _EventsAccessSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Name of the saved events file in the local folder.
        /// </summary>
        private const string analyticsFileName = "zimada_cs";

        /// <summary>
        /// Reads the first-launch timestamp, or stores the current one on the first run, so
        /// InstallTime stays the same across launches.
        /// </summary>
        static Logger()
        {
            _Instance = null;
            var localSettings = Windows.Storage.ApplicationData.Current.LocalSettings;
            if (localSettings.Values.ContainsKey("_INGA_FirstAccess_Timestamp"))
            {
                InstallTime = (int)localSettings.Values["_INGA_FirstAccess_Timestamp"];
            }
            else
            {
                InstallTime = TimeStampHelper.GetCurrentTimestamp();
                localSettings.Values["_INGA_FirstAccess_Timestamp"] = InstallTime;
            }
        }
        /// <summary>
        /// Each static entry point goes through this, so the first of them creates the session id,
        /// start time and log file name.
        /// </summary>
        public static Logger Instance
        {
            get
            {
                _Instance = _Instance ?? new Logger();
                return _Instance;
            }
        }

        public static void Log(String message)
        {
            Instance.log(message);
        }
        /// <summary>
        /// Expects a non-null exception, since its message and stack trace are read.
        /// </summary>
        public static void LogError(String message, Exception ex)
        {
            Instance.log(new LogEntry { Message = string.Format(@"{0}, exception: {1}, stack = {2}", message, ex.Message, ex.StackTrace), IsError = true });
        }
        /// <summary>
        /// logEvent is async void, so this returns before the event is saved or sent.
        /// </summary>
        public static void LogAdEvent(string eventName, IDictionary<string, object> customParameters)
        {
            IngaEvent ingaEvent = new IngaEvent() { group = EventGroup.Ad, customParameters = customParameters, event_type = eventName, session_id = Instance._SessionID, event_time = TimeStampHelper.GetCurrentTimestamp() };
            Instance.logEvent(ingaEvent);
        }

        public static void LogGameEvent(string eventName, IDictionary<string, object> customParameters)
        {
            IngaEvent ingaEvent = new IngaEvent() { group = EventGroup.Game, customParameters = customParameters, event_type = eventName, session_id = Instance._SessionID, event_time = TimeStampHelper.GetCurrentTimestamp() };
            Instance.logEvent(ingaEvent);
        }
        /// <summary>
        /// Wrapped as an IAsyncAction so Windows Runtime callers can await the post.
        /// </summary>
        public static Windows.Foundation.IAsyncAction LogGraylog(string eventName, string data)
        {
            return Instance.logGraylog(eventName, data).AsAsyncAction();
        }
        /// <summary>
        /// Joins message texts with CRLF without removing them; any failure gives an empty string.
        /// </summary>
        public static string GetAllLog()
        {
            try
            {
                string s = "";
                // Locked, as every use of the log is, since a timer thread can log while it runs.
                lock (Instance._Log)
                {
                    foreach (var item in Instance._Log)
                    {
                        s += item.Message;
                        s += "\r\n";
                    }
                }
                return s;
            }
            catch (Exception ex)
            {
                LogError("Logger::GetAllLog", ex);
            }
            return "";
        }
        public static Windows.Foundation.IAsyncAction WriteLogToFile()
        {
            return Instance.writeLogToFile().AsAsyncAction();
        }
        #region static-private
        static Logger _Instance = null;
        #endregion

        /// <summary>
        /// The file name has minute precision, and writeStringToFile appends, so sessions started
        /// within the same minute write into one file.
        /// </summary>
        private Logger()
        {
            _StartTime = DateTime.Now;
            _SessionID = Guid.NewGuid().ToString();
            _LogFileName = string.Format(@"log_ad_{0}.txt", DateTime.Now.ToString(@"y.M.d.H.m"));
        }

        private async Task init()
        {
            if (_IsInited == false)
            {
                _IsInited = true;
                await deserialize();
            }
        }
        /// <summary>
        /// Reads the saved file, decrypts it with Crypt and the fixed key string, and replaces the
        /// whole queue with the parsed list; a missing file leaves the queue as it is. Reading and
        /// parsing run on a pool task, and the semaphore keeps adds and sends off the queue while
        /// it is replaced.
        /// </summary>
        private async Task deserialize()
        {
            await _EventsAccessSemaphore.WaitAsync();
            StreamReader streamReader = null;
            IRandomAccessStreamWithContentType stream = null;
            try
            {
                try
                {
                    IStorageItem item = await ApplicationData.Current.LocalFolder.TryGetItemAsync(analyticsFileName);
                    StorageFile eventsFile = item as StorageFile;
                    if (eventsFile != null)
                    {
                        stream = await eventsFile.OpenReadAsync();
                        streamReader = new StreamReader(stream.AsStreamForRead());
                        await Task.Factory.StartNew(() => {
                            string contents = Crypt.Decrypt(streamReader.ReadToEnd(), @"erptkz");
                            _UnsentIngaEvents = JsonConvert.DeserializeObject<LinkedList<IngaEvent>>(contents);
                        });
                    }
                }
                catch (Exception ex)
                {
                    LogError("Logger:deserialize", ex);
                }
            }
            finally
            {
                stream?.Dispose();
                streamReader?.Dispose();
            }
            _EventsAccessSemaphore.Release();
        }
        /// <summary>
        /// Lets saves coalesce: each serialize sets it and then waits for the semaphore. The first
        /// to get in clears it and writes the current queue, which already holds the events of
        /// callers still waiting, so a caller that finds it cleared skips the write.
        /// </summary>
        private bool _UnsentIngaEventsWaitSerialization = false;
        private async Task serialize()
        {
            _UnsentIngaEventsWaitSerialization = true;
            await this.init();
            await this._EventsAccessSemaphore.WaitAsync();
            if (_UnsentIngaEventsWaitSerialization)
            {
                _UnsentIngaEventsWaitSerialization = false;
                try
                {
                    // ReplaceExisting makes the file a full snapshot of the queue each time, never
                    // appended to.
                    StorageFile file = await ApplicationData.Current.LocalFolder.CreateFileAsync(analyticsFileName, CreationCollisionOption.ReplaceExisting);
                    await FileIO.WriteTextAsync(file, Crypt.Encrypt(JsonConvert.SerializeObject(_UnsentIngaEvents), @"erptkz"));
                }
                catch (Exception ex)
                {
                    Logger.LogError("Logger::serialize", ex);
                }
            }
            _EventsAccessSemaphore.Release();
        }
        /// <summary>
        /// Mutates the passed entry into "[Error][Logger][time]: text", with the error prefix only
        /// when IsError is set and the time in the sortable universal format. Errors, including
        /// those from onLog handlers, are swallowed so logging never throws into the caller.
        /// </summary>
        private void log(LogEntry message)
        {
            try
            {
                message.Message = string.Format("{2}[Logger][{0}]: {1}", DateTime.Now.ToString("u"), message.Message, message.IsError ? "[Error]" : "");
                lock (_Log) _Log.AddLast(message);
                onLog?.Invoke(Instance, message.Message);
            }
            catch
            {
            }
        }
        /// <summary>
        /// The order matters: the saved queue is loaded first so deserialize cannot overwrite the
        /// new event. The event is then added under the semaphore, and the queue is saved before
        /// sending so the event is on disk while the request is in flight.
        /// </summary>
        private async void logEvent(IngaEvent theEvent)
        {
            await init();

            String eventJson = JsonConvert.SerializeObject(theEvent);
            Log("[2INGA]:" + eventJson);
            await _EventsAccessSemaphore.WaitAsync();
            _UnsentIngaEvents.AddLast(theEvent);
            _EventsAccessSemaphore.Release();
            onEvent?.Invoke(this, theEvent);
            await serialize();
            sendEvents();
        }
        /// <summary>
        /// {0} in the template is replaced by the route, so "game_events" posts to
        /// .../collect/game_events.
        /// </summary>
        public static string GELF_URL { get; set; } = @"https://graylog.example:12202/gelf";
        public static string INGA_URL_TEMPLATE { get; set; } = @"https://inga-api.example/collect/{0}";

        DateTime _StartTime;
        /// <summary>
        /// Holds lines until writeLogToFile removes them; it is also the lock object for every
        /// access.
        /// </summary>
        readonly LinkedList<LogEntry> _Log = new LinkedList<LogEntry>();
        String _LogFileName = @"log_ad.txt";

        /// <summary>
        /// Makes one attempt only, and nothing is stored for retry. Blank facility or event name
        /// sends nothing, and data travels in _params.
        /// </summary>
        private async Task logGraylog(string eventName, string data)
        {
            if (!string.IsNullOrWhiteSpace(Logger.GraylogFacility) && !string.IsNullOrWhiteSpace(eventName))
            {
                GraylogMessage msg = new GraylogMessage()
                {
                    facility = Logger.GraylogFacility,
                    short_message = eventName,
                    _params = data,
                    full_message = (eventName + ": " + Logger.AppVersion),
                    version = Logger.AppVersion
                };
                await sendGraylogMessage(msg);
            }
        }
        /// <summary>
        /// Logs the JSON before posting. The response status is not checked, and failures are only
        /// logged.
        /// </summary>
        private async Task sendGraylogMessage(GraylogMessage message)
        {
            try
            {
                String s = JsonConvert.SerializeObject(message);
                Logger.Log(@"[2GRAYLOG]:" + s);
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, GELF_URL)
                {
                    Content = new StringContent(s, Encoding.UTF8, "application/json")
                };
                await new HttpClient().SendAsync(request);
            }
            catch (Exception ex)
            {
                Logger.LogError("Logger::sendGraylogMessage", ex);
            }
        }

        /// <summary>
        /// _IsBusy makes an overlapping call return without writing. The log is copied under the
        /// lock, but the write runs outside it because a lock cannot be held across an await, and
        /// the count taken with the copy says how many lines to remove afterwards.
        /// </summary>
        private async Task writeLogToFile()
        {
            try
            {
                if (!_IsBusy)
                {
                    _IsBusy = true;
                    try
                    {
                        String m = @"";
                        int written;
                        lock (this._Log)
                        {
                            written = this._Log.Count;
                            foreach (var item in this._Log)
                            {
                                m += item;
                                m += "\r\n";
                            }
                        }
                        bool finish = await writeStringToFile(m, this._LogFileName, true);
                        if (finish)
                        {
                            // Only the written lines leave the log after a successful write, so a
                            // failed write keeps them for the next attempt and lines logged during
                            // the write stay for the next save.
                            lock (this._Log)
                            {
                                for (int i = 0; i < written; i++) this._Log.RemoveFirst();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger.LogError("Logger::writeLogToFile", ex);
                    }
                    _IsBusy = false;
                    LogFileCreated?.Invoke(this, null);
                }
            }
            catch (Exception ex)
            {
            }
        }
        /// <summary>
        /// Returns true only when the text was written and flushed. A missing file that is not
        /// created, or a failed open or write, gives false.
        /// </summary>
        private static async Task<bool> writeStringToFile(string log, string fileName, bool createIfNotExists)
        {
            IStorageItem item = await ApplicationData.Current.LocalFolder.TryGetItemAsync(fileName);
            if (createIfNotExists && item == null)
            {
                try
                {
                    item = await ApplicationData.Current.LocalFolder.CreateFileAsync(fileName);
                }
                catch (Exception ex)
                {
                }
            }
            if (item != null)
            {
                StreamWriter streamWriter = null;
                Boolean success = false;
                try
                {
                    // OpenIfExists opens at position 0 without truncating, so the stream is moved to
                    // the end and the text is appended after what an earlier save wrote.
                    Stream stream = await ApplicationData.Current.LocalFolder.OpenStreamForWriteAsync(fileName, CreationCollisionOption.OpenIfExists);
                    stream.Seek(0, SeekOrigin.End);
                    streamWriter = new StreamWriter(stream);
                    streamWriter.Write(log);
                    streamWriter.Flush();
                    success = true;
                }
                catch (Exception e)
                {

                }
                // Disposing the writer also closes the stream it wraps.
                if (streamWriter != null)
                {
                    streamWriter.Dispose();
                    streamWriter = null;
                }
                return success;
            }
            return false;
        }
        #region INGA
        /// <summary>
        /// Used only by writeLogToFile.
        /// </summary>
        private bool _IsBusy = false;

        /// <summary>
        /// The whole round runs under the semaphore and is skipped while a retry timer is pending,
        /// leaving the next attempt to the timer. Each group is removed only if its own post
        /// succeeded. With 3 Game and 2 Ad events, an OK for Game and a failure for Ad removes 3
        /// and starts no timer, and the 2 Ad events wait for the next call. An event in neither
        /// group is never sent or removed.
        /// </summary>
        private async void sendEvents()
        {
            try
            {
                await _EventsAccessSemaphore.WaitAsync();
                if (_RetryTimer == null)
                {
                    bool hasSentEvents = false;
                    if (_UnsentIngaEvents.Count > 0)
                    {
                        IngaMessage messageGame = new IngaMessage();
                        IngaMessage messageAd = new IngaMessage();

                        foreach (var ev in _UnsentIngaEvents)
                        {
                            switch (ev.group)
                            {
                                case EventGroup.Ad:
                                    messageAd.Add(ev);
                                    break;
                                case EventGroup.Game:
                                    messageGame.Add(ev);
                                    break;
                            }
                        }
                        bool gameEventsSent = await this.sendIngaMessage(messageGame, "game_events");

                        bool adEventsSent = await this.sendIngaMessage(messageAd, "ad_module");

                        // Walks from the end so removals cannot shift positions still to be
                        // visited.
                        for (int i = _UnsentIngaEvents.Count - 1; i >= 0; i--)
                        {
                            var ev = _UnsentIngaEvents.ElementAt(i);
                            if (((ev.group == EventGroup.Ad) && adEventsSent) || ((ev.group == EventGroup.Game) && gameEventsSent))
                            {
                                hasSentEvents = true;
                                _UnsentIngaEvents.Remove(ev);
                            }
                        }
                        if (!hasSentEvents)
                        {
                            Logger.IngaFailsCounter += 1;
                            // A one-shot timer: it fires once after 60000 ms, and Timeout.Infinite
                            // gives it no period.
                            _RetryTimer = new Timer(this._IngaRetryTimer_Tick, null, (int)TimeSpan.FromMinutes(1).TotalMilliseconds, Timeout.Infinite);
                        }
                    }
                    // Released before serialize because serialize takes the same semaphore, and
                    // SemaphoreSlim is not reentrant.
                    _EventsAccessSemaphore.Release();

                    if (hasSentEvents)
                    {
                        await serialize();
                    }
                }
                else
                {
                    _EventsAccessSemaphore.Release();
                }
            }
            catch
            {
            }
        }
        Timer _RetryTimer;
        /// <summary>
        /// Runs on a pool thread and clears the timer first, so the _RetryTimer == null check in
        /// sendEvents lets the retry through.
        /// </summary>
        private void _IngaRetryTimer_Tick(object state)
        {
            if (_RetryTimer != null)
            {
                _RetryTimer.Dispose();
                _RetryTimer = null;
            }
            sendEvents();
        }

        /// <summary>
        /// Events not yet accepted by the server; deserialize replaces the whole list.
        /// </summary>
        LinkedList<IngaEvent> _UnsentIngaEvents = new LinkedList<IngaEvent>();

        /// <summary>
        /// An empty message counts as sent without any request. Sign runs before serializing, so
        /// what it sets is part of the posted JSON. Only status 200 counts as success, and it
        /// resets the fail counter; any other status is thrown, caught and returned as false.
        /// </summary>
        private async Task<bool> sendIngaMessage(IngaMessage message, string route)
        {
            if (!message.HasEvents())
            {
                return true;
            }
            message.Sign();
            string data = JsonConvert.SerializeObject(message),
                url = String.Format(INGA_URL_TEMPLATE, route);
            Logger.Log("sendIngaMessage: " + url + "; " + data);
            try
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Content = new StringContent(data, Encoding.UTF8, "application/json")
                };
                var response = await new HttpClient().SendAsync(request);
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new Exception("Incorrect StatusCode:" + response.StatusCode);
                }
                Logger.IngaFailsCounter = 0;
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogError("Logger::sendEvents", ex);
            }
            return false;
        }
        #endregion
    }
}
