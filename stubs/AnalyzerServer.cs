// Stand-ins for the analyzer's COM server, kept in memory, and for .NET Framework's event routing,
// which Mono lacks: ComEvents.Of gives an object's ILogEvents_Event provider, one per object.
using HTTPAnalyzer;
using HttpAnalyzerFFAutoV5;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Stubs
{
    public class AnalyzerServer : IHttpAnalyzerFirefox, IConnectionPointContainer, IConnectionPoint
    {
        public delegate IntPtr Factory();

        private static readonly Factory Create = () => Marshal.GetIUnknownForObject(Last = new AnalyzerServer());

        public static AnalyzerServer Last;

        public string Attached, Filter;
        public bool AddonBarShown, Recording, Paused;
        public List<string> Recorded = new List<string>(), SessionCookies = new List<string>(), PersistentCookies = new List<string>();
        public HashSet<string> Cache = new HashSet<string>();
        private Dictionary<int, ILogEvents> sinks = new Dictionary<int, ILogEvents>();
        private int lastCookie;

        [DllImport("ole32.dll")]
        private static extern void RegisterFactory(byte[] clsid, Factory create);

        public static void Register() => RegisterFactory(typeof(HttpAnalyzerFirefoxClass).GUID.ToByteArray(), Create);

        public bool AttachByProfile(string ProfileName)
        {
            Attached = ProfileName ?? "default";
            return true;
        }

        public bool AttachByPID(int ProcessID)
        {
            Attached = "PID " + ProcessID;
            return true;
        }

        public void ShowAddonBar(bool Show) => AddonBarShown = Show;

        public void Start()
        {
            Recording = true;
            Paused = false;
        }

        public void Stop() => Recording = false;

        public void Pause() => Paused = true;

        public void Resume() => Paused = false;

        public void Clear() => Recorded.Clear();

        public bool NavigateAndWait(string URL, int TimeOutSecs)
        {
            if (Attached == null)
            {
                return false;
            }
            Cache.Add(URL);
            SessionCookies.Add(URL);
            PersistentCookies.Add(URL);
            if (Recording && !Paused && (Filter == null || URL.Contains(Filter)))
            {
                LogEntry entry = new LogEntry { URL = URL };
                bool discard = false;
                sinks.Values.ToList().ForEach(sink => sink.OnNewEntry(entry, ref discard));
                if (!discard)
                {
                    Recorded.Add(URL);
                    sinks.Values.ToList().ForEach(sink => sink.OnUpdateEntry(entry));
                }
            }
            return true;
        }

        public void SaveLog(string FileName, LogType LogType) => File.WriteAllLines(FileName, Recorded);

        public void LoadLog(string FileName) => Recorded = File.ReadAllLines(FileName).ToList();

        public void SetFilter(string FilterFile) => Filter = File.ReadAllText(FilterFile).Trim();

        public void ClearFilter() => Filter = null;

        public bool DeleteUrlCache(string URL) => Cache.Remove(URL);

        public ushort DeletePersistentCookie(string URL) => (ushort)PersistentCookies.RemoveAll(URL.Equals);

        public void DeleteSessionCookies() => SessionCookies.Clear();

        public void DeleteCacheForRecordedURLs() => Cache.ExceptWith(Recorded);

        public void DeleteAllCache() => Cache.Clear();

        public void DeleteCookiesForRecordedURLs()
        {
            SessionCookies.RemoveAll(Recorded.Contains);
            PersistentCookies.RemoveAll(Recorded.Contains);
        }

        public void DeleteAllCookies()
        {
            SessionCookies.Clear();
            PersistentCookies.Clear();
        }

        /// <summary>
        /// For an interface it does not support, this stub succeeds and hands back null, whereas
        /// the COM contract for FindConnectionPoint fails with CONNECT_E_NOCONNECTION.
        /// </summary>
        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP) => ppCP = riid == typeof(ILogEvents).GUID ? this : null;

        public void Advise(object pUnkSink, out int pdwCookie) => sinks.Add(pdwCookie = ++lastCookie, (ILogEvents)pUnkSink);

        public void Unadvise(int dwCookie) => sinks.Remove(dwCookie);

        public void GetConnectionInterface(out Guid pIID) => pIID = typeof(ILogEvents).GUID;

        public void GetConnectionPointContainer(out IConnectionPointContainer ppCPC) => ppCPC = this;

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum) => throw new NotImplementedException();

        public void EnumConnections(out IEnumConnections ppEnum) => throw new NotImplementedException();

        private class LogEntry : ILogEntry
        {
            public string URL;

            public override string ToString() => URL;
        }
    }

    public static class ComEvents
    {
        private static readonly ConditionalWeakTable<object, ILogEvents_Event> Providers = new ConditionalWeakTable<object, ILogEvents_Event>();

        public static ILogEvents_Event Of(object comObject)
        {
            return Providers.GetValue(comObject, key => (ILogEvents_Event)Activator.CreateInstance(
                typeof(ILogEvents_Event).GetCustomAttribute<ComEventInterfaceAttribute>().EventProvider, key));
        }
    }
}
