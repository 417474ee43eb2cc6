/*
 * Checks the Logger's outgoing paths against the shared server: event posting per group with an
 * encrypted queue saved to disk, Graylog messages, and saving the in-memory log to a file. Each
 * test marks its data with a fresh GUID, so requests and files left by earlier tests cannot
 * satisfy the checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Calvevel.Diagnostics;
using Windows.Storage;
using Xunit;

namespace Calvevel.Tests
{
    public class LoggerTests
    {
        /// <summary>
        /// The local app-data folder, where the logger keeps its queue file and its log_ad_ files.
        /// </summary>
        static readonly string Folder = ApplicationData.Current.LocalFolder.Path;

        /// <summary>The queue as saved, read back from its encrypted file.</summary>
        static string queued()
        {
            // A queue file that cannot be read or decrypted counts as empty, so polling for a
            // marker's absence works before the file exists.
            try { return Crypt.Decrypt(File.ReadAllText(Path.Combine(Folder, "zimada_cs")), "erptkz"); }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Matches both route and body text, because other tests post to the same routes.
        /// </summary>
        static bool posted(string route, string text) => Host.Server.Requests.Any(r => r.Path == route && r.Body.Contains(text));

        [Fact]
        public void EventsAreSentSignedPerGroupAndStayQueuedWhileTheCollectorIsDown()
        {
            Host.Run(async () =>
            {
                var sent = Guid.NewGuid().ToString();
                Logger.LogGameEvent("level_start", new Dictionary<string, object> { { "level", sent } });
                Logger.LogAdEvent("ad_request", new Dictionary<string, object> { { "ad_type", "banner" }, { "network", sent } });
                // The collector answers 200 only when every event's signature matches; then the events leave the queue.
                await Host.Until(() => posted("/collect/game_events", sent) && posted("/collect/ad_module", sent));
                // The saved queue is updated after the post, so the marker's removal from the file
                // is polled on its own.
                await Host.Until(() => !queued().Contains(sent));
                // No collector post has failed so far in this test.
                Assert.Equal(0, Logger.IngaFailsCounter);

                // A route the collector does not serve makes the next post fail. The finally block
                // restores the static template because later tests depend on it.
                Logger.INGA_URL_TEMPLATE = Host.Server.Url + "/down/{0}";
                try
                {
                    var kept = Guid.NewGuid().ToString();
                    Logger.LogGameEvent("level_end", new Dictionary<string, object> { { "level", kept } });
                    // One failure is counted, and the event is kept in the saved queue instead of
                    // being dropped.
                    await Host.Until(() => Logger.IngaFailsCounter == 1);
                    Assert.Contains(kept, queued());
                }
                finally
                {
                    Logger.INGA_URL_TEMPLATE = Host.Server.Url + "/collect/{0}";
                }
            });
        }

        [Fact]
        public void AGraylogMessageIsPostedWithItsFacilityOnlyWhenOneIsSet()
        {
            Host.Run(async () =>
            {
                var name = "graylog_" + Guid.NewGuid();
                Logger.GraylogFacility = "";
                await Logger.LogGraylog(name, "data");
                Logger.GraylogFacility = "tests";
                await Logger.LogGraylog(name, "data");
                // Single requires exactly one post carrying this name, so the call made with an
                // empty facility must not have produced such a message.
                var body = Host.Server.Requests.Single(r => r.Path == "/gelf" && r.Body.Contains(name)).Body;
                Assert.Contains("\"facility\":\"tests\"", body);
                Assert.Contains("\"_params\":\"data\"", body);
            });
        }

        [Fact]
        public void WriteLogToFileWritesTheLoggedLinesAndClearsTheLog()
        {
            Host.Run(async () =>
            {
                var line = "line " + Guid.NewGuid();
                var created = false;
                EventHandler<string> onCreated = (sender, e) => created = true;
                Logger.Log(line);
                Logger.Instance.LogFileCreated += onCreated;
                await Logger.WriteLogToFile();
                // Logger.Instance outlives the test, so the handler is removed to keep it from
                // firing in later tests.
                Logger.Instance.LogFileCreated -= onCreated;

                Assert.True(created);
                // Saving to a file also clears the in-memory log.
                Assert.DoesNotContain(line, Logger.GetAllLog());
                // The newest log_ad_ file by write time is taken as the one this session wrote.
                var file = Directory.GetFiles(Folder, "log_ad_*.txt").OrderBy(File.GetLastWriteTimeUtc).Last();
                Assert.Contains(line, File.ReadAllText(file));

                // A later save of the same session adds to the file after what the first one wrote.
                var later = "later " + Guid.NewGuid();
                Logger.Log(later);
                await Logger.WriteLogToFile();
                var text = File.ReadAllText(file);
                // The range 0 to the later line's index means the first line is still in the file
                // and comes before the appended one.
                Assert.InRange(text.IndexOf(line), 0, text.IndexOf(later));
            });
        }
    }
}
