/*
 * Drives the analyzer wrapper against the in-memory stub server and checks the server's state
 * through AnalyzerServer.Last. xUnit builds a new JobTests for each test. Every test therefore
 * starts with an empty calls list and a server that the constructor has attached to profile work
 * and set recording. Event tests subscribe through ComEvents.Of and note what the handlers see in
 * calls.
 */
using HTTPAnalyzer;
using HttpAnalyzerFFAutoV5;
using Stubs;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    public class JobTests
    {
        private readonly HttpAnalyzerFirefox analyzer;
        private readonly AnalyzerServer server;
        private readonly ILogEvents_Event events;
        private readonly List<string> calls = new List<string>();

        public JobTests()
        {
            AnalyzerServer.Register();
            analyzer = new HttpAnalyzerFirefox();
            // Last holds the server the registered factory made most recently; read right after
            // construction, it is the one behind analyzer.
            server = AnalyzerServer.Last;
            events = ComEvents.Of(analyzer);
            analyzer.AttachByProfile("work");
            analyzer.Start();
        }

        private void Navigate(params string[] urls)
        {
            foreach (string url in urls)
            {
                // NavigateAndWait is true whenever something is attached, recording or not.
                Assert.True(analyzer.NavigateAndWait(url, 5));
            }
        }

        [Fact]
        public void CreatesAndAttaches()
        {
            Assert.Equal("work", server.Attached);
            HttpAnalyzerFirefoxClass other = new HttpAnalyzerFirefoxClass();
            Assert.True(other.AttachByPID(7));
            other.ShowAddonBar(true);
            // Creating other made a new server, so Last no longer points to server.
            Assert.Equal("PID 7", AnalyzerServer.Last.Attached);
            Assert.True(AnalyzerServer.Last.AddonBarShown);
        }

        [Fact]
        public void RecordsWhileStartedAndNotPaused()
        {
            Navigate("a");
            analyzer.Pause();
            Navigate("b");
            analyzer.Resume();
            Navigate("c");
            analyzer.Stop();
            Navigate("d");
            // b came while paused and d after Stop, so only a and c pass the recording check.
            Assert.Equal(new[] { "a", "c" }, server.Recorded);
            analyzer.Clear();
            Assert.Empty(server.Recorded);
        }

        [Fact]
        public void FiltersAndSavesAndLoadsTheLog()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "keep");
            analyzer.SetFilter(file);
            // The stub trims the file's text, so the filter is keep; keep.a contains it and is
            // recorded, b is skipped.
            Navigate("keep.a", "b");
            analyzer.ClearFilter();
            Navigate("c");
            // The filter text was already read, so overwriting the file is harmless. The stub
            // writes one URL per line whatever the LogType, so LoadLog restores the same list.
            analyzer.SaveLog(file, LogType.Csv);
            analyzer.Clear();
            analyzer.LoadLog(file);
            Assert.Equal(new[] { "keep.a", "c" }, server.Recorded);
        }

        [Fact]
        public void DeletesCacheAndCookies()
        {
            Navigate("a");
            analyzer.Stop();
            Navigate("b");
            // b was not recorded, but it still went into the cache and both cookie lists, which
            // are filled before the recording check. The second removal finds nothing.
            Assert.True(analyzer.DeleteUrlCache("b"));
            Assert.False(analyzer.DeleteUrlCache("b"));
            Assert.Equal(1, analyzer.DeletePersistentCookie("b"));
            analyzer.DeleteSessionCookies();
            // Recorded is just a, so a leaves the cache here and leaves the persistent cookies
            // next, emptying all three.
            analyzer.DeleteCacheForRecordedURLs();
            analyzer.DeleteCookiesForRecordedURLs();
            Assert.Empty(server.Cache.Concat(server.SessionCookies).Concat(server.PersistentCookies));
            Navigate("c");
            analyzer.DeleteAllCache();
            analyzer.DeleteAllCookies();
            Assert.Empty(server.Cache.Concat(server.SessionCookies).Concat(server.PersistentCookies));
        }

        [Fact]
        public void NewEntryHandlerDiscardsAndASinkWithoutOneLeavesDiscardIt()
        {
            // The server passes one discard flag, false for each URL, through every sink in turn.
            // ads is dropped before it is recorded or updated; news is kept.
            events.OnNewEntry += (ILogEntry Entry, ref bool DiscardIt) => DiscardIt = Entry.ToString() == "ads";
            events.OnUpdateEntry += Entry => calls.Add(Entry.ToString());
            Navigate("ads", "news");
            Assert.Equal(new[] { "news" }, server.Recorded);
            Assert.Equal(new[] { "news" }, calls);
        }

        [Fact]
        public void CombinedHandlersEachSeeTheValueThePreviousLeft()
        {
            void Discard(ILogEntry Entry, ref bool DiscardIt) => DiscardIt = true;
            void See(ILogEntry Entry, ref bool DiscardIt) => calls.Add("saw " + DiscardIt);
            // Both methods form one multicast delegate with a ref parameter, so See reads the True
            // that Discard set.
            events.OnNewEntry += new ILogEvents_OnNewEntryEventHandler(Discard) + See;
            Navigate("a");
            Assert.Equal(new[] { "saw True" }, calls);
        }

        [Fact]
        public void RemovedHandlerIsCalledNoMoreAndTheOthersStill()
        {
            void First(ILogEntry Entry, ref bool DiscardIt) => calls.Add("first");
            void Second(ILogEntry Entry, ref bool DiscardIt) => calls.Add("second");
            events.OnNewEntry += First;
            events.OnNewEntry += Second;
            events.OnNewEntry += First;
            // Only Second goes; both First subscriptions stay, so First runs twice.
            events.OnNewEntry -= Second;
            Navigate("a");
            Assert.Equal(new[] { "first", "first" }, calls);
        }
    }
}
