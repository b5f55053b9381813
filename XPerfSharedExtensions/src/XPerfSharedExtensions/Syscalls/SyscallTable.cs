/*
 * Builds a table of system call spans, one row per cooked syscall event. IsDataAvailable checks
 * only the syscall output. BuildTable also queries a thread lookup, modern application info and
 * the session context, and leaves the table empty if any of them is missing. Every column is a
 * projection from the row index: a base projection fetches the SyscallData, and the other
 * projections build on it to derive times, thread, process, clipped duration, percentage, stack
 * and symbol. The nested structs supply the duration arithmetic and the callback adapters that
 * Projection.Select needs.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Microsoft.Performance.Core4.Interop.PerfCore4;
using Microsoft.Performance.SDK;
using Microsoft.Performance.SDK.Extensibility;
using Microsoft.Performance.SDK.Processing;
using XPerfCustomDataSource;
using XPerfCustomDataSource.Extensibility;
using XPerfCustomDataSource.Tables.Generators;
using XPerfCustomDataSource.Tables.SharedColumns;


namespace XPerfSharedExtensions.Syscalls
{
    /// <summary>
    /// The embedded JSON resource named here supplies the prebuilt configurations for this table,
    /// and the Table attribute marks the class as a table.
    /// </summary>
    [PrebuiltConfigurationsEmbeddedResource(
        "XPerfSharedExtensions.Resources.SysCallsPrebuiltConfigurations.json")]
    [Table]
    public class SyscallTable
    {
        /// <summary>
        /// The GUID identifies the table. The four required cookers are the ones whose outputs
        /// BuildTable queries, so each must have run before the table can be filled.
        /// </summary>
        public static TableDescriptor TableDescriptor = new TableDescriptor(
            Guid.Parse("{C20C2296-D85F-4227-92BD-F8E7F87A3010}"),
            "Syscalls",
            "Syscalls",
            "System Activity",
            isMetadataTable: false,
            defaultLayout: TableLayoutStyle.GraphAndTable,
            requiredDataCookers: new List<DataCookerPath>
            {
                SyscallDataCooker.XPerfPath,
                XPerfCustomDataSource.Extensibility.PerfCoreWrappedCookers.ProcessCooker.XPerfPath,
                XPerfCustomDataSource.Extensibility.PerfCoreWrappedCookers.ModernApplicationCooker.XPerfPath,
                SessionContextCooker.XPerfPath
            });

        #region Column Configurations

        /// <summary>
        /// Start Time aggregates by Min and End Time by Max, so a grouped row spans from its
        /// earliest start to its latest end.
        /// </summary>
        private static readonly ColumnConfiguration startTimePreset = new(
            new ColumnMetadata(new Guid("32C776A2-2ED8-4CC1-9D7B-415B25F57356"), "Start Time"),
            new UIHints
            {
                IsVisible = true,
                Width = 120,
                AggregationMode = AggregationMode.Min,
                TextAlignment = TextAlignment.Right,
                CellFormat = "sN"
            });

        private static readonly ColumnConfiguration endTimePreset = new(
            new ColumnMetadata(new Guid("F375F6B8-157C-4FDA-A0C7-84A3883497A4"), "End Time"),
            new UIHints
            {
                IsVisible = true,
                Width = 120,
                AggregationMode = AggregationMode.Max,
                TextAlignment = TextAlignment.Right,
                CellFormat = "sN"
            });

        /// <summary>
        /// Duration is summed when grouped, so a group shows the total time of its syscalls, with
        /// open-ended calls adding zero.
        /// </summary>
        private static readonly ColumnConfiguration durationPreset = new(
            new ColumnMetadata(
                new Guid("B44607C5-69F7-4971-841B-5231440E8337"),
                "Duration"),
            new UIHints
            {
                IsVisible = true,
                Width = 120,
                AggregationMode = AggregationMode.Sum,
                TextAlignment = TextAlignment.Right,
                CellFormat = "sN"
            });

        /// <summary>
        /// Fed by the clipped end minus clipped start, so only the part of each syscall inside the
        /// visible domain counts.
        /// </summary>
        private static readonly ColumnConfiguration clippedDurationPreset = new(
            new ColumnMetadata(
                new Guid("B44607C5-69F7-4971-841B-5231440E8334"),
                "Clipped Duration"),
            new UIHints
            {
                IsVisible = true,
                Width = 120,
                AggregationMode = AggregationMode.Sum,
                TextAlignment = TextAlignment.Right,
                CellFormat = "sN"
            });

        /// <summary>
        /// Marked as a percent and summed, so a group shows the combined share of the visible
        /// domain taken by its syscalls.
        /// </summary>
        private static readonly ColumnConfiguration durationPercentPreset = new(
            new ColumnMetadata(
                new Guid("241C4C61-C25A-4370-BBA8-F9FFCCB7D127"),
                "% Duration")
            { IsPercent = true },
            new UIHints
            {
                IsVisible = true,
                Width = 120,
                AggregationMode = AggregationMode.Sum,
                TextAlignment = TextAlignment.Right,
                CellFormat = "N2"
            });

        private static readonly ColumnConfiguration threadIdPreset = new(
            new ColumnMetadata(new Guid("D0A3BE43-244E-42B9-A9E7-73CFFD2F11B7"), "Thread Id"),
            new UIHints
            {
                IsVisible = true,
                Width = 50
            });

        /// <summary>
        /// Uses the same "Process" caption as processNamePreset but is not added to the table
        /// below.
        /// </summary>
        private static readonly ColumnConfiguration modernProcessDataPreset = new(
            new ColumnMetadata(new Guid("07EE9AFC-A63C-45A9-A95F-A86CA288A1F7"), "Process"),
            new UIHints
            {
                IsVisible = true,
                Width = 140
            });

        private static readonly ColumnConfiguration processIdPreset = new(
            new ColumnMetadata(new Guid("79947E76-9E75-40FD-8F59-B1D8D442EF9F"), "Process Id"),
            new UIHints
            {
                IsVisible = true,
                Width = 50
            });

        private static readonly ColumnConfiguration processNamePreset = new(
            new ColumnMetadata(new Guid("E8E06380-B390-47EF-8277-9857535BA5C5"), "Process Name"),
            new UIHints
            {
                IsVisible = true,
                Width = 120
            });

        private static readonly ColumnConfiguration serviceDisplayNamePreset = new(
            new ColumnMetadata(new Guid("A1C18F1E-B1E5-4867-B08A-EAB9CB078082"), "Service Display Name"),
            new UIHints
            {
                IsVisible = false,
                Width = 150
            });

        private static readonly ColumnConfiguration modulePreset = new(
            new ColumnMetadata(new Guid("046A579F-CBA1-4C30-B897-9FE9437B5B0B"), "Module"),
            new UIHints
            {
                IsVisible = true,
                Width = 140
            });

        private static readonly ColumnConfiguration functionPreset = new(
            new ColumnMetadata(new Guid("2AAE99C1-2725-40F0-80E2-D678D9E8D22C"), "Function"),
            new UIHints
            {
                IsVisible = false,
                Width = 200
            });

        /// <summary>
        /// Backs the hierarchical stack column added last in BuildTable.
        /// </summary>
        private static readonly ColumnConfiguration stackPreset = new(
            new ColumnMetadata(new Guid("CDFFB0DF-D3CE-4949-BA0C-3716F0F0FFAD"), "Stack"),
            new UIHints
            {
                IsVisible = false,
                Width = 160,
                SortPriority = -1,
                TextAlignment = TextAlignment.Left
            });

        /// <summary>
        /// The "x" cell format shows the syscall address in hexadecimal.
        /// </summary>
        private static readonly ColumnConfiguration addressPreset = new(
            new ColumnMetadata(new Guid("BE1CEF95-5CA3-4D58-9869-5408B93B5BC0"), "Address"),
            new UIHints
            {
                IsVisible = false,
                Width = 200,
                TextAlignment = TextAlignment.Right,
                CellFormat = "x"
            });

        private static readonly ColumnConfiguration returnValuePreset = new(
            new ColumnMetadata(
                new Guid("2960DC71-F06A-420D-B6F5-A851492666A9"),
                "Return Value"),
            new UIHints
            {
                IsVisible = false,
                Width = 80,
                TextAlignment = TextAlignment.Right
            });

        /// <summary>
        /// Each row supplies a constant 1 and the column sums, so a group's Count is its number of
        /// syscalls.
        /// </summary>
        private static readonly ColumnConfiguration countPreset = new(
            new ColumnMetadata(new Guid("4AFD24FB-2EC0-4111-A1BC-2A3F25EABB5B"), "Count"),
            new UIHints
            {
                IsVisible = true,
                Width = 50,
                TextAlignment = TextAlignment.Right,
                AggregationMode = AggregationMode.Sum
            });

        #endregion

        /// <summary>
        /// Checks only the syscall output for a non-null, non-empty result, so BuildTable can still
        /// produce zero rows when another required output is missing.
        /// </summary>
        public static bool IsDataAvailable(IDataExtensionRetrieval tableData)
        {
            var syscallData =
                tableData.QueryOutput<ProcessedEventData<SyscallData>>(
                    new DataOutputPath(SyscallDataCooker.XPerfPath, "Syscalls"));

            return syscallData is not null && syscallData.Count > 0;
        }

        public static void BuildTable(ITableBuilder tableBuilder, IDataExtensionRetrieval tableData)
        {
            var syscallData =
                tableData.QueryOutput<ProcessedEventData<SyscallData>>(
                    new DataOutputPath(SyscallDataCooker.XPerfPath, "Syscalls"));
            // With no syscall events there is nothing to project, so the table is published with
            // zero rows.
            if (syscallData is null || syscallData.Count == 0)
            {
                tableBuilder.SetRowCount(0);
                return;
            }

            // The thread lookup takes a timestamp and a thread id. Without it no process columns
            // can be derived, so the table is left empty rather than partly filled.
            var queryThread =
                tableData.QueryOutput<Func<Timestamp, uint, ThreadDataCPtr>>(
                    new DataOutputPath(XPerfCustomDataSource.Extensibility.PerfCoreWrappedCookers.ProcessCooker.XPerfPath, "QueryThreadByTimeAndThreadId"));
            if (queryThread is null)
            {
                tableBuilder.SetRowCount(0);
                return;
            }

            var modernApplicationInfoSource =
                tableData.QueryOutput<IModernApplicationInfoSource>(
                    new DataOutputPath(XPerfCustomDataSource.Extensibility.PerfCoreWrappedCookers.ModernApplicationCooker.XPerfPath, "InfoSource"));
            if (modernApplicationInfoSource is null)
            {
                tableBuilder.SetRowCount(0);
                return;
            }

            var sessionContextPath = new DataOutputPath(SessionContextCooker.XPerfPath, "SessionContext");
            var sessionContext =
                tableData.QueryOutput<IXPerfSessionContext>(sessionContextPath);
            if (sessionContext is null)
            {
                tableBuilder.SetRowCount(0);
                return;
            }

            // Base projection for every column: row index i is cast to uint to index syscallData.
            // The row count is syscallData.Count, so indices stay in range.
            var syscallProjection = Projection.CreateUsingFuncAdaptor<SyscallData>(
                (i) =>
                {
                    return syscallData[(uint)i];
                });
            var startTimeProjection = Projection.Compose<int, SyscallData, Timestamp>(
                syscallProjection,
                data => data.StartTime);
            // A syscall with no recorded end (EndTime is MaxValue) is shown as ending at the
            // session end. Unlike the Duration column, this value feeds the clipped duration.
            var endTimeProjection = Projection.Compose<int, SyscallData, Timestamp>(
                syscallProjection,
                data => data.EndTime == Timestamp.MaxValue ? sessionContext.TimeRange.EndTime : data.EndTime);
            // Works from the raw start and end, not the substituted end above, so open-ended calls
            // give zero here.
            var durationProjection = new SyscallDurationProjection(syscallProjection);
            var idProjection = Projection.Compose<int, SyscallData, uint>(syscallProjection, data => data.ThreadId);
            var syscallAddressProjection = Projection.Compose<int, SyscallData, Address>(syscallProjection, 
                data => new Address(data.SyscallAddress));
            var returnProjection = Projection.Compose<int, SyscallData, uint>(syscallProjection, data => data.ReturnValue);
            // Select passes each row's thread id and start time to ProjectThreadData, so the
            // thread is resolved as of the moment the syscall began.
            var threadProjection = Projection.Select(idProjection, startTimeProjection, new ProjectThreadData(queryThread));

            var processDataProjection = 
                Projection.Compose(threadProjection, (ThreadDataCPtr thread) => thread.Process);

            var processIdProjection = Projection.Compose(processDataProjection, (ProcessDataCPtr process) => process.ProcessId);
            // Pairs each process with the modern application info source, and this pair fills the
            // Process Name column.
            var modernApplicationProjection = Projection.Compose(
                processDataProjection,
                (ProcessDataCPtr process) => new ProcessModernApplicationPair(process, modernApplicationInfoSource));

            // Both ends are clamped to the visible domain before subtracting. For example, with
            // start 2 s, end 5 s and visible range 3 s to 10 s, the clipped duration is 5 − 3 = 2
            // s. A call wholly outside the range clamps both ends to the same edge and gives 0.
            var adjustedStartTime = 
                Projection.ClipTimeToVisibleDomain.Create(startTimeProjection);
            var adjustedTime =
                Projection.Select(
                    Projection.ClipTimeToVisibleDomain.Create(endTimeProjection),
                    adjustedStartTime,
                    new ReduceTimeSinceLastDiff());
            // Expresses the clipped duration as a share of the visible domain, so 2 s inside a 10
            // s visible range gives 20%.
            var adjustedPercent =
                Projection.VisibleDomainRelativePercent.Create(adjustedTime);

            // Stack tops come from the raw session, keyed by start time and thread id (cast to
            // int), sized to the row count.
            var stackProjection = new StackTopColumn(sessionContext.RawSession).CreateComputedColumn(
                startTimeProjection,
                Projection.Compose(idProjection, (uint id) => (int) id),
                (int)syscallData.Count);

            // The syscall address is decoded in the context of its process at the start time, then
            // reduced to a function name for the Function column.
            var symbolProjection = 
                DecodedSymbolGenerator.CreateComputedColumnForFunction(
                    DecodedSymbolGenerator.CreateComputedColumn(
                        sessionContext.SymbolDecoder,
                        startTimeProjection,
                        processDataProjection,
                        syscallAddressProjection));

            // The row count is set once here, and every projection above is indexed from 0 to
            // Count − 1.
            var builder = tableBuilder.SetRowCount((int)syscallData.Count);
            // Columns appear in the order they are added. The stack column is hierarchical and
            // uses the session's StackTopAccessProvider to walk frames.
            builder
                .AddColumn(startTimePreset, startTimeProjection)
                .AddColumn(endTimePreset, endTimeProjection)
                .AddColumn(durationPreset, durationProjection)
                .AddColumn(threadIdPreset, idProjection)
                .AddColumn(processNamePreset, modernApplicationProjection)
                .AddColumn(processIdPreset, processIdProjection)
                .AddColumn(addressPreset, syscallAddressProjection)
                .AddColumn(returnValuePreset, returnProjection)
                .AddColumn(countPreset, Projection.Constant<int>(1))
                .AddColumn(clippedDurationPreset, adjustedTime)
                .AddColumn(durationPercentPreset, adjustedPercent)
                .AddColumn(functionPreset, symbolProjection)
                .AddHierarchicalColumn(stackPreset, stackProjection, sessionContext.StackTopAccessProvider);
        }

        /// <summary>
        /// Computes each row's duration as end minus start, returning zero instead of a misleading
        /// value when the span is not usable. For example, start 100 and end 250 give 150, while an
        /// open end gives 0 rather than a huge delta.
        /// </summary>
        public struct SyscallDurationProjection : IProjection<int, TimestampDelta>
        {
            private readonly IProjection<int, SyscallData> syscallProjection;

            public SyscallDurationProjection(IProjection<int, SyscallData> syscallProjection)
            {
                this.syscallProjection = syscallProjection;
            }

            /// <summary>
            /// Source and result types let the table builder see this struct as an
            /// int-to-TimestampDelta projection.
            /// </summary>
            public Type SourceType => typeof(int);

            public Type ResultType => typeof(TimestampDelta);

            public TimestampDelta this[int value] => this.GetDelta(value);

            private TimestampDelta GetDelta(int index)
            {
                var data = syscallProjection[index];
                // EndTime at MaxValue marks a call with no recorded end, so no duration is
                // counted.
                if (data.EndTime == Timestamp.MaxValue)
                {
                    return TimestampDelta.Zero;
                }

                // StartTime at MinValue marks a call with no recorded start, so subtracting would
                // produce an inflated span.
                if (data.StartTime == Timestamp.MinValue)
                {
                    return TimestampDelta.Zero;
                }

                // A reversed span would give a negative delta, so it is reported as zero.
                if (data.EndTime < data.StartTime)
                {
                    return TimestampDelta.Zero;
                }

                return data.EndTime - data.StartTime;
            }
        }

        /// <summary>
        /// Adapts the thread lookup to the argument order Projection.Select uses. The row index is
        /// ignored, and the thread id and time are swapped to match the lookup's (time, id)
        /// signature.
        /// </summary>
        private struct ProjectThreadData : IFunc<int, uint, Timestamp, ThreadDataCPtr>
        {
            private readonly Func<Timestamp, uint, ThreadDataCPtr> queryThread;

            public ProjectThreadData(Func<Timestamp, uint, ThreadDataCPtr> queryThread)
            {
                this.queryThread = queryThread;
            }

            /// <summary>
            /// Each call queries the lookup again, so results follow whatever the process cooker
            /// returns for that thread id at that time.
            /// </summary>
            public ThreadDataCPtr Invoke(int value, uint threadId, Timestamp time)
            {
                return this.queryThread(time, threadId);
            }
        }

        /// <summary>
        /// Subtracts the clipped start from the clipped end for each row. The row index is ignored,
        /// and the argument order follows the Select call that passes the end projection first.
        /// </summary>
        private struct ReduceTimeSinceLastDiff : IFunc<int, Timestamp, Timestamp, TimestampDelta>
        {
            public TimestampDelta Invoke(int value, Timestamp endTime, Timestamp startTime)
            {
                return endTime - startTime;
            }
        }
    }
}
