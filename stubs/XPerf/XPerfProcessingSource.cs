// Stand-in for the XPerf processing source: opens the text traces of TraceFile, runs the XPerf
// cookers of the loaded plug-ins and its own over them, and builds their tables.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Performance.Core4.Interop.PerfCore4;
using Microsoft.Performance.Core4.Interop.PerfCore4.ManagedAddIns;
using Microsoft.Performance.Core4.Interop.PerfCore4.Processes;
using Microsoft.Performance.SDK;
using Microsoft.Performance.SDK.Extensibility;
using Microsoft.Performance.SDK.Extensibility.DataCooking;
using Microsoft.Performance.SDK.Processing;
using XPerfCore.Extensibility;
using XPerfCustomDataExtensions;

namespace XPerfCustomDataExtensions
{
    public static class XPerfOptions
    {
        public enum Ids
        {
            TolerateLostEvents,
            TolerateTimeInversions,
            Symbols,
            SymbolsCacheOnly,
            IntervalsXmlManifestFiles,
            PerfTrackManifestFiles,
            EnableUnifiedMetadata,
        }
    }

    /// <summary>Points in an opened XPerf trace, for zooming to marks and regions.</summary>
    public interface IXPerfTimeline
    {
        /// <summary>The first mark with this name at or after <paramref name="notBefore"/>.</summary>
        Timestamp? FindMark(string name, Timestamp notBefore);

        /// <summary>The first event of the provider with this id at or after <paramref name="notBefore"/>.</summary>
        Timestamp? FindEvent(Guid provider, ushort id, Timestamp notBefore);
    }
}

namespace XPerfCustomDataSource
{
    [ProcessingSource("{4E06112C-31C0-4631-B686-A5FEFEEE27E3}", "XPerf", "Event Tracing for Windows traces (.etl), here in the stand-in's text format")]
    public sealed class XPerfProcessingSource : IProcessingSource
    {
        public const string SourceParserId = "Microsoft.XPerf";

        internal static readonly TableDescriptor TraceInfoTable = new TableDescriptor(
            Guid.Parse("{7B1F9E2A-5C3D-4E8F-9A6B-1D2C3E4F5A6B}"),
            "Trace Info",
            "The trace's path, time range, event counts and processes.",
            "System Configuration",
            isMetadataTable: true);

        private readonly Dictionary<TableDescriptor, MethodInfo> tables = new Dictionary<TableDescriptor, MethodInfo>();
        private readonly Type[] cookerTypes;

        public XPerfProcessingSource(params Assembly[] plugins)
        {
            var types = plugins.Append(typeof(XPerfProcessingSource).Assembly).Distinct().SelectMany(a => a.GetTypes()).ToArray();
            this.cookerTypes = types
                .Where(t => t.IsSubclassOf(typeof(PerfCoreSourceDataCooker)) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null)
                .ToArray();
            foreach (var type in types.Where(t => t.IsDefined(typeof(TableAttribute))))
            {
                var descriptor = (TableDescriptor)type.GetField("TableDescriptor", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                if (descriptor != null
                    && descriptor.RequiredDataCookers.Count > 0
                    && descriptor.RequiredDataCookers.All(c => c.SourceParserId == SourceParserId))
                {
                    descriptor.PrebuiltConfigurations = PrebuiltConfigurationsEmbeddedResourceAttribute.Load(type);
                    this.tables[descriptor] = type.GetMethod("BuildTable", BindingFlags.Public | BindingFlags.Static);
                }
            }

            this.tables[TraceInfoTable] = null;
        }

        public IEnumerable<Option> CommandLineOptions { get; } = new[]
        {
            new Option(XPerfOptions.Ids.TolerateLostEvents, "-tle", 0, 0, "Process the trace even in the presence of lost events."),
            new Option(XPerfOptions.Ids.TolerateTimeInversions, "-tti", 0, 0, "Process the trace even in the presence of time inversions."),
            new Option(XPerfOptions.Ids.Symbols, "-symbols", 0, 0, "Enable symbol loading."),
            new Option(XPerfOptions.Ids.SymbolsCacheOnly, "-symcacheonly", 0, 0, "Symbol loading only uses existing symcache files."),
        };

        public IEnumerable<TableDescriptor> DataTables => this.tables.Keys;

        public bool IsDataSourceSupported(IDataSource dataSource) =>
            dataSource is FileDataSource file && file.FullPath.EndsWith(".etl", StringComparison.OrdinalIgnoreCase);

        public ICustomDataProcessor CreateProcessor(IDataSource dataSource, IEnumerable<OptionInstance> options) =>
            new XPerfProcessor(
                ((FileDataSource)dataSource).FullPath,
                options.Select(o => o.Id).OfType<XPerfOptions.Ids>().ToArray(),
                this.cookerTypes.Select(t => (PerfCoreSourceDataCooker)Activator.CreateInstance(t)).ToArray(),
                this.tables);
    }

    internal sealed class XPerfProcessor : ICustomDataProcessor, IXPerfTimeline
    {
        private readonly string path;
        private readonly XPerfOptions.Ids[] options;
        private readonly PerfCoreSourceDataCooker[] cookers;
        private readonly IReadOnlyDictionary<TableDescriptor, MethodInfo> tables;
        private TraceFile trace;

        public XPerfProcessor(string path, XPerfOptions.Ids[] options, PerfCoreSourceDataCooker[] cookers, IReadOnlyDictionary<TableDescriptor, MethodInfo> tables)
        {
            this.path = path;
            this.options = options;
            this.cookers = cookers.OrderBy(c => c.SinkType).ToArray();
            this.tables = tables;
        }

        public TimeRange TraceTimeRange => new TimeRange(Timestamp.Zero, this.trace.End);

        public Task ProcessAsync(CancellationToken cancellationToken) => Task.Run(this.Process, cancellationToken);

        public Timestamp? FindMark(string name, Timestamp notBefore) =>
            this.trace.Marks.Where(m => m.Name == name && m.Time >= notBefore).Select(m => (Timestamp?)m.Time).FirstOrDefault();

        public Timestamp? FindEvent(Guid provider, ushort id, Timestamp notBefore) =>
            this.trace.Events.Where(e => e.Provider == provider && e.Id == id && e.Time >= notBefore).Select(e => (Timestamp?)e.Time).FirstOrDefault();

        public T QueryOutput<T>(DataOutputPath outputPath)
        {
            var cooker = this.cookers.FirstOrDefault(c => c.Path == outputPath.CookerPath);
            var property = cooker?.GetType().GetProperty(outputPath.OutputId);
            return property != null && property.IsDefined(typeof(DataOutputAttribute)) ? (T)property.GetValue(cooker) : default;
        }

        public void BuildTable(TableDescriptor table, ITableBuilder tableBuilder)
        {
            if (!this.tables.TryGetValue(table, out var buildTable))
            {
                throw new ArgumentException($"XPerf has no table '{table.Name}'.", nameof(table));
            }

            if (buildTable != null)
            {
                buildTable.Invoke(null, new object[] { tableBuilder, this });
                return;
            }

            var rows = new[]
            {
                ("Path", this.trace.Path),
                ("Start", this.TraceTimeRange.StartTime.ToString()),
                ("End", this.TraceTimeRange.EndTime.ToString()),
                ("Events", this.trace.Events.Count().ToString()),
                ("Events Lost", this.trace.LostEvents.ToString()),
                ("Processes", this.trace.Processes.Select(p => p.ProcessId).Distinct().Count().ToString()),
            };
            tableBuilder.SetRowCount(rows.Length)
                .AddColumn(new ColumnConfiguration(new ColumnMetadata(new Guid("0E0A3F6C-8B1D-4C2E-9F3A-5B6C7D8E9F01"), "Name"), new UIHints { IsVisible = true }), Projection.CreateUsingFuncAdaptor(i => rows[i].Item1))
                .AddColumn(new ColumnConfiguration(new ColumnMetadata(new Guid("0E0A3F6C-8B1D-4C2E-9F3A-5B6C7D8E9F02"), "Value"), new UIHints { IsVisible = true }), Projection.CreateUsingFuncAdaptor(i => rows[i].Item2));
        }

        private void Process()
        {
            this.trace = TraceFile.Parse(this.path);
            if (this.trace.LostEvents > 0 && !this.options.Contains(XPerfOptions.Ids.TolerateLostEvents))
            {
                throw new InvalidDataException($"{this.path} lost {this.trace.LostEvents} events; use -tle to process it anyway.");
            }

            if (!this.options.Contains(XPerfOptions.Ids.TolerateTimeInversions))
            {
                var events = this.trace.Events.ToArray();
                for (var i = 1; i < events.Length; i++)
                {
                    if (events[i].Time < events[i - 1].Time)
                    {
                        throw new InvalidDataException($"{this.path} has a time inversion at {events[i].Time}s; use -tti to process it anyway.");
                    }
                }
            }

            var session = new XPerfSession(this.trace, this.cookers);
            this.Run(c => c.OnSessionConnect(session));
            this.Run(c => c.OnSessionReady());

            var cursor = new Cursor();
            var cursorHandle = GCHandle.Alloc(cursor);
            try
            {
                foreach (var record in this.trace.Records)
                {
                    if (record is TraceFile.ContextSwitch contextSwitch)
                    {
                        session.CurrentThreads[contextSwitch.Cpu] = contextSwitch.ThreadId;
                        continue;
                    }

                    var line = (TraceFile.EventRecordLine)record;
                    cursor.Time = line.Time;
                    cursor.PointerSize = line.PointerSize;
                    var payload = GCHandle.Alloc(line.Payload, GCHandleType.Pinned);
                    try
                    {
                        var eventRecord = new EventRecord
                        {
                            EventHeader = new EventHeader
                            {
                                ThreadId = line.ThreadId,
                                EventDescriptor = new EventDescriptor { Id = line.Id, Opcode = line.Opcode, Task = line.Task },
                            },
                            ProcessorNumber = line.Cpu,
                            UserDataLength = (uint)line.Payload.Length,
                            UserData = payload.AddrOfPinnedObject(),
                        };
                        var provider = line.Provider;
                        this.Run(c => c.DataKeys.Contains(provider) ? c.OnEvent(ref provider, GCHandle.ToIntPtr(cursorHandle), ref eventRecord) : 0);
                    }
                    finally
                    {
                        payload.Free();
                    }
                }
            }
            finally
            {
                cursorHandle.Free();
            }

            this.Run(c => c.OnDataComplete());
        }

        private void Run(Func<PerfCoreSourceDataCooker, int> step)
        {
            foreach (var cooker in this.cookers)
            {
                var hr = step(cooker);
                if (ErrorHandler.Failed(hr))
                {
                    throw new InvalidOperationException($"Cooker {cooker.Path} failed on {this.path}: 0x{hr:X8}.");
                }
            }
        }
    }

    /// <summary>The session the cookers connect to: the trace's processes and threads, and the running cookers.</summary>
    internal sealed class XPerfSession : ISession, IProcessInfoSource
    {
        private readonly PerfCoreSourceDataCooker[] cookers;

        public XPerfSession(TraceFile trace, PerfCoreSourceDataCooker[] cookers)
        {
            this.Trace = trace;
            this.cookers = cookers;
        }

        public TraceFile Trace { get; }

        public Dictionary<ushort, uint> CurrentThreads { get; } = new Dictionary<ushort, uint>();

        public T QueryService<T>(QueryServiceFlags flags) where T : class =>
            typeof(T) == typeof(IProcessInfoSource) ? (T)(object)this
            : typeof(T).IsDefined(typeof(PerfCoreServiceAttribute)) ? this.cookers.OfType<T>().FirstOrDefault()
            : null;

        public ThreadDataCPtr QueryThreadExact(Timestamp time, uint threadId)
        {
            var thread = this.Trace.Threads.LastOrDefault(t => t.ThreadId == threadId && t.Time <= time);
            return thread == null ? default : new ThreadDataCPtr(threadId, this.QueryProcess(time, thread.ProcessId));
        }

        public ProcessDataCPtr QueryProcess(Timestamp time, uint processId)
        {
            var process = this.Trace.Processes.LastOrDefault(p => p.ProcessId == processId && p.Time <= time);
            return process == null ? default : new ProcessDataCPtr(processId, process.Name);
        }
    }
}
