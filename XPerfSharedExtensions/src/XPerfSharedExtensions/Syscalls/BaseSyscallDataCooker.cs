/*
 * Turns PerfInfo syscall events into SyscallData records by pairing each enter event (opcode 51)
 * with the next exit event (opcode 52) on the same thread. OnEvent parses the payload and keeps
 * the start time and syscall address per thread until the exit arrives. It then hands the
 * completed record to the subclass's ProcessDataElement. OnSessionConnect has to run before events
 * arrive, because GetThreadId depends on the thread context it creates. OnDataComplete emits the
 * syscalls still open when the trace ends, then calls the subclass's completion hook.
 */
using System;
using System.Collections.Generic;
using XPerfCore.Extensibility;
using Microsoft.Performance.Core4.Interop.PerfCore4;
using Microsoft.Performance.Core4.Interop.PerfCore4.ManagedAddIns;
using Microsoft.Performance.SDK;
using Microsoft.Performance.SDK.Extensibility;

namespace XPerfSharedExtensions.Syscalls
{
    public abstract class BaseSyscallDataCooker : PerfCoreSourceDataCooker
    {
        /// <summary>
        /// Start data of a syscall whose exit has not yet been seen, held until the matching exit
        /// event on the same thread.
        /// </summary>
        private class SyscallStart
        {
            public Timestamp StartTime;
            public ulong SyscallAddress;
        }

        private const byte PerfInfoEnterId = 51;
        private const byte PerfInfoExitId = 52;

        private static readonly Guid PerfInfoGuid = new Guid("ce1dbfb4-137e-4da6-87b0-3f59aa102cbc");

        /// <summary>
        /// Keyed by thread id, so each thread holds at most one open syscall; a second enter on a
        /// thread before its exit replaces the first, whose start is then lost.
        /// </summary>
        private readonly Dictionary<uint, SyscallStart> syscallsInProgress;
        private readonly HashSet<Guid> requiredProviders;
        private CurrentThreadContext currentThreadIndex;

        protected override IReadOnlyCollection<Guid> RequiredPerfCoreServices { get; } = new Guid[0];

        protected BaseSyscallDataCooker(DataCookerPath cookerPath)
            : base(cookerPath.DataCookerId)
        {
            this.requiredProviders = new HashSet<Guid>(new[]
            {
                PerfInfoGuid,
            });

            // The cooker asks only for events from the PerfInfo provider.
            this.DataKeys = new ReadOnlyHashSet<Guid>(this.requiredProviders);
            this.syscallsInProgress = new Dictionary<uint, SyscallStart>();
        }

        public override string Description => "Syscall information.";

        public override ReadOnlyHashSet<Guid> DataKeys { get; }

        protected override int OnSessionConnect(ISession session)
        {
            // Has to exist before OnEvent runs, since GetThreadId uses it for events whose header
            // carries no thread id.
            this.currentThreadIndex = new CurrentThreadContext(session);
            return this.OnSessionConnectCore(session);
        }

        protected virtual int OnSessionConnectCore(ISession session) { return 0; }

        protected override int OnSessionReady() { return this.OnSessionReadyCore(); }

        protected virtual int OnSessionReadyCore() { return 0; }

        protected override int OnEvent(ref Guid providerId, IntPtr cursor, ref EventRecord eventRecord)
        {
            var bufferSize = eventRecord.UserDataLength;
            var buffer = eventRecord.UserData;
            var opcode = eventRecord.EventHeader.EventDescriptor.Opcode;

            switch (opcode)
            {
                // The thread id is read first, then the address; a parse failure returns its code
                // and records nothing, leaving any earlier open syscall for this thread untouched.
                case PerfInfoEnterId:
                    var threadId = this.GetThreadId(ref eventRecord);

                    var result = this.ParseEnterEvent(cursor, bufferSize, buffer, out ulong syscallAddress);
                    if (result != 0) return result;

                    this.syscallsInProgress[threadId] = new SyscallStart
                    {
                        StartTime = CursorHelpers.GetCurrentTimeStamp(cursor),
                        SyscallAddress = syscallAddress,
                    };
                    break;

                // The exit payload is parsed before the thread lookup; an invalid payload returns
                // early and leaves the open syscall pending, so it may later pair with another
                // exit or be flushed at the end.
                case PerfInfoExitId:
                    result = this.ParseExitEvent(cursor, bufferSize, buffer, out uint resultCode);
                    if (result != 0) return result;

                    threadId = this.GetThreadId(ref eventRecord);
                    // An exit with no recorded enter, such as one for a syscall that started
                    // before the trace, is dropped.
                    if (this.syscallsInProgress.TryGetValue(threadId, out var syscall))
                    {
                        this.ProcessDataElement(new SyscallData
                        {
                            StartTime = syscall.StartTime,
                            EndTime = CursorHelpers.GetCurrentTimeStamp(cursor),
                            SyscallAddress = syscall.SyscallAddress,
                            ReturnValue = resultCode,
                            ThreadId = threadId,
                        });

                        // Removing the entry stops a later exit on this thread from pairing with
                        // the same start again.
                        this.syscallsInProgress.Remove(threadId);
                    }

                    break;

                default:
                    // Any opcode other than enter or exit is reported back as unhandled.
                    return XperfErrors.XPERF_EVSINK_S_UNHANDLED_EVENT;
            }

            return 0;
        }

        protected override int OnDataComplete()
        {
            // Syscalls still in progress end with the trace.
            foreach (var syscall in this.syscallsInProgress)
            {
                // Unfinished syscalls get EndTime Timestamp.MaxValue, and ReturnValue is left
                // unset.
                this.ProcessDataElement(new SyscallData
                {
                    StartTime = syscall.Value.StartTime,
                    EndTime = Timestamp.MaxValue,
                    SyscallAddress = syscall.Value.SyscallAddress,
                    ThreadId = syscall.Key,
                });
            }

            // Runs after the flush, so a subclass that finalizes its data here also sees the
            // unfinished syscalls.
            return this.OnDataCompleteCore();
        }

        protected virtual int OnDataCompleteCore() { return 0; }

        protected abstract void ProcessDataElement(SyscallData syscallData);

        // This allows us to deal with the possibility that the data was captured
        // from a 32 bit machine.
        private unsafe int ParseEnterEvent(IntPtr cursor, uint bufferSize, IntPtr buffer, out ulong address)
        {
            address = 0;

            // The PerfInfo PInfoEnter(51) struct looks like this:
            //
            // struct
            // {
            //      telemetry::FIELD<madoni::ADDRESS> SysCallAddress;
            // };
            //
            // where FIELD is auto-generated based on the pointer size of the machine
            // and the bitness of the instrumented process.
            uint pointerSize = CursorHelpers.GetCurrentPointerSize(cursor);
            // Pointer size 4 reads a 32-bit address and widens it to 64 bits, and pointer size 8
            // reads all 64 bits; any other size throws instead of returning an error code. For
            // example, a 4-byte payload under pointer size 8 returns invalid data.
            switch (pointerSize)
            {
                case 4: // 32-bit address
                case 8: // 64-bit address
                    if (bufferSize < pointerSize)
                    {
                        return XperfErrors.XPERF_EVSINK_S_INVALID_DATA;
                    }

                    switch (pointerSize)
                    {
                        case 4:
                            address = *(uint*)buffer;
                            break;

                        case 8:
                            // The cast through long keeps the bit pattern, so addresses with the
                            // top bit set come through unchanged.
                            address = (ulong)*(long*)buffer;
                            break;
                    }

                    break;

                default:
                    throw new InvalidOperationException($"Unexpected pointer size: {pointerSize}.");
            }

            return 0;
        }

        private unsafe int ParseExitEvent(IntPtr cursor, uint bufferSize, IntPtr buffer, out uint resultCode)
        {
            resultCode = 0;

            // The PerfInfo PInfoExit(52) struct looks like this:
            //
            // struct
            // {
            //      typename telemetry::UINT32  SysCallNtStatus;
            // };
            if (bufferSize < sizeof(uint))
            {
                // Payloads shorter than the 4-byte status are rejected without reading the buffer.
                return XperfErrors.XPERF_EVSINK_S_INVALID_DATA;
            }

            resultCode = *(uint*)buffer;
            return 0;
        }

        private uint GetThreadId(ref EventRecord eventRecord)
        {
            // uint.MaxValue is treated as no thread id in the header; the thread then comes from
            // the thread context, looked up by the event's CPU value.
            if (eventRecord.EventHeader.ThreadId != uint.MaxValue)
            {
                return eventRecord.EventHeader.ThreadId;
            }

            var cpu = this.currentThreadIndex.GetCpuValue(ref eventRecord);
            return this.currentThreadIndex[cpu];
        }
    }
}
