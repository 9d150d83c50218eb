/*
 * Declares the COM interfaces matched to the analyzer by GUID, and its log formats. ILogEvents is
 * dispatch-only, so its two callbacks are reached by DispId. ILogEntry and IHTTPAnalyzer declare
 * no members here and serve only as typed references.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace HTTPAnalyzer
{
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDispatchable)]
    [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    [Guid("F87830BB-1BA8-41FA-8B24-A271C77018E6")]
    public interface ILogEvents
    {
        [DispId(1)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnNewEntry([In][MarshalAs(UnmanagedType.Interface)] ILogEntry Entry, [In][Out] ref bool DiscardIt);

        [DispId(2)]
        [MethodImpl(MethodImplOptions.InternalCall)]
        void OnUpdateEntry([In][MarshalAs(UnmanagedType.Interface)] ILogEntry Entry);
    }

    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    [Guid("9AE356EA-FFB5-4269-88E0-5537F57E18D0")]
    public interface ILogEntry
    {
    }

    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    [Guid("4ACFDF81-C768-497A-86D6-789E776E61C5")]
    public interface IHTTPAnalyzer
    {
    }

    public enum LogType
    {
        Text = 0,
        Xml = 1,
        Csv = 2
    }
}
