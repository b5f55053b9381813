// Stand-in for the XPerf trace engine's managed add-in interface (PerfCore4): written from the
// callers in this repository. It serves the text traces that XPerfProcessingSource reads.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Performance.Core4.Interop.PerfCore4;
using Microsoft.Performance.Core4.Interop.PerfCore4.ManagedAddIns;
using Microsoft.Performance.SDK;
using Microsoft.Performance.SDK.Extensibility;
using Microsoft.Performance.SDK.Extensibility.DataCooking.SourceDataCooking;
using XPerfCore.Extensibility;
using XPerfCustomDataSource;

namespace Microsoft.Performance.Core4.Interop.PerfCore4
{
    public struct EventDescriptor
    {
        public ushort Id;
        public byte Opcode;
        public ushort Task;
    }

    public struct EventHeader
    {
        /// <summary>The thread of the event; <see cref="uint.MaxValue"/> when the event does not say.</summary>
        public uint ThreadId;
        public EventDescriptor EventDescriptor;
    }

    /// <summary>One event as a cooker sees it; <see cref="UserData"/> stays valid during the OnEvent call.</summary>
    public struct EventRecord
    {
        public EventHeader EventHeader;
        public ushort ProcessorNumber;
        public uint UserDataLength;
        public IntPtr UserData;
    }

    public enum QueryServiceFlags
    {
        None = 0,
    }

    /// <summary>The running session that cookers connect to.</summary>
    public interface ISession
    {
        /// <summary>A service of the engine, or a running cooker that implements a [PerfCoreService] interface; null when none.</summary>
        T QueryService<T>(QueryServiceFlags flags) where T : class;
    }

    /// <summary>A process of the trace; the default value is no process.</summary>
    public readonly struct ProcessDataCPtr
    {
        internal ProcessDataCPtr(uint processId, string imageName)
        {
            this.ProcessId = processId;
            this.ImageName = imageName;
        }

        public bool HasValue => this.ImageName != null;

        public uint ProcessId { get; }

        public string ImageName { get; }

        public override string ToString() => this.HasValue ? $"{this.ImageName} ({this.ProcessId})" : "Unknown";
    }

    /// <summary>A thread of the trace; the default value is no thread.</summary>
    public readonly struct ThreadDataCPtr
    {
        internal ThreadDataCPtr(uint threadId, ProcessDataCPtr process)
        {
            this.ThreadId = threadId;
            this.Process = process;
            this.HasValue = true;
        }

        public bool HasValue { get; }

        public uint ThreadId { get; }

        public ProcessDataCPtr Process { get; }
    }

    /// <summary>The stack taken with an event: its addresses, innermost first, and its process.</summary>
    public readonly struct StackTopCPtr
    {
        internal StackTopCPtr(ulong[] frames, ProcessDataCPtr process, Timestamp time)
        {
            this.Frames = frames;
            this.Process = process;
            this.Time = time;
        }

        internal ulong[] Frames { get; }

        internal ProcessDataCPtr Process { get; }

        internal Timestamp Time { get; }
    }

    /// <summary>A code address.</summary>
    public readonly struct Address
    {
        public Address(ulong value)
        {
            this.Value = value;
        }

        public ulong Value { get; }

        public override string ToString() => "0x" + this.Value.ToString("x");
    }
}

namespace Microsoft.Performance.Core4.Interop.PerfCore4.Processes
{
    [Guid("8a92c3c5-ddf2-4adb-b4de-d44475cbe0ee")]
    public interface IProcessInfoSource
    {
        /// <summary>The thread with this id that had started by this time.</summary>
        ThreadDataCPtr QueryThreadExact(Timestamp time, uint threadId);
    }
}

namespace Microsoft.Performance.Core4.Interop.PerfCore4.Symbols
{
    /// <summary>Stand-in decoder: there are no symbols here, so an address shows as module+0xoffset.</summary>
    public sealed class SymbolDecoder
    {
        private readonly TraceFile trace;

        internal SymbolDecoder(TraceFile trace)
        {
            this.trace = trace;
        }

        /// <summary><c>module+0xoffset</c> in an image of the process or the kernel loaded by then, else <c>?</c>.</summary>
        public string Decode(Timestamp time, ProcessDataCPtr process, ulong address)
        {
            var image = this.trace.Images.LastOrDefault(i =>
                (i.ProcessId == 0 || (process.HasValue && i.ProcessId == process.ProcessId))
                && i.Time <= time
                && address >= i.Base
                && address - i.Base < i.Size);
            return image == null ? "?" : $"{image.Name}+0x{address - image.Base:x}";
        }
    }
}

namespace Microsoft.Performance.Core4.Interop.PerfCore4.ManagedAddIns
{
    /// <summary>
    ///     A cooker that the XPerf engine feeds: OnSessionConnect, OnSessionReady, OnEvent for each event
    ///     of a provider in <see cref="DataKeys"/>, then OnDataComplete. A negative result fails the trace.
    /// </summary>
    public abstract class PerfCoreSourceDataCooker
    {
        protected PerfCoreSourceDataCooker(string dataCookerId)
        {
            this.Path = DataCookerPath.ForSource(XPerfProcessingSource.SourceParserId, dataCookerId);
        }

        public DataCookerPath Path { get; }

        public abstract string Description { get; }

        public abstract ReadOnlyHashSet<Guid> DataKeys { get; }

        public virtual DataProductionStrategy DataProductionStrategy => DataProductionStrategy.PostSourceParsing;

        protected abstract Guid PerfCoreClassId { get; }

        protected abstract string PerfCoreClassDescription { get; }

        protected abstract IReadOnlyCollection<Guid> RequiredPerfCoreServices { get; }

        /// <summary>Analysis sinks see each event after the other cookers.</summary>
        protected internal virtual EventSinkType SinkType => EventSinkType.kXperfDataSinkDefault;

        protected internal virtual int OnSessionConnect(ISession session) => 0;

        protected internal virtual int OnSessionReady() => 0;

        protected internal abstract int OnEvent(ref Guid providerId, IntPtr cursor, ref EventRecord eventRecord);

        protected internal virtual int OnDataComplete() => 0;
    }

    /// <summary>Reads the cursor that the engine hands to OnEvent.</summary>
    public static class CursorHelpers
    {
        public static Timestamp GetCurrentTimeStamp(this IntPtr cursor) => Cursor.From(cursor).Time;

        public static uint GetCurrentPointerSize(this IntPtr cursor) => Cursor.From(cursor).PointerSize;
    }

    internal sealed class Cursor
    {
        public Timestamp Time;
        public uint PointerSize;

        public static Cursor From(IntPtr cursor) => (Cursor)GCHandle.FromIntPtr(cursor).Target;
    }
}

namespace XPerfCore.Extensibility
{
    /// <summary>Marks an interface that a cooker offers to other add-ins through ISession.QueryService.</summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public sealed class PerfCoreServiceAttribute : Attribute
    {
    }

    public enum EventSinkType
    {
        kXperfDataSinkDefault,
        kXperfDataSinkAnalysis,
    }

    public static class ErrorHandler
    {
        public static bool Failed(int hr) => hr < 0;
    }

    /// <summary>Results of OnEvent; the S_ ones are successes: the event is passed over.</summary>
    public static class XperfErrors
    {
        public const int XPERF_EVSINK_S_UNHANDLED_EVENT = 0x00040201;
        public const int XPERF_EVSINK_S_INVALID_DATA = 0x00040202;
    }

    /// <summary>The thread running on each CPU, as the context switches of the trace say up to the current event.</summary>
    public sealed class CurrentThreadContext
    {
        private readonly IDictionary<ushort, uint> threadsByCpu;

        public CurrentThreadContext(ISession session)
        {
            this.threadsByCpu = ((XPerfSession)session).CurrentThreads;
        }

        public ushort GetCpuValue(ref EventRecord eventRecord) => eventRecord.ProcessorNumber;

        /// <summary>The thread on the CPU; <see cref="uint.MaxValue"/> before its first context switch.</summary>
        public uint this[ushort cpu] => this.threadsByCpu.TryGetValue(cpu, out var threadId) ? threadId : uint.MaxValue;
    }
}
