/*
 * Declares a core service that hands out processed system-call records as SyscallData, under a
 * fixed interface Guid for IUnknown-based COM lookup.
 */
using Microsoft.Performance.SDK.Processing;
using XPerfCore.Extensibility;

namespace XPerfSharedExtensions.Syscalls
{
    [PerfCoreService]
    [System.Runtime.InteropServices.GuidAttribute("E8713A6E-D990-4FED-A51C-1F591CFE7FB8")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(
        System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
    public interface ISyscallData
    {
        ProcessedEventData<SyscallData> Syscalls { get; }
    }
}
