/*
 * Holds one system call record: start and end times, call address, return value and thread.
 */
using Microsoft.Performance.SDK;

namespace XPerfSharedExtensions.Syscalls
{
    public struct SyscallData
    {
        public Timestamp StartTime;

        public Timestamp EndTime;

        public ulong SyscallAddress;

        public uint ReturnValue;

        public uint ThreadId;
    }
}
