using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Performance.Core4.Interop.PerfCore4;
using Microsoft.Performance.Core4.Interop.PerfCore4.ManagedAddIns;
using Microsoft.Performance.SDK;
using Microsoft.Performance.SDK.Extensibility;
using Microsoft.Performance.SDK.Extensibility.DataCooking;
using Microsoft.Performance.SDK.Processing;
using XPerfCustomDataExtensions;
using XPerfCustomDataSource;
using XPerfSharedExtensions.SessionInfo;
using XPerfSharedExtensions.Syscalls;
using Xunit;

namespace WpaExporter.Tests
{
    /// <summary>The XPerf plug-in's cookers and tables, run inside the XPerf stand-in as the host runs them.</summary>
    public class PluginTests
    {
        // Threads 7 and 8 of app.exe (100), thread 9 of logman.exe (200); ntoskrnl.exe is seen from every process.
        private const string Processes = """
            process 0 100 app.exe
            thread 0 7 100
            thread 0 8 100
            process 0 200 logman.exe
            thread 0 9 200
            image 0 0 0xfffff800 0x1000 ntoskrnl.exe
            image 0 100 0x400000 0x10000 app.exe
            """;

        /// <summary>
        /// AlphaStart, AlphaStop and the other Alpha payloads all carry this one guid, which is
        /// created once per test run.
        /// </summary>
        private static readonly Guid Alpha = Guid.NewGuid();
        private static readonly string AlphaStart = AlphaPayload(4, 64, 32, 5, 6, 1);
        /// <summary>
        /// It has ten counters, against AlphaStart's six. The extra 3, 2 and 1 match the
        /// EventsLost, BuffersLost and RealTimeBufferLost values that the session test expects.
        /// </summary>
        private static readonly string AlphaStop = AlphaPayload(4, 64, 32, 8, 7, 1, 3, 2, 1, 12);

        // Thread 7's syscall takes its thread from the context switch; thread 8's is 32-bit.
        private static readonly string SyscallTrace = Lines(
            Processes,
            "cswitch 5 0 7",
            "stack 20 7 0xfffff820 0xfffff830",
            Enter(20, -1, TraceFiles.U64(0xfffff810)),
            Exit(30, 7, 0),
            "pointersize 4",
            Enter(40, 8, TraceFiles.U32(0x401234)),
            Exit(80, 8, 0xC0000005));

        [Fact]
        public async Task SessionInfoTableHasARowPerSession()
        {
            // Only two of the five session events should give rows. Alpha comes from its start (id
            // 10, thread 7) and its stop (id 11, thread 9). Beta comes from one event. The id 20
            // event adds no row, and neither does Short, whose payload has one counter fewer than
            // Beta's.
            var trace = Lines(
                Processes,
                "stack 10 7 0xfffff820 0xfffff830",
                SessionEvent(10, 10, 7, AlphaStart),
                SessionEvent(20, 20, 8, AlphaPayload(4, 64, 32, 6, 6, 1, 0, 0, 0, 12)),
                SessionEvent(30, 11, 9, AlphaStop),
                SessionEvent(40, 10, 8, TraceFiles.SessionPayload(Guid.NewGuid(), 0, "Beta", "beta.etl", 2, 8, 64, 2, 2, 1)),
                SessionEvent(45, 10, 8, TraceFiles.SessionPayload(Guid.NewGuid(), 0, "Short", "short.etl", 2, 8, 64, 2, 2)),
                "mark 50 end");

            var rows = Rows(await Process(trace), SessionInfoTable.TableDescriptor);

            Assert.Equal(2, rows.Count);
            // 32768 is 32 × 1024, and 2097152 is 64 × 32768. StartStack uses the frames of "stack
            // 10 7" outermost first: GetValue takes the last frame, 0xfffff830, as index 0. Each
            // frame shows as an offset from ntoskrnl.exe's base 0xfffff800, and TableReader joins
            // the frames with "/".
            AssertCells(rows[0], ("SessionName", "Alpha"), ("LogFileName", @"C:\alpha.etl"), ("MaximumBuffers", "64"),
                ("BufferSize", "32768"), ("MemoryUsage", "2097152"), ("EventsLost", "3"), ("BuffersLost", "2"), ("RealTimeBufferLost", "1"),
                ("Start Time", "0.000000010"), ("End Time", "0.000000030"), ("StartThread", "7"), ("StopThread", "9"),
                ("StartProcess", "app.exe (100)"), ("StopProcess", "logman.exe (200)"),
                ("StartStack", "ntoskrnl.exe+0x30/ntoskrnl.exe+0x20"));
            // Beta has no stop event. Its expected End Time of 50 matches the last line of the
            // trace, the mark at 50.
            AssertCells(rows[1], ("SessionName", "Beta"), ("Start Time", "0.000000040"), ("End Time", "0.000000050"));
        }

        [Fact]
        public async Task SyscallTableHasARowPerSyscall()
        {
            // Thread 9's syscall is still in progress when the trace ends.
            var processor = await Process(Lines(SyscallTrace, Enter(90, 9, TraceFiles.U64(0xfffff820)), "mark 100 end"));

            // The visible domain runs from 25 to 65, so it is 40 long. It clips durations but does
            // not filter rows, so the syscall at 90 still appears.
            var rows = Rows(processor, SyscallTable.TableDescriptor, new TimeRange(new Timestamp(25), new Timestamp(65)));

            Assert.Equal(3, rows.Count);
            // Thread 7 ran from 20 to 30. Clipped to 25..30 that leaves 5, which is 12.5% of 40.
            // The stack comes from "stack 20 7", and the Function is address 0xfffff810 less
            // ntoskrnl.exe's base.
            AssertCells(rows[0], ("Thread Id", "7"), ("Process Name", "app.exe (100)"), ("Address", "0xfffff810"),
                ("Return Value", "0"), ("Duration", "0.000000010"), ("Clipped Duration", "0.000000005"), ("% Duration", "12.5"),
                ("Function", "ntoskrnl.exe+0x10"), ("Stack", "ntoskrnl.exe+0x30/ntoskrnl.exe+0x20"));
            // Thread 8 ran from 40 to 80; clipped to 40..65 that leaves 25, which is 62.5% of 40.
            // app.exe's base 0x400000 gives +0x1234. No stack line exists for thread 8, so Stack
            // is empty. The status 0xC0000005 reads back as the decimal 3221225477.
            AssertCells(rows[1], ("Thread Id", "8"), ("Address", "0x401234"), ("Return Value", "3221225477"),
                ("Duration", "0.000000040"), ("Clipped Duration", "0.000000025"), ("% Duration", "62.5"),
                ("Function", "app.exe+0x1234"), ("Stack", ""));
            // Thread 9 never exits, so its row runs from its enter at 90 to the trace end at 100.
            AssertCells(rows[2], ("Thread Id", "9"), ("Start Time", "0.000000090"), ("End Time", "0.000000100"), ("Duration", "0.000000000"));
        }

        [Fact]
        public async Task SyscallStreamDeliversEachSyscallWhileProcessing()
        {
            // The processor is opened but not yet processed, so both outputs are taken before any
            // event. That lets the subscriber see syscalls as they are cooked.
            var processor = Open(SyscallTrace);
            var cooked = processor.QueryOutput<ProcessedEventData<SyscallData>>(new DataOutputPath(SyscallDataCooker.XPerfPath, "Syscalls"));
            var received = new List<string>();
            processor.QueryOutput<StreamingData<SyscallData>>(new DataOutputPath(StreamingSyscallDataCooker.XPerfPath, "SyscallStream"))
                .Subscribe(s => received.Add($"{s.ThreadId} {s.StartTime}-{s.EndTime} {s.SyscallAddress:x} {s.ReturnValue:x} finalized={cooked.IsFinalized}"));

            await processor.ProcessAsync(CancellationToken.None);

            // Both entries show finalized=False, so each syscall is delivered before the Syscalls
            // output is finalized. Thread 9 is not in SyscallTrace, so only two syscalls arrive.
            Assert.Equal(
                new[] { "7 0.000000020-0.000000030 fffff810 0 finalized=False", "8 0.000000040-0.000000080 401234 c0000005 finalized=False" },
                received);
        }

        [Fact]
        public async Task CookersServeTheirDataToOtherCookers()
        {
            var trace = Lines(
                Processes,
                SessionEvent(10, 10, 7, AlphaStart),
                Enter(20, 7, TraceFiles.U64(0xfffff810)),
                Exit(30, 7, 0),
                SessionEvent(40, 11, 7, AlphaStop));

            // Passing ServiceClientCooker's assembly adds it to the cookers. In OnSessionConnect
            // it asks the session for ISyscallData and ISessionInfoData. XPerfSession.QueryService
            // returns the first cooker implementing each interface when that interface carries
            // PerfCoreServiceAttribute.
            var processor = await Process(trace, typeof(ServiceClientCooker).Assembly);

            // The services are read only after ProcessAsync, so by then they hold the one cooked
            // syscall and session.
            var syscalls = processor.QueryOutput<ISyscallData>(new DataOutputPath(ServiceClientCooker.XPerfPath, "Syscalls")).Syscalls;
            var sessions = processor.QueryOutput<ISessionInfoData>(new DataOutputPath(ServiceClientCooker.XPerfPath, "Sessions")).SessionInfo;
            Assert.Equal((1u, 0xfffff810ul), (syscalls.Count, syscalls[0].SyscallAddress));
            Assert.Equal((1u, "Alpha"), (sessions.Count, sessions[0].SessionName));
        }

        [Fact]
        public async Task CookersPassOverEventsTheyCannotPair()
        {
            // The exit on thread 8 has no enter before it, and the Alpha stop has no start. Only
            // thread 9's enter and exit form a syscall.
            var trace = Lines(Processes, Exit(30, 8, 0), Enter(40, 9, TraceFiles.U64(0xfffff810)), Exit(50, 9, 0), SessionEvent(60, 11, 9, AlphaStop));

            var processor = await Process(trace);

            Assert.Equal(new[] { "9" }, Rows(processor, SyscallTable.TableDescriptor).Select(r => r["Thread Id"]));
            // The unmatched stop still gives a session, starting at time 0.
            AssertCells(Assert.Single(Rows(processor, SessionInfoTable.TableDescriptor)),
                ("SessionName", "Alpha"), ("Start Time", "0.000000000"), ("End Time", "0.000000060"));
        }

        [Fact]
        public async Task SyscallEnterWithTooShortPayloadStartsNoSyscall()
        {
            // Two bytes cannot hold a 4- or 8-byte address, so the enter is expected to start
            // nothing, and the exit at 20 has nothing to close.
            var trace = Lines(Processes, Enter(10, 7, new byte[] { 1, 2 }), Exit(20, 7, 0));

            Assert.Empty(Rows(await Process(trace), SyscallTable.TableDescriptor));
        }

        [Fact]
        public async Task LostEventsFailTheTraceUnlessTolerated()
        {
            // The "lost 3" line makes the trace report lost events. XPerfProcessor.Process then
            // throws before any cooker runs, unless the TolerateLostEvents option is given.
            var trace = "lost 3\n" + SyscallTrace;

            await Assert.ThrowsAsync<InvalidDataException>(() => Open(trace).ProcessAsync(CancellationToken.None));

            // The OptionInstance reaches Process as an option id through CreateProcessor.
            var processor = Open(trace, null, new OptionInstance(XPerfOptions.Ids.TolerateLostEvents));
            await processor.ProcessAsync(CancellationToken.None);
            Assert.Equal(2, Rows(processor, SyscallTable.TableDescriptor).Count);
        }

        /// <summary>
        /// Trace lines are separated by "\n" only.
        /// </summary>
        private static string Lines(params string[] lines) => string.Join("\n", lines);

        private static string AlphaPayload(params uint[] counters) =>
            TraceFiles.SessionPayload(Alpha, 0x10, "Alpha", @"C:\alpha.etl", counters);

        /// <summary>
        /// The id goes in the fourth field. The tests use 10 for session starts and 11 for stops,
        /// and 2 in the field before it.
        /// </summary>
        private static string SessionEvent(long time, int id, int thread, string payload) =>
            $"event {time} {TraceFiles.SessionProvider} 2 {id} 0 {thread} 0 {payload}";

        /// <summary>
        /// Enter lines put 51 where SessionEvent puts its id, one field later, and Exit lines put
        /// 52 there. A thread of -1 in SyscallTrace leaves the thread to the context switch.
        /// </summary>
        private static string Enter(long time, int thread, byte[] address) =>
            $"event {time} {TraceFiles.SyscallProvider} 0 0 51 {thread} 0 {TraceFiles.Hex(address)}";

        private static string Exit(long time, int thread, uint status) =>
            $"event {time} {TraceFiles.SyscallProvider} 0 0 52 {thread} 0 {TraceFiles.Hex(TraceFiles.U32(status))}";

        /// <summary>
        /// The plug-ins are SyscallTable's assembly plus testCookers when one is given.
        /// XPerfProcessingSource adds its own assembly, so its wrapped cookers run too. Each
        /// processor gets freshly created cookers.
        /// </summary>
        private static ICustomDataProcessor Open(string trace, Assembly testCookers = null, params OptionInstance[] options)
        {
            var plugins = new[] { typeof(SyscallTable).Assembly, testCookers }.Where(a => a != null).ToArray();
            return new XPerfProcessingSource(plugins).CreateProcessor(new FileDataSource(TraceFiles.Write(trace)), options);
        }

        private static async Task<ICustomDataProcessor> Process(string trace, Assembly testCookers = null)
        {
            var processor = Open(trace, testCookers);
            await processor.ProcessAsync(CancellationToken.None);
            return processor;
        }

        private static List<Dictionary<string, string>> Rows(ICustomDataProcessor processor, TableDescriptor table, TimeRange? visibleDomain = null)
        {
            // The default is the whole trace range, 0 to the trace end. That range is only valid
            // after processing.
            var reader = new TableReader { VisibleDomain = visibleDomain ?? processor.TraceTimeRange };
            processor.BuildTable(table, reader);
            return reader.Rows;
        }

        /// <summary>
        /// It compares (column, value) pairs, so a failure names the column as well as the value.
        /// </summary>
        private static void AssertCells(Dictionary<string, string> row, params (string Column, string Value)[] cells) =>
            Assert.Equal(cells, cells.Select(c => (c.Column, row[c.Column])));

        /// <summary>Reads every cell as text, once the visible domain is set, as the host does.</summary>
        private sealed class TableReader : ITableBuilder, ITableBuilderWithRowCount
        {
            public TimeRange VisibleDomain { get; init; }

            public List<Dictionary<string, string>> Rows { get; } = new List<Dictionary<string, string>>();

            public ITableBuilderWithRowCount SetRowCount(int rowCount)
            {
                this.Rows.AddRange(Enumerable.Range(0, rowCount).Select(_ => new Dictionary<string, string>()));
                return this;
            }

            /// <summary>
            /// Invariant formatting keeps '.' as the decimal point whatever the machine culture is.
            /// </summary>
            public ITableBuilderWithRowCount AddColumn<T>(ColumnConfiguration column, IProjection<int, T> projection) =>
                this.Read(column, projection, value => FormattableString.Invariant($"{value}"));

            /// <summary>
            /// It joins frames 0 to GetCount − 1 with "/". A default stack has null frames, so
            /// GetCount gives 0 and the cell is empty.
            /// </summary>
            public ITableBuilderWithRowCount AddHierarchicalColumn<T>(
                ColumnConfiguration column, IProjection<int, T> projection, ICollectionAccessProvider<T, string> frames) =>
                this.Read(column, projection, value => string.Join("/", Enumerable.Range(0, frames.GetCount(value)).Select(i => frames.GetValue(value, i))));

            /// <summary>
            /// Visible-domain projections are told the domain before any cell is read, so clipped
            /// columns are computed for it.
            /// </summary>
            private ITableBuilderWithRowCount Read<T>(ColumnConfiguration column, IProjection<int, T> projection, Func<T, string> format)
            {
                (projection as IVisibleDomainSensitiveProjection)?.NotifyVisibleDomainChanged(this.VisibleDomain);
                for (var i = 0; i < this.Rows.Count; i++)
                {
                    // Cells are keyed by column name, so a second column with the same name would
                    // overwrite the first.
                    this.Rows[i][column.Metadata.Name] = format(projection[i]);
                }

                return this;
            }
        }
    }

    /// <summary>A cooker of another add-in that takes the plug-in's data through its PerfCore services.</summary>
    public sealed class ServiceClientCooker : PerfCoreSourceDataCooker
    {
        public ServiceClientCooker()
            : base(XPerfPath.DataCookerId)
        {
        }

        public static DataCookerPath XPerfPath { get; } = DataCookerPath.ForSource(XPerfProcessingSource.SourceParserId, "ServiceClient");

        public override string Description => "Uses the plug-in's services.";

        /// <summary>
        /// Its DataKeys are empty, so Process never passes it an event; it only reads services.
        /// </summary>
        public override ReadOnlyHashSet<Guid> DataKeys { get; } = new ReadOnlyHashSet<Guid>(new HashSet<Guid>());

        [DataOutput]
        public ISyscallData Syscalls { get; private set; }

        [DataOutput]
        public ISessionInfoData Sessions { get; private set; }

        protected override Guid PerfCoreClassId => Guid.Empty;

        protected override string PerfCoreClassDescription => this.Description;

        protected override IReadOnlyCollection<Guid> RequiredPerfCoreServices => Array.Empty<Guid>();

        /// <summary>
        /// This runs in the first step of Process, before any event. The service objects it keeps
        /// are cookers that fill up later, so they are read only after processing.
        /// </summary>
        protected override int OnSessionConnect(ISession session)
        {
            this.Syscalls = session.QueryService<ISyscallData>(QueryServiceFlags.None);
            this.Sessions = session.QueryService<ISessionInfoData>(QueryServiceFlags.None);
            return 0;
        }

        protected override int OnEvent(ref Guid providerId, IntPtr cursor, ref EventRecord eventRecord) => 0;
    }
}
