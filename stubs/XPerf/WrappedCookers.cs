// Stand-in for the XPerf processing source's own cookers and the shared table helpers that the
// plug-in's tables use. Plain parts: no symbols and no modern applications.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Performance.Core4.Interop.PerfCore4;
using Microsoft.Performance.Core4.Interop.PerfCore4.ManagedAddIns;
using Microsoft.Performance.Core4.Interop.PerfCore4.Symbols;
using Microsoft.Performance.SDK;
using Microsoft.Performance.SDK.Extensibility;
using Microsoft.Performance.SDK.Extensibility.DataCooking;
using Microsoft.Performance.SDK.Processing;
using XPerfCustomDataSource.Extensibility;

namespace XPerfCustomDataSource
{
    /// <summary>Modern (packaged) applications of the trace; the stand-in knows none.</summary>
    public interface IModernApplicationInfoSource
    {
    }

    /// <summary>A process with its modern application: shows as <c>name (pid)</c>, or <c>Unknown</c>.</summary>
    public readonly struct ProcessModernApplicationPair
    {
        public ProcessModernApplicationPair(ProcessDataCPtr process, IModernApplicationInfoSource infoSource)
        {
            this.Process = process;
        }

        public ProcessDataCPtr Process { get; }

        public override string ToString() => this.Process.ToString();
    }
}

namespace XPerfCustomDataSource.Extensibility
{
    public interface IXPerfSessionContext
    {
        TimeRange TimeRange { get; }

        ISession RawSession { get; }

        SymbolDecoder SymbolDecoder { get; }

        ICollectionAccessProvider<StackTopCPtr, string> StackTopAccessProvider { get; }
    }

    /// <summary>A cooker of the XPerf source itself: it reads no events, only the session.</summary>
    public abstract class WrappedCooker : PerfCoreSourceDataCooker
    {
        private static readonly ReadOnlyHashSet<Guid> NoKeys = new ReadOnlyHashSet<Guid>(new HashSet<Guid>());

        protected WrappedCooker(DataCookerPath path)
            : base(path.DataCookerId)
        {
        }

        public override ReadOnlyHashSet<Guid> DataKeys => NoKeys;

        protected override Guid PerfCoreClassId => Guid.Empty;

        protected override string PerfCoreClassDescription => this.Description;

        protected override IReadOnlyCollection<Guid> RequiredPerfCoreServices => Array.Empty<Guid>();

        protected internal override int OnEvent(ref Guid providerId, IntPtr cursor, ref EventRecord eventRecord) => 0;
    }

    /// <summary>The session as tables see it: time range, stacks and symbols.</summary>
    public sealed class SessionContextCooker : WrappedCooker, IXPerfSessionContext, ICollectionAccessProvider<StackTopCPtr, string>
    {
        public static DataCookerPath XPerfPath { get; } = DataCookerPath.ForSource(XPerfProcessingSource.SourceParserId, "SessionContext");

        public SessionContextCooker()
            : base(XPerfPath)
        {
        }

        public override string Description => "Session context.";

        [DataOutput]
        public IXPerfSessionContext SessionContext => this;

        public TimeRange TimeRange { get; private set; }

        public ISession RawSession { get; private set; }

        public SymbolDecoder SymbolDecoder { get; private set; }

        public ICollectionAccessProvider<StackTopCPtr, string> StackTopAccessProvider => this;

        public int GetCount(StackTopCPtr stack) => stack.Frames?.Length ?? 0;

        /// <summary>Frame <paramref name="index"/> counted from the outermost.</summary>
        public string GetValue(StackTopCPtr stack, int index) =>
            this.SymbolDecoder.Decode(stack.Time, stack.Process, stack.Frames[stack.Frames.Length - 1 - index]);

        protected internal override int OnSessionConnect(ISession session)
        {
            var trace = ((XPerfSession)session).Trace;
            this.RawSession = session;
            this.TimeRange = new TimeRange(Timestamp.Zero, trace.End);
            this.SymbolDecoder = new SymbolDecoder(trace);
            return 0;
        }
    }
}

namespace XPerfCustomDataSource.Extensibility.PerfCoreWrappedCookers
{
    /// <summary>The processes and threads of the trace.</summary>
    public sealed class ProcessCooker : WrappedCooker
    {
        public static DataCookerPath XPerfPath { get; } = DataCookerPath.ForSource(XPerfProcessingSource.SourceParserId, "Process");

        public ProcessCooker()
            : base(XPerfPath)
        {
        }

        public override string Description => "Processes and threads.";

        [DataOutput]
        public Func<Timestamp, uint, ThreadDataCPtr> QueryThreadByTimeAndThreadId { get; private set; }

        protected internal override int OnSessionConnect(ISession session)
        {
            this.QueryThreadByTimeAndThreadId = ((XPerfSession)session).QueryThreadExact;
            return 0;
        }
    }

    /// <summary>The modern applications of the trace: none in the stand-in.</summary>
    public sealed class ModernApplicationCooker : WrappedCooker, IModernApplicationInfoSource
    {
        public static DataCookerPath XPerfPath { get; } = DataCookerPath.ForSource(XPerfProcessingSource.SourceParserId, "ModernApplication");

        public ModernApplicationCooker()
            : base(XPerfPath)
        {
        }

        public override string Description => "Modern applications.";

        [DataOutput]
        public IModernApplicationInfoSource InfoSource => this;
    }
}

namespace XPerfCustomDataSource.Tables.SharedColumns
{
    /// <summary>The stack taken with each row's event, found by the row's time and thread.</summary>
    public sealed class StackTopColumn
    {
        private readonly XPerfSession session;

        public StackTopColumn(ISession rawSession)
        {
            this.session = (XPerfSession)rawSession;
        }

        public IProjection<int, StackTopCPtr> CreateComputedColumn(IProjection<int, Timestamp> times, IProjection<int, int> threadIds, int count)
        {
            var stacks = Enumerable.Range(0, count).Select(i =>
            {
                var time = times[i];
                var threadId = (uint)threadIds[i];
                return this.session.Trace.Stacks.TryGetValue((time, threadId), out var frames)
                    ? new StackTopCPtr(frames, this.session.QueryThreadExact(time, threadId).Process, time)
                    : default;
            }).ToArray();
            return Projection.CreateUsingFuncAdaptor(i => stacks[i]);
        }
    }
}

namespace XPerfCustomDataSource.Tables.Generators
{
    /// <summary>Decodes addresses; with no symbols here a function shows as module+0xoffset.</summary>
    public static class DecodedSymbolGenerator
    {
        public static IProjection<int, string> CreateComputedColumn(
            SymbolDecoder symbolDecoder,
            IProjection<int, Timestamp> times,
            IProjection<int, ProcessDataCPtr> processes,
            IProjection<int, Address> addresses) =>
            Projection.CreateUsingFuncAdaptor(i => symbolDecoder.Decode(times[i], processes[i], addresses[i].Value));

        public static IProjection<int, string> CreateComputedColumnForFunction(IProjection<int, string> decodedSymbols) => decodedSymbols;
    }
}

namespace XPerfCustomDataSource.Utility
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<T> AsEnumerableSingleton<T>(T item)
        {
            yield return item;
        }
    }
}
