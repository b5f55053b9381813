/*
 * Builds the ETW Session Info table, with one row per record in the session-info cooker's
 * "SessionInfo" output. BuildTable first fetches that output, the modern-application info source
 * and the session context, and leaves the table empty if any of them is missing or the session
 * list is empty. Every column is a projection composed on one row-index projection over the
 * session list, so row i reads element i. Start and stop stacks are looked up through the raw
 * session by thread and time. The process columns pair each process pointer with the shared
 * modern-application info.
 */
using XPerfCustomDataSource.Extensibility.PerfCoreWrappedCookers;
using Microsoft.Performance.SDK.Extensibility;
using Microsoft.Performance.SDK.Processing;
using Microsoft.Performance.SDK;
using System.Collections.Generic;
using XPerfCustomDataSource;
using XPerfCustomDataSource.Extensibility;
using XPerfCustomDataSource.Tables.SharedColumns;
using Microsoft.Performance.Core4.Interop.PerfCore4;
using Microsoft.Performance.Core4.Interop.PerfCore4.Symbols;

namespace XPerfSharedExtensions.SessionInfo
{
    using static System.FormattableString;

    /// <summary>
    /// The string is a manifest resource name, made of the default namespace, folder and file name,
    /// so moving or renaming the presets JSON means updating it here.
    /// </summary>
    [PrebuiltConfigurationsEmbeddedResource("XPerfSharedExtensions.Presets.SessionInfoPresets.json")]
    [Table]
    public class SessionInfoTable
    {
        /// <summary>
        /// BuildTable reads outputs from three of the cookers listed here: "SessionInfo" from the
        /// session-info cooker, "InfoSource" from the modern-application cooker and
        /// "SessionContext" from the session-context cooker.
        /// </summary>
        public static TableDescriptor TableDescriptor =
            new TableDescriptor(
                guid: System.Guid.Parse("{4CE389E6-252E-43E4-BFFF-55094D49D382}"),
                name: "ETW Session Info",
                description: "ETW Session Info",
                category: "ETW Sessions",
                isMultiSource: false,
                layoutStyle: TableLayoutStyle.GraphAndTable, 
                requiredDataCookers: new List<DataCookerPath>
                {
                    SessionInfoDataCooker.XPerfPath,
                    SessionContextCooker.XPerfPath,
                    ProcessCooker.XPerfPath,
                    ModernApplicationCooker.XPerfPath
                });

        /// <summary>
        /// Checks only the session list, not the modern-application info or the session context, so
        /// this can return true while BuildTable still ends with zero rows.
        /// </summary>
        public static bool IsDataAvailable(IDataExtensionRetrieval tableData)
        {
            // Uses the same output path as BuildTable, so the two agree on what counts as session
            // data.
            var sessionData = tableData.QueryOutput<ProcessedEventData<SessionInfoData>>(
                new DataOutputPath(
                    SessionInfoDataCooker.XPerfPath,
                    "SessionInfo"));

            // Null means the output was not produced; a count of zero means no sessions were
            // recorded, and both report no data.
            return (sessionData != null) && (sessionData.Count != 0);
        }

        /// <summary>
        /// Each preset pairs a fixed column Guid and display name with UI hints; the projection
        /// that fills the column is bound to it in BuildTable's AddColumn chain.
        /// </summary>
        private static readonly ColumnConfiguration sessionNamePreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("41F74121-5C6A-4480-9829-5D3F98FAED00"),
                    "SessionName"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 120,
                });

        /// <summary>
        /// N0 shows the thread id as a whole number with group separators, for example 12,345.
        /// </summary>
        private static readonly ColumnConfiguration startThreadPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("F7EB6F95-91A4-4260-9571-E188D4A87B37"),
                    "StartThread"),
                new UIHints
                {
                    Width = 75,
                    CellFormat = "N0"
                });

        private static readonly ColumnConfiguration stopThreadPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("D5DF2B26-4C8E-4CCC-A79D-2835F90CF750"),
                    "StopThread"),
                new UIHints
                {
                    Width = 75,
                    CellFormat = "N0"
                });

        private static readonly ColumnConfiguration startProcessPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("2D82FF14-BD90-4DCE-8738-224DAEC41627"),
                    "StartProcess"),
                new UIHints
                {
                    Width = 120,
                });

        private static readonly ColumnConfiguration stopProcessPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("7E95181D-CD1F-4B44-9C27-C1BFE8B9E2FA"),
                    "StopProcess"),
                new UIHints
                {
                    Width = 120,
                });

        /// <summary>
        /// The stack columns are added as hierarchical columns, and they turn off aggregation and
        /// sorting so a tree of frames is not summed or reordered.
        /// </summary>
        private static readonly ColumnConfiguration startStackPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("3580BF94-024C-4E68-8ABD-B3A35A5924AA"),
                    "StartStack"),
                new UIHints
                {
                    Width = 160,
                    AggregationMode = AggregationMode.None,
                    SortOrder = SortOrder.None,
                    SortPriority = -1,
                    TextAlignment = TextAlignment.Left
                });

        private static readonly ColumnConfiguration stopStackPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("FD0657BD-28D2-482D-8BBD-53905D988F09"),
                    "StopStack"),
                new UIHints
                {
                    Width = 160,
                    AggregationMode = AggregationMode.None,
                    SortOrder = SortOrder.None,
                    SortPriority = -1,
                    TextAlignment = TextAlignment.Left
                });

        /// <summary>
        /// Shows the derived MaximumBuffers times BufferSize value computed in BuildTable, not a
        /// field stored on the record.
        /// </summary>
        private static readonly ColumnConfiguration memoryUsagePreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("6059A227-0A05-4E1C-B130-0290E6D650F0"),
                    "MemoryUsage"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 128,
                    CellFormat = "KB"
                });

        /// <summary>
        /// Hex format suits the logger mode, which is a set of mode flags combined into one value.
        /// </summary>
        private static readonly ColumnConfiguration loggerModePreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("E58FD3B9-DC53-44F1-9AFC-CF0B32F7E433"),
                    "LoggerMode"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 83,
                    CellFormat = "x"
                });

        private static readonly ColumnConfiguration logFileNamePreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("D73106F5-79E7-43D3-82CF-CBE53612B087"),
                    "LogFileName"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 120
                });

        private static readonly ColumnConfiguration minimumBuffersPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("84CD7353-6627-4971-A387-BE46E30BA7E2"),
                    "MinimumBuffers"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 113,
                    CellFormat = "N0"
                });

        private static readonly ColumnConfiguration maximumBuffersPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("B4D4201A-1934-4CF7-908B-63F4BDD5B240"),
                    "MaximumBuffers"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 113,
                    CellFormat = "N0"
                });

        private static readonly ColumnConfiguration bufferSizePreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("11FC08AD-6CF6-489E-A412-EA12C21E989B"),
                    "BufferSize"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 120,
                    CellFormat = "KB"
                });

        private static readonly ColumnConfiguration peakBufferCountPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("B4B89ACE-6AAA-4E2A-87FD-3DB7FA6C311C"),
                    "PeakBufferCount"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 113,
                    CellFormat = "N0"
                });

        private static readonly ColumnConfiguration currentBuffersCountPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("DF41CC96-D556-4E13-A99A-C024B9044376"),
                    "CurrentBuffersCount"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 130,
                    CellFormat = "N0"
                });

        private static readonly ColumnConfiguration flushThresholdPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("519CAEAC-2726-435E-BED2-8966583BF840"),
                    "FlushThreshold"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 113,
                    CellFormat = "N0"
                });

        private static readonly ColumnConfiguration eventsLostPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("744AA085-33D5-41CF-929B-2E52721E3559"),
                    "EventsLost"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 75,
                    CellFormat = "N0"
                });

        private static readonly ColumnConfiguration buffersLostPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("876A6EDE-405A-4A55-948A-868785471320"),
                    "BuffersLost"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 75,
                    CellFormat = "N0"
                });

        private static readonly ColumnConfiguration realTimeBuffersLostPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("4991D4EE-7BD2-443B-9D50-D91F1F27CD6D"),
                    "RealTimeBufferLost"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 120,
                    CellFormat = "N0"
                });

        private static readonly ColumnConfiguration loggerIdPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("2457311B-37A4-4192-AFDA-BFED30EF44F3"),
                    "LoggerId"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 75,
                    CellFormat = "N0"
                });

        /// <summary>
        /// Min aggregation makes a grouped row show the earliest start among its sessions.
        /// </summary>
        private static readonly ColumnConfiguration startTimePreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("0144CB53-09CF-4CEA-92B0-6A2546903390"),
                    "Start Time"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 80,

                    AggregationMode = AggregationMode.Min,
                    TextAlignment = TextAlignment.Right,
                    CellFormat = "sN"
                });

        /// <summary>
        /// Max aggregation makes a grouped row show the latest end, after BuildTable has replaced
        /// open-ended ends with the trace end.
        /// </summary>
        private static readonly ColumnConfiguration endTimePreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("3B8AE2D9-943D-4803-ABF1-927668345203"),
                    "End Time"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 80,

                    AggregationMode = AggregationMode.Max,
                    TextAlignment = TextAlignment.Right,
                    CellFormat = "sN"
                });

        /// <summary>
        /// Each row holds a constant 1, so the Sum aggregation gives the number of sessions in a
        /// group.
        /// </summary>
        private static readonly ColumnConfiguration countPreset =
            new ColumnConfiguration(
                new ColumnMetadata(
                    new System.Guid("16A40F56-9D6A-4A30-B9A3-21ECB7F6457D"),
                    "Count"),
                new UIHints
                {
                    IsVisible = true,
                    Width = 50,
                    TextAlignment = TextAlignment.Right,
                    AggregationMode = AggregationMode.Sum
                });

        /// <summary>
        /// Binds every preset to a per-row projection over the session list and sets the row count
        /// to the list's length. Any missing input leaves a table with zero rows instead of a
        /// partly built one.
        /// </summary>
        public static void BuildTable(
            ITableBuilder tableBuilder,
            IDataExtensionRetrieval tableData)
        {
            var sessionData = tableData.QueryOutput<ProcessedEventData<SessionInfoData>>(
                new DataOutputPath(
                    SessionInfoDataCooker.XPerfPath,
                    "SessionInfo"));

            // An empty session list is treated like a missing one, so none of the later queries
            // run.
            if (sessionData == null || sessionData.Count == 0)
            {
                tableBuilder.SetRowCount(0);
                return;
            }

            // Needed before any column is built, because both process columns pair each process
            // pointer with this info source.
            var modernInfo = tableData.QueryOutput<IModernApplicationInfoSource>(
                new DataOutputPath(
                    ModernApplicationCooker.XPerfPath,
                    "InfoSource"));

            // The table stays empty without it, even though session rows exist.
            if (modernInfo == null)
            {
                tableBuilder.SetRowCount(0);
                return;
            }

            var sessionContextPath =
                new DataOutputPath(
                    SessionContextCooker.XPerfPath,
                    "SessionContext");

            // Supplies the trace time range used to close open-ended sessions, plus the raw
            // session and the stack access provider that the stack columns use.
            var sessionContext = tableData.QueryOutput<IXPerfSessionContext>(sessionContextPath);

            // Without the context neither EndTime nor the stack columns can be computed, so the
            // table is left empty.
            if (sessionContext == null)
            {
                tableBuilder.SetRowCount(0);
                return;
            }

            // Projection to map index [0, sessionData.Count] -> SessionInfoData.
            var indexProjection = Projection.Index(sessionData);

            // Every column below composes a field selector on the index projection, so each column
            // is a function of the row number alone.
            IProjection<int, string> SessionName = indexProjection.Compose(
                data => data.SessionName);

            // Derived as the maximum buffer count times the size of one buffer in bytes. For
            // example, 64 buffers of 65,536 bytes give 4,194,304 bytes, which the KB cell format
            // renders in kilobytes.
            IProjection<int, Bytes> MemoryUsage = indexProjection.Compose(
                data => new Bytes(data.MaximumBuffers *
                data.BufferSize.TotalBytes));

            IProjection<int, uint> LoggerMode = indexProjection.Compose(
                data => data.LoggerMode);

            IProjection<int, string> LogFileName = indexProjection.Compose(
                data => data.LogFileName);

            IProjection<int, uint> MinimumBuffers = indexProjection.Compose(
                data => data.MinimumBuffers);

            IProjection<int, uint> MaximumBuffers = indexProjection.Compose(
                data => data.MaximumBuffers);

            // Passed through as Bytes, which the KB cell format of its preset renders in
            // kilobytes.
            IProjection<int, Bytes> BufferSize = indexProjection.Compose(
                data => data.BufferSize);

            IProjection<int, uint> PeakBufferCount = indexProjection.Compose(
                data => data.PeakBufferCount);

            IProjection<int, uint> CurrentBufferCount = indexProjection.Compose(
                data => data.CurrentBuffersCount);

            IProjection<int, uint> FlushThreshold = indexProjection.Compose(
                data => data.FlushThreshold);

            IProjection<int, uint> EventsLost = indexProjection.Compose(
                data => data.EventsLost);

            IProjection<int, uint> BuffersLost = indexProjection.Compose(
                data => data.BuffersLost);

            IProjection<int, uint> RealTimeBufferLost = indexProjection.Compose(
                data => data.RealTimeBufferLost);

            IProjection<int, uint> LoggerId = indexProjection.Compose(
                data => data.LoggerId);

            // StartTime also drives the start-stack lookup below.
            IProjection<int, Timestamp> StartTime = indexProjection.Compose(
                data => data.StartTime);

            // A session whose end was left at Timestamp.MaxValue gets the end of the trace's time
            // range. For example, with a trace ending at 30 s, such a row shows 30 s, and the
            // end-stack lookup uses that time as well.
            IProjection<int, Timestamp> EndTime = indexProjection.Compose(
                data => (data.EndTime == Timestamp.MaxValue) ?
                    sessionContext.TimeRange.EndTime : data.EndTime);

            // Thread ids stay uint here for display; the stack lookups below cast them to int
            // separately.
            IProjection<int, uint> StartThread = indexProjection.Compose(
                data => data.StartThread);

            IProjection<int, uint> StopThread = indexProjection.Compose(
                data => data.StopThread);

            // One StackTopColumn over the raw session serves both stack columns.
            StackTopColumn StackColumn = new StackTopColumn(sessionContext.RawSession);
            // Computes a stack per row from the row's start time and its start thread cast to int.
            // The count passed in equals the row count set later, so the two must stay in step.
            IProjection<int, StackTopCPtr> StartStackColumn = StackColumn.CreateComputedColumn(StartTime,
                indexProjection.Compose(data => (int)data.StartThread), ((int)sessionData.Count));

            // Uses the adjusted EndTime projection, so open-ended sessions look up the stop
            // thread's stack at the trace end.
            IProjection<int, StackTopCPtr> EndStackColumn = StackColumn.CreateComputedColumn(EndTime,
                indexProjection.Compose(data => (int)data.StopThread), ((int)sessionData.Count));

            // Maps each row to its start process pointer and then wraps it with the shared
            // modern-application info, which the start process column displays.
            IProjection<int, ProcessModernApplicationPair>
                StartProcessAndAppProjection = indexProjection.Compose(
                    data => data.StartProcessDataCPtr).Compose(
                    process => new ProcessModernApplicationPair(
                        process,
                        modernInfo));

            // Built the same way as the start pair, but from the process of the stop session
            // event.
            IProjection<int, ProcessModernApplicationPair>
                StopProcessAndAppProjection = indexProjection.Compose(
                    data => data.StopProcessDataCPtr).Compose(
                        process => new ProcessModernApplicationPair(
                            process,
                            modernInfo));

            // Sets the row count to the number of sessions, the same count given to both stack
            // columns, and adds each preset with its projection. The stack columns go through
            // AddHierarchicalColumn with the context's stack access provider.
            tableBuilder.SetRowCount(((int)sessionData.Count))
                .AddColumn(sessionNamePreset, SessionName)
                .AddColumn(startThreadPreset, StartThread)
                .AddColumn(stopThreadPreset, StopThread)
                .AddColumn(startProcessPreset, StartProcessAndAppProjection)
                .AddColumn(stopProcessPreset, StopProcessAndAppProjection)
                .AddHierarchicalColumn(startStackPreset, StartStackColumn, sessionContext.StackTopAccessProvider)
                .AddHierarchicalColumn(stopStackPreset, EndStackColumn, sessionContext.StackTopAccessProvider)
                .AddColumn(memoryUsagePreset, MemoryUsage)
                .AddColumn(loggerModePreset, LoggerMode)
                .AddColumn(logFileNamePreset, LogFileName)
                .AddColumn(minimumBuffersPreset, MinimumBuffers)
                .AddColumn(maximumBuffersPreset, MaximumBuffers)
                .AddColumn(bufferSizePreset, BufferSize)
                .AddColumn(peakBufferCountPreset, PeakBufferCount)
                .AddColumn(currentBuffersCountPreset, CurrentBufferCount)
                .AddColumn(flushThresholdPreset, FlushThreshold)
                .AddColumn(eventsLostPreset, EventsLost)
                .AddColumn(buffersLostPreset, BuffersLost)
                .AddColumn(realTimeBuffersLostPreset, RealTimeBufferLost)
                .AddColumn(loggerIdPreset, LoggerId)
                .AddColumn(startTimePreset, StartTime)
                .AddColumn(endTimePreset, EndTime)
                .AddColumn(countPreset, Projection.Constant(1));
        }
    }
}
