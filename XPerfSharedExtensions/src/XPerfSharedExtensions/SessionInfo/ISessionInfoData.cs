/*
 * Declares a core service that hands out the processed session records, each a SessionInfoData, as
 * the same collection type the session info table reads from its cooker.
 */
using Microsoft.Performance.SDK.Processing;
using XPerfCore.Extensibility;

namespace XPerfSharedExtensions.SessionInfo
{
    [PerfCoreService]
    [System.Runtime.InteropServices.GuidAttribute("DF465781-FD5C-4A38-AB6B-792E823A4B75")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(
        System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISessionInfoData
    {
        ProcessedEventData<SessionInfoData> SessionInfo { get; }
    }
}
