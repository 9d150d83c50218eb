/*
 * Wraps a COM HTTP-analyzer automation object that works with Firefox, and relays its log events
 * to .NET handlers. HttpAnalyzerFirefoxClass is the coclass: its extern members are implemented by
 * the runtime's COM interop and reach the object through the dual interface IHttpAnalyzerFirefox
 * by DispId. Declaring HttpAnalyzerFirefox with a CoClass attribute lets callers write new
 * HttpAnalyzerFirefox() to get that class. Event add and remove calls go through ILogEvents_Event
 * to ILogEvents_EventProvider. For each added handler, the provider advises a new
 * ILogEvents_SinkHelper at the object's ILogEvents connection point, and the sink forwards each
 * callback to the handler it holds.
 */
using HTTPAnalyzer;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace HttpAnalyzerFFAutoV5
{
    /// <summary>
    /// The provider creates one of these for each added handler and sets just one of the two
    /// delegate fields. A callback for the other event then reaches a null field and does nothing.
    /// </summary>
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class ILogEvents_SinkHelper : ILogEvents
    {
        public ILogEvents_OnNewEntryEventHandler m_OnNewEntryDelegate;
        public ILogEvents_OnUpdateEntryEventHandler m_OnUpdateEntryDelegate;

        /// <summary>
        /// Holds the cookie that IConnectionPoint.Advise returns; it stays 0 until advised. The
        /// provider passes it back to Unadvise to detach this exact sink.
        /// </summary>
        public int m_dwCookie;

        /// <summary>
        /// DiscardIt is passed by reference, so a value the handler assigns flows back to the COM
        /// caller. With no handler, it returns as the source passed it.
        /// </summary>
        public void OnNewEntry(ILogEntry Entry, ref bool DiscardIt)
        {
            if (m_OnNewEntryDelegate != null)
            {
                m_OnNewEntryDelegate(Entry, ref DiscardIt);
            }
        }

        public void OnUpdateEntry(ILogEntry Entry)
        {
            if (m_OnUpdateEntryDelegate != null)
            {
                m_OnUpdateEntryDelegate(Entry);
            }
        }

        /// <summary>
        /// Internal, so sinks are made only inside this assembly; the provider fills the fields
        /// with an object initializer right after construction.
        /// </summary>
        internal ILogEvents_SinkHelper()
        {
            m_dwCookie = 0;
            m_OnNewEntryDelegate = null;
            m_OnUpdateEntryDelegate = null;
        }
    }

    /// <summary>
    /// ComSourceInterfaces names ILogEvents as the event source, which is what lets the two events
    /// below be wired to the object's connection point.
    /// </summary>
    [ComImport]
    [Guid("F80F9962-7110-4BDB-9871-010209B3BBEC")]
    [ClassInterface(ClassInterfaceType.None)]
    [TypeLibType(TypeLibTypeFlags.FCanCreate)]
    [ComSourceInterfaces("HTTPAnalyzer.ILogEvents, Interop.HTTPAnalyzer, Version=5.0.0.0, Culture=neutral, PublicKeyToken=null\0\0")]
    public class HttpAnalyzerFirefoxClass : IHttpAnalyzerFirefox, HttpAnalyzerFirefox, ILogEvents_Event
    {
        [DispId(201)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Stop();

        [DispId(202)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Clear();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(210)]
        public virtual extern void Start();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(211)]
        public virtual extern void LoadLog([In][MarshalAs(UnmanagedType.BStr)] string FileName);

        [DispId(212)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SaveLog([In][MarshalAs(UnmanagedType.BStr)] string FileName, [In] LogType LogType);

        [DispId(213)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void SetFilter([In][MarshalAs(UnmanagedType.BStr)] string FilterFile);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(206)]
        public virtual extern void ClearFilter();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(209)]
        public virtual extern bool DeleteUrlCache([In][MarshalAs(UnmanagedType.BStr)] string URL);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(214)]
        public virtual extern void DeleteSessionCookies();

        [DispId(215)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern ushort DeletePersistentCookie([In][MarshalAs(UnmanagedType.BStr)] string URL);

        [DispId(203)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Pause();

        [DispId(204)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void Resume();

        /// <summary>
        /// ProfileName is Optional, so a caller may omit it; the bool result comes straight from
        /// the COM method.
        /// </summary>
        [DispId(301)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern bool AttachByProfile([In][Optional][MarshalAs(UnmanagedType.BStr)] string ProfileName);

        [DispId(302)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern bool AttachByPID([In][Optional] int ProcessID);

        [DispId(304)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern bool NavigateAndWait([In][MarshalAs(UnmanagedType.BStr)] string URL, [In] int TimeOutSecs);

        [DispId(305)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void ShowAddonBar([In] bool Show);

        [DispId(306)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void DeleteCacheForRecordedURLs();

        [DispId(307)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void DeleteAllCache();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(308)]
        public virtual extern void DeleteCookiesForRecordedURLs();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(309)]
        public virtual extern void DeleteAllCookies();

        /// <summary>
        /// The runtime routes add and remove for these events to ILogEvents_EventProvider, as
        /// mapped on ILogEvents_Event.
        /// </summary>
        public virtual extern event ILogEvents_OnNewEntryEventHandler OnNewEntry;

        public virtual extern event ILogEvents_OnUpdateEntryEventHandler OnUpdateEntry;
    }

    /// <summary>
    /// Shares its Guid with IHttpAnalyzerFirefox; it adds only the events and the CoClass link.
    /// </summary>
    [ComImport]
    [Guid("7900181B-E5BF-4C47-926A-C9EA2E57E7DD")]
    [CoClass(typeof(HttpAnalyzerFirefoxClass))]
    public interface HttpAnalyzerFirefox : IHttpAnalyzerFirefox, ILogEvents_Event
    {
    }

    /// <summary>
    /// ComEventInterface pairs the source interface ILogEvents with the provider type that
    /// implements these events.
    /// </summary>
    [ComVisible(false)]
    [TypeLibType(TypeLibTypeFlags.FHidden)]
    [ComEventInterface(typeof(ILogEvents), typeof(ILogEvents_EventProvider))]
    public interface ILogEvents_Event
    {
        event ILogEvents_OnNewEntryEventHandler OnNewEntry;

        event ILogEvents_OnUpdateEntryEventHandler OnUpdateEntry;
    }

    /// <summary>
    /// Advises a sink of its own for each handler added at the object's ILogEvents connection
    /// point, and unadvises it when the handler is removed.
    /// </summary>
    internal sealed class ILogEvents_EventProvider : ILogEvents_Event
    {
        /// <summary>
        /// Set once in the constructor; both Advise and Unadvise use it.
        /// </summary>
        private IConnectionPoint m_ConnectionPoint;
        /// <summary>
        /// Kept in advise order. Adding the same handler twice makes two sinks and two callbacks
        /// per event, and each remove detaches only the earliest match.
        /// </summary>
        private List<ILogEvents_SinkHelper> m_aEventSinkHelpers = new List<ILogEvents_SinkHelper>();

        /// <summary>
        /// pointContainer is the COM object itself; the cast throws InvalidCastException if it does
        /// not implement IConnectionPointContainer.
        /// </summary>
        public ILogEvents_EventProvider(object pointContainer)
        {
            Guid iid = typeof(ILogEvents).GUID;
            ((IConnectionPointContainer)pointContainer).FindConnectionPoint(ref iid, out m_ConnectionPoint);
        }

        public event ILogEvents_OnNewEntryEventHandler OnNewEntry
        {
            // Each add opens a separate connection, so three handlers on OnNewEntry mean the
            // source calls three sinks for every new entry.
            add { Advise(new ILogEvents_SinkHelper { m_OnNewEntryDelegate = value }); }
            // The selector tells Unadvise which delegate field to compare, so a handler registered
            // for OnNewEntry is never matched against OnUpdateEntry sinks.
            remove { Unadvise(value, sink => sink.m_OnNewEntryDelegate); }
        }

        public event ILogEvents_OnUpdateEntryEventHandler OnUpdateEntry
        {
            add { Advise(new ILogEvents_SinkHelper { m_OnUpdateEntryDelegate = value }); }
            remove { Unadvise(value, sink => sink.m_OnUpdateEntryDelegate); }
        }

        private void Advise(ILogEvents_SinkHelper sink)
        {
            // The sink is listed only after Advise succeeds, so a failed Advise leaves no entry
            // that a later remove could unadvise.
            m_ConnectionPoint.Advise(sink, out sink.m_dwCookie);
            m_aEventSinkHelpers.Add(sink);
        }

        private void Unadvise(Delegate handler, Func<ILogEvents_SinkHelper, Delegate> held)
        {
            // Delegate equality compares target and method list, so removing a fresh delegate
            // built from the same method still finds the sink. A null handler matches nothing, so
            // removing null or a handler that was never added does nothing.
            int index = m_aEventSinkHelpers.FindIndex(sink => handler != null && held(sink) == handler);
            if (index >= 0)
            {
                // Unadvise runs before RemoveAt, so if it throws, the entry stays listed with its
                // cookie.
                m_ConnectionPoint.Unadvise(m_aEventSinkHelpers[index].m_dwCookie);
                m_aEventSinkHelpers.RemoveAt(index);
            }
        }
    }

    /// <summary>
    /// Dual and dispatchable, so calls can bind through the vtable or through IDispatch; the
    /// DispIds here match those on the coclass.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    [Guid("7900181B-E5BF-4C47-926A-C9EA2E57E7DD")]
    public interface IHttpAnalyzerFirefox : IHTTPAnalyzer
    {
        /// <summary>
        /// For an imported COM interface, the order of declarations sets the vtable slots, so
        /// reordering these members would change which native method each call reaches.
        /// </summary>
        [DispId(201)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Stop();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(202)]
        void Clear();

        [DispId(210)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Start();

        [DispId(211)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void LoadLog([In][MarshalAs(UnmanagedType.BStr)] string FileName);

        [DispId(212)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SaveLog([In][MarshalAs(UnmanagedType.BStr)] string FileName, [In] LogType LogType);

        [DispId(213)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void SetFilter([In][MarshalAs(UnmanagedType.BStr)] string FilterFile);

        [DispId(206)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void ClearFilter();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(209)]
        bool DeleteUrlCache([In][MarshalAs(UnmanagedType.BStr)] string URL);

        [DispId(214)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void DeleteSessionCookies();

        [DispId(215)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        ushort DeletePersistentCookie([In][MarshalAs(UnmanagedType.BStr)] string URL);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(203)]
        void Pause();

        [DispId(204)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void Resume();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(301)]
        bool AttachByProfile([In][Optional][MarshalAs(UnmanagedType.BStr)] string ProfileName);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(302)]
        bool AttachByPID([In][Optional] int ProcessID);

        [DispId(304)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        bool NavigateAndWait([In][MarshalAs(UnmanagedType.BStr)] string URL, [In] int TimeOutSecs);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(305)]
        void ShowAddonBar([In] bool Show);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(306)]
        void DeleteCacheForRecordedURLs();

        [DispId(307)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void DeleteAllCache();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(308)]
        void DeleteCookiesForRecordedURLs();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(309)]
        void DeleteAllCookies();
    }

    /// <summary>
    /// DiscardIt is marshaled [In][Out], so the value a handler sets is copied back to the event
    /// source after the call.
    /// </summary>
    [ComVisible(false)]
    public delegate void ILogEvents_OnNewEntryEventHandler(
        [In][MarshalAs(UnmanagedType.Interface)] ILogEntry Entry, 
        [In][Out] ref bool DiscardIt);

    /// <summary>
    /// Carries only the entry; nothing flows back to the source from this callback.
    /// </summary>
    [ComVisible(false)]
    public delegate void ILogEvents_OnUpdateEntryEventHandler([In][MarshalAs(UnmanagedType.Interface)] ILogEntry Entry);
}
