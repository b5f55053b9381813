/*
 * Exporting runs in two stages: ExportFacade first has the controller open every trace, then asks
 * each ExportData to write its tables. To open a trace, the controller takes the first loaded
 * processing source that supports it and creates a processor from the trace's options. It adds the
 * tolerate-lost-events option when that is requested and the source offers it, runs the processor,
 * and keeps the source and processor keyed by the trace. BuildTable and GetVisibleDomain read that
 * map, so OpenAsync must have run for a trace first. TableBuilder collects the columns a processor
 * adds as text-producing cell functions, and the legacy controller runs a caller-supplied check
 * before opening.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Performance.Collections;
using Microsoft.Performance.Events;
using Microsoft.Performance.SDK;
using Microsoft.Performance.SDK.Processing;
using Microsoft.Performance.SDK.Runtime;
using Microsoft.Performance.Shell;
using Microsoft.Performance.Shell.Bridge;
using Microsoft.Performance.Shell.CommandLines;
using Microsoft.Performance.Shell.TraceLoading;
using XPerfCustomDataExtensions;

namespace Microsoft.Performance.Exporter
{
    /// <summary>
    /// Options that only OpenAsync acts on; a null context, or TolerateLostEvents left false, adds
    /// nothing to any trace's options.
    /// </summary>
    public sealed class XPerfSpecificExportContext
    {
        /// <summary>
        ///     Process XPerf traces even when they lost events.
        /// </summary>
        public bool TolerateLostEvents { get; set; }
    }

    /// <summary>
    /// Bundles what DoExportAsync needs; XPerf is set separately and may stay null.
    /// </summary>
    public sealed class ExportContext
    {
        public ExportContext( WpaExporterController controller, IEnumerable<ExportData> exportDatas, ExportOutputOptions outputOptions )
        {
            this.Controller = controller;
            this.ExportDatas = exportDatas;
            this.OutputOptions = outputOptions;
        }

        public WpaExporterController Controller { get; }

        public IEnumerable<ExportData> ExportDatas { get; }

        public ExportOutputOptions OutputOptions { get; }

        public XPerfSpecificExportContext XPerf { get; set; }
    }

    public static class ExportFacade
    {
        /// <summary>
        ///     Opens the controller's traces, then writes each export data's tables.
        /// </summary>
        public static async Task DoExportAsync( ExportContext context )
        {
            // All traces are opened before any table is exported, because Export looks processors
            // up in the map that OpenAsync fills; a failure here stops the export before any file
            // is written.
            await context.Controller.OpenAsync( context.XPerf );
            foreach( var exportData in context.ExportDatas )
            {
                // Export data run in the given order, and all of them share the processors opened
                // above.
                exportData.Export( context.Controller, context.OutputOptions );
            }
        }
    }

    /// <summary>
    ///     Opens traces through the processing source that supports each, and builds their tables.
    /// </summary>
    public class WpaExporterController
    {
        private readonly PluginLoader pluginLoader;
        /// <summary>
        /// Source and processor of each opened trace, filled by OpenAsync; indexing it with a trace
        /// that was never opened throws KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<DataSourceWithOptions, (ProcessingSourceReference Source, ICustomDataProcessor Processor)> opened =
            new Dictionary<DataSourceWithOptions, (ProcessingSourceReference, ICustomDataProcessor)>();
        /// <summary>
        /// Empty until SetDataSourcesToLoad is called; with no traces set, OpenAsync opens nothing.
        /// </summary>
        private ControllerTraceItemWithTables[] dataSources = Array.Empty<ControllerTraceItemWithTables>();

        public WpaExporterController( PluginLoader pluginLoader )
        {
            this.pluginLoader = pluginLoader;
        }

        /// <summary>
        /// Counts every trace set to load, not just those of one export data; SysConfigExportData
        /// uses it to decide whether file names carry the trace name.
        /// </summary>
        internal int DataSourceCount => this.dataSources.Length;

        public void SetDataSourcesToLoad( IEnumerable<ControllerTraceItemWithTables> dataSources )
        {
            // Taken to an array so the sequence is enumerated once, at this call.
            this.dataSources = dataSources.ToArray();
        }

        public Task ShutdownAsync()
        {
            // Drops the opened processors, so later BuildTable or GetVisibleDomain calls for any
            // trace throw.
            this.opened.Clear();
            return Task.CompletedTask;
        }

        /// <summary>
        /// Traces are processed one after another in the order set; the first failure ends the
        /// loop, and the traces opened before it stay in the map.
        /// </summary>
        internal virtual async Task OpenAsync( XPerfSpecificExportContext xperf )
        {
            foreach( var dataSource in this.dataSources.Select( x => x.DataSource ) )
            {
                var source = this.FindProcessingSource( dataSource );
                var options = dataSource.ProcessorOptions;
                // The option is added only when it is requested and the source lists it among its
                // command-line options, so a source that doesn't declare it never receives it.
                if( xperf?.TolerateLostEvents == true
                    && source.Instance.CommandLineOptions.Any( x => x.Id.Equals( XPerfOptions.Ids.TolerateLostEvents ) ) )
                {
                    options = options.Concat( new OptionInstance( XPerfOptions.Ids.TolerateLostEvents ) );
                }

                var processor = source.Instance.CreateProcessor( dataSource.DataSource, options );
                try
                {
                    // Processing can't be cancelled from here.
                    await processor.ProcessAsync( CancellationToken.None );
                }
                catch( Exception ex )
                {
                    // Whatever the processor throws becomes a user error naming the trace; only
                    // the original message is carried over.
                    throw new ExporterException( ErrorType.UserError, $"Unable to process {dataSource}: {ex.Message}" );
                }

                // Assignment rather than Add, so a trace equal to an earlier one is processed
                // again and its newer processor replaces the older one.
                this.opened[dataSource] = (source, processor);
            }
        }

        /// <summary>
        /// The first supporting source in the loader's order is chosen, even when later sources
        /// support the trace too.
        /// </summary>
        private ProcessingSourceReference FindProcessingSource( DataSourceWithOptions dataSource ) =>
            this.pluginLoader.ProcessingSources.FirstOrDefault( x => x.Instance.IsDataSourceSupported( dataSource.DataSource ) )
                ?? throw new ExporterException( ErrorType.UserError, $"No processing source supports {dataSource}." );

        /// <summary>
        ///     Builds the table of an opened trace with this visible domain (the trace's time range when null);
        ///     null when its processing source has no such table.
        /// </summary>
        internal (TableDescriptor Descriptor, TableBuilder Table)? BuildTable( DataSourceWithOptions dataSource, Guid table, TimeRange? visibleDomain )
        {
            // Throws if the trace was not opened.
            var (source, processor) = this.opened[dataSource];
            // The Guid is matched only among this source's tables; an unknown Guid returns null
            // and leaves the decision to the caller.
            var descriptor = source.Instance.DataTables.FirstOrDefault( x => x.Guid == table );
            if( descriptor == null )
            {
                return null;
            }

            // A null domain means the whole trace; SysConfigExportData always passes null.
            var builder = new TableBuilder( visibleDomain ?? processor.TraceTimeRange );
            processor.BuildTable( descriptor, builder );
            return (descriptor, builder);
        }

        /// <summary>
        ///     The zoom of the trace's -range, -marks or -region (a region of <paramref name="regionsPath"/>), else its time range.
        /// </summary>
        internal TimeRange GetVisibleDomain( DataSourceWithOptions dataSource, string regionsPath )
        {
            // The trace must have been opened, since this indexes the map directly.
            var processor = this.opened[dataSource].Processor;
            var options = dataSource.ExtensionOptions;
            // -range takes precedence over -marks and -region; its two values are parsed as start
            // and end.
            if( options.TryGetValue( CommandLine.MainOptions.Ids.Range, out var range ) )
            {
                return new TimeRange( ParsingUtils.ParseTime( range[0] ), ParsingUtils.ParseTime( range[1] ) );
            }

            var hasMarks = options.TryGetValue( CommandLine.MainOptions.Ids.Marks, out var marks );
            var hasRegion = options.TryGetValue( CommandLine.MainOptions.Ids.Region, out var region );
            // With no zoom option at all, the whole trace time range is used.
            if( !hasMarks && !hasRegion )
            {
                return processor.TraceTimeRange;
            }

            // Marks and regions need the processor to implement IXPerfTimeline; other processors
            // only support -range or no zoom.
            var timeline = processor as IXPerfTimeline
                ?? throw new ExporterException( ErrorType.UserError, $"{dataSource} can't be zoomed to marks or regions." );
            // -marks takes precedence over -region. The start mark is searched from
            // Timestamp.MinValue, and the end mark is then searched with the start's timestamp
            // passed as the lower bound.
            if( hasMarks )
            {
                var start = timeline.FindMark( marks[0], Timestamp.MinValue )
                    ?? throw new ExporterException( ErrorType.UserError, $"{dataSource} has no mark `{marks[0]}'." );
                return new TimeRange( start, timeline.FindMark( marks[1], start )
                    ?? throw new ExporterException( ErrorType.UserError, $"{dataSource} has no mark `{marks[1]}' after `{marks[0]}'." ) );
            }

            // The regions file is loaded again on each call. A missing path, an unreadable file or
            // bad XML becomes a user error naming the region, while the ExporterException for an
            // unknown region is not among the filtered types and passes through unchanged.
            XElement definition;
            try
            {
                definition = XDocument.Load( regionsPath ?? throw new IOException( "The profile names no regions file." ) )
                    .Descendants( "Region" ).FirstOrDefault( x => (string)x.Attribute( "Name" ) == region[0] )
                    ?? throw new ExporterException( ErrorType.UserError, $"{regionsPath} has no region `{region[0]}'." );
            }
            catch( Exception ex ) when( ex is IOException || ex is XmlException || ex is UnauthorizedAccessException )
            {
                throw new ExporterException( ErrorType.UserError, $"-region {region[0]}: {ex.Message}" );
            }

            // Reads the region's Start or Stop child, which needs a Guid Provider and a ushort Id.
            // If the element is missing, Guid.TryParse fails first, so element.Attribute is never
            // reached on null.
            Timestamp? Find( string name, Timestamp notBefore )
            {
                var element = definition.Element( name );
                if( !Guid.TryParse( (string)element?.Attribute( "Provider" ), out var provider ) || !ushort.TryParse( (string)element.Attribute( "Id" ), out var id ) )
                {
                    throw new ExporterException( ErrorType.UserError, $"Region `{region[0]}' has no {name} with a Provider and an Id." );
                }

                return timeline.FindEvent( provider, id, notBefore );
            }

            // The stop event is searched with regionStart as the notBefore argument, so the range
            // always begins at the start event that was found.
            var regionStart = Find( "Start", Timestamp.MinValue )
                ?? throw new ExporterException( ErrorType.UserError, $"{dataSource} has no start event of region `{region[0]}'." );
            return new TimeRange( regionStart, Find( "Stop", regionStart )
                ?? throw new ExporterException( ErrorType.UserError, $"{dataSource} has no stop event of region `{region[0]}' after its start." ) );
        }
    }

    public sealed class LegacyWpaExporterController : WpaExporterController
    {
        /// <summary>
        /// Null means no check is made before opening.
        /// </summary>
        private Func<WpaApplication, bool> postInitOptionParsing;

        public LegacyWpaExporterController( PluginLoader pluginLoader )
            : base( pluginLoader )
        {
        }

        /// <summary>
        ///     A last say on the options once the application is up, before the traces are opened.
        /// </summary>
        public void SetPostInitOptionParsingFunc( Func<WpaApplication, bool> postInitOptionParsing )
        {
            this.postInitOptionParsing = postInitOptionParsing;
        }

        internal override Task OpenAsync( XPerfSpecificExportContext xperf )
        {
            // A new WpaApplication is built for each call; a false result refuses the options with
            // a command-line error before any trace is opened.
            if( this.postInitOptionParsing != null && !this.postInitOptionParsing( new WpaApplication() ) )
            {
                throw new ExporterException( ErrorType.CommandLineError, "The options were refused." );
            }

            return base.OpenAsync( xperf );
        }
    }

    /// <summary>
    ///     Receives a table from its processing source; gives each column's cells as text.
    /// </summary>
    internal sealed class TableBuilder : ITableBuilder, ITableBuilderWithRowCount
    {
        /// <summary>
        /// Given to every domain-sensitive projection as its columns are added.
        /// </summary>
        private readonly TimeRange visibleDomain;

        public TableBuilder( TimeRange visibleDomain )
        {
            this.visibleDomain = visibleDomain;
        }

        /// <summary>
        /// Rows are later written for indexes 0 through RowCount - 1.
        /// </summary>
        public int RowCount { get; private set; }

        /// <summary>
        /// Kept in the order the processor adds columns; each cell function runs only when its row
        /// is written.
        /// </summary>
        public List<(ColumnConfiguration Configuration, Func<int, string> Cell)> Columns { get; } =
            new List<(ColumnConfiguration, Func<int, string>)>();

        /// <summary>
        /// The processor is expected to call this before adding columns; writing uses whatever
        /// value is set.
        /// </summary>
        public ITableBuilderWithRowCount SetRowCount( int rowCount )
        {
            this.RowCount = rowCount;
            return this;
        }

        public ITableBuilderWithRowCount AddColumn<T>( ColumnConfiguration column, IProjection<int, T> projection )
        {
            ( projection as IVisibleDomainSensitiveProjection )?.NotifyVisibleDomainChanged( this.visibleDomain );
            // Domain-sensitive projections are told the visible domain before the column is kept.
            // Values are formatted with the invariant culture, so numbers and dates don't depend
            // on the machine's locale, and a null result becomes an empty string.
            this.Columns.Add( (column, i => Convert.ToString( projection[i], CultureInfo.InvariantCulture ) ?? string.Empty) );
            return this;
        }

        /// <summary>
        ///     A collection-valued column, such as a stack: its elements, outermost first, joined by '/'.
        /// </summary>
        public ITableBuilderWithRowCount AddHierarchicalColumn<T>(
            ColumnConfiguration column,
            IProjection<int, T> projection,
            ICollectionAccessProvider<T, string> collectionProvider )
        {
            ( projection as IVisibleDomainSensitiveProjection )?.NotifyVisibleDomainChanged( this.visibleDomain );
            this.Columns.Add( (column, i =>
            {
                var collection = projection[i];
                // Elements are joined in index order, so three elements a, b, c give "a/b/c" and
                // an empty collection gives an empty string.
                return string.Join( "/", Enumerable.Range( 0, collectionProvider.GetCount( collection ) ).Select( x => collectionProvider.GetValue( collection, x ) ) );
            }) );
            return this;
        }
    }
}
