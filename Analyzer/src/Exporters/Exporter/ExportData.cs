/*
 * Export data say what to export and write it. Each one first reports, through
 * TryAddSummaryTables, the table Guids that must be built for each of its traces, then in Export
 * asks the controller to build those tables and passes the chosen columns to the output options
 * through the shared Write helper. ProfileExportData reads tables, columns, presets and slot
 * numbers from a profile XML and gives each trace a slot; a table with a slot is taken only from
 * the trace in that slot. SysConfigExportData finds metadata tables by name among the processing
 * sources that support each trace.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Performance.Events;
using Microsoft.Performance.SDK;
using Microsoft.Performance.SDK.Processing;
using Microsoft.Performance.SDK.Runtime;
using Microsoft.Performance.Shell;
using Microsoft.Performance.Shell.CommandLines;

namespace Microsoft.Performance.Exporter
{
    /// <summary>
    ///     Tables to export from traces.
    /// </summary>
    public abstract class ExportData
    {
        protected ExportData( IEnumerable<DataSourceWithOptions> dataSources )
        {
            // Taken to an array so the traces are fixed at construction.
            this.DataSourcesWithOptions = dataSources.ToArray();
        }

        public IReadOnlyList<DataSourceWithOptions> DataSourcesWithOptions { get; }

        /// <summary>
        ///     Adds the tables to build to the set of each of its traces; false when a trace or table is missing.
        /// </summary>
        public abstract bool TryAddSummaryTables( IDictionary<DataSourceWithOptions, ISet<Guid>> summaryTables );

        internal abstract void Export( WpaExporterController controller, ExportOutputOptions outputOptions );

        /// <summary>
        /// Adds only to traces already in the dictionary, so the caller must seed a set for each
        /// trace. A trace absent from it returns false and adds nothing, while a Guid already in
        /// the set is simply kept once.
        /// </summary>
        protected static bool TryAddSummaryTable( IDictionary<DataSourceWithOptions, ISet<Guid>> summaryTables, DataSourceWithOptions dataSource, Guid table )
        {
            if( !summaryTables.TryGetValue( dataSource, out var tables ) )
            {
                return false;
            }

            tables.Add( table );
            return true;
        }

        /// <summary>
        ///     Writes the columns of a built table, named <c>[&lt;trace&gt;_]&lt;name&gt;</c>.
        /// </summary>
        private protected static void Write(
            ExportOutputOptions outputOptions,
            DataSourceWithOptions dataSource,
            bool nameTrace,
            string name,
            TableDescriptor descriptor,
            TableBuilder table,
            IReadOnlyList<(ColumnConfiguration Configuration, Func<int, string> Cell)> columns )
        {
            // The trace part is the data source's string form without folder or extension; for a
            // source whose string form is traces/boot.etl and a name Disk, the file name is
            // boot_Disk.
            var fileName = ( nameTrace ? Path.GetFileNameWithoutExtension( dataSource.DataSource.ToString() ) + "_" : string.Empty ) + name;
            // The header holds each column's metadata name and the table name is the descriptor's;
            // rows are produced lazily, one string array per row in column order.
            outputOptions.Write(
                fileName,
                descriptor.Name,
                columns.Select( x => x.Configuration.Metadata.Name ).ToArray(),
                Enumerable.Range( 0, table.RowCount ).Select( i => columns.Select( x => x.Cell( i ) ).ToArray() ) );
        }
    }

    /// <summary>
    ///     The tables of a WPA profile.
    /// </summary>
    public sealed class ProfileExportData : ExportData
    {
        private readonly string profilePath;
        private readonly ProfileTable[] tables;
        private readonly string regionsPath;
        /// <summary>
        /// Slot of each trace, set for every trace by the constructor and read by IsFrom.
        /// </summary>
        private readonly Dictionary<DataSourceWithOptions, int> slots = new Dictionary<DataSourceWithOptions, int>();

        /// <exception cref="ExporterException">The profile can't be read.</exception>
        public ProfileExportData( string profilePath, IEnumerable<DataSourceWithOptions> dataSources )
            : base( dataSources )
        {
            this.profilePath = profilePath;
            try
            {
                var profile = XDocument.Load( profilePath );
                // Every Table element anywhere in the profile becomes a ProfileTable, in document
                // order.
                this.tables = profile.Descendants( "Table" ).Select( ProfileTable.Parse ).ToArray();
                var regions = profile.Descendants( "Regions" ).Select( x => (string)x.Attribute( "Path" ) ).FirstOrDefault( x => x != null );
                // The first Regions element with a Path is used, and a relative path is resolved
                // against the profile's folder; a profile at /p/a.wpaProfile with Path r.xml gives
                // /p/r.xml.
                this.regionsPath = regions == null ? null : Path.GetFullPath( regions, Path.GetDirectoryName( Path.GetFullPath( profilePath ) ) );
            }
            catch( Exception ex ) when( ex is IOException || ex is XmlException || ex is FormatException || ex is UnauthorizedAccessException )
            {
                // Only these types become BadProfile; FormatException comes from
                // ProfileTable.Parse, for a missing or bad Guid or a Slot that is not an integer.
                throw new ExporterException( ErrorType.BadProfile, ex.Message );
            }

            // Traces given a slot take it; the others fill the free slots in order.
            foreach( var dataSource in this.DataSourcesWithOptions )
            {
                if( dataSource.ExtensionOptions.TryGetValue( CommandLine.MainOptions.Ids.Slot, out var slot ) )
                {
                    // The slot value must parse as an integer, or int.Parse throws.
                    this.slots[dataSource] = int.Parse( slot[0], CultureInfo.InvariantCulture );
                }
            }

            // Free slots are counted from 1 upward, skipping taken ones. For traces A (no slot), B
            // (-slot 1) and C (no slot), B keeps 1, A gets 2 and C gets 3.
            var next = 1;
            foreach( var dataSource in this.DataSourcesWithOptions.Where( x => !this.slots.ContainsKey( x ) ) )
            {
                while( this.slots.ContainsValue( next ) )
                {
                    next++;
                }

                this.slots[dataSource] = next++;
            }
        }

        /// <summary>
        /// True only if every table was added to every trace it comes from. All stops at the first
        /// false, so tables already added stay in the sets, and a table whose slot no trace holds
        /// adds nothing yet counts as true.
        /// </summary>
        public override bool TryAddSummaryTables( IDictionary<DataSourceWithOptions, ISet<Guid>> summaryTables ) =>
            this.tables.All( x => this.DataSourcesWithOptions.Where( d => this.IsFrom( x, d ) ).All( d => TryAddSummaryTable( summaryTables, d, x.Guid ) ) );

        internal override void Export( WpaExporterController controller, ExportOutputOptions outputOptions )
        {
            foreach( var dataSource in this.DataSourcesWithOptions )
            {
                // The domain is computed on a trace's first matching table and reused for the
                // rest, so a trace with no matching tables never reaches GetVisibleDomain or the
                // regions file.
                TimeRange? visibleDomain = null;
                foreach( var table in this.tables.Where( x => this.IsFrom( x, dataSource ) ) )
                {
                    visibleDomain ??= controller.GetVisibleDomain( dataSource, this.regionsPath );
                    var built = controller.BuildTable( dataSource, table.Guid, visibleDomain );
                    if( built == null )
                    {
                        // A table the trace's source lacks is logged and skipped, and the export
                        // goes on with the next one.
                        WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.BadProfile, $"{dataSource} has no table {table.Guid} of {this.profilePath}; passed over." );
                        continue;
                    }

                    var (descriptor, builder) = built.Value;
                    // A preset is appended to the name, so a CPU Usage table with preset
                    // Utilization is written as CPU Usage_Utilization.
                    var name = table.Preset == null ? descriptor.Name : descriptor.Name + "_" + table.Preset;
                    // File names carry the trace name when this profile has more than one trace.
                    Write( outputOptions, dataSource, this.DataSourcesWithOptions.Count > 1, name, descriptor, builder, table.SelectColumns( descriptor, builder ) );
                }
            }
        }

        public override string ToString() => this.profilePath;

        /// <summary>
        ///     Whether the table comes from the trace: a table with a slot only from the trace in that slot.
        /// </summary>
        private bool IsFrom( ProfileTable table, DataSourceWithOptions dataSource ) =>
            table.Slot == null || this.slots[dataSource] == table.Slot;

        /// <summary>
        /// One Table element of the profile: a required Guid and an optional Preset, Slot and
        /// Column children.
        /// </summary>
        private sealed class ProfileTable
        {
            public Guid Guid { get; private set; }

            public string Preset { get; private set; }

            public int? Slot { get; private set; }

            public (Guid? Guid, string Name)[] Columns { get; private set; }

            /// <summary>
            /// A Column whose Guid is absent or unparsable keeps a null Guid and is matched by name
            /// only.
            /// </summary>
            public static ProfileTable Parse( XElement element ) => new ProfileTable
            {
                Guid = Guid.Parse( (string)element.Attribute( "Guid" ) ?? throw new FormatException( "A Table has no Guid." ) ),
                Preset = (string)element.Attribute( "Preset" ),
                Slot = (int?)element.Attribute( "Slot" ),
                Columns = element.Elements( "Column" )
                    .Select( x => (Guid.TryParse( (string)x.Attribute( "Guid" ), out var guid ) ? guid : (Guid?)null, (string)x.Attribute( "Name" )) )
                    .ToArray(),
            };

            /// <summary>
            ///     The profile's columns in its order, by Guid else by name; with none, those of the preset (the first when none is named).
            /// </summary>
            public List<(ColumnConfiguration Configuration, Func<int, string> Cell)> SelectColumns( TableDescriptor descriptor, TableBuilder table )
            {
                var wanted = this.Columns;
                if( wanted.Length == 0 )
                {
                    // With no Preset named, the descriptor's first prebuilt configuration is used;
                    // a named preset that doesn't exist is a profile error.
                    var preset = descriptor.PrebuiltConfigurations.FirstOrDefault( x => this.Preset == null || x.Name == this.Preset )
                        ?? throw new ExporterException( ErrorType.BadProfile, $"{descriptor.Name} has no preset `{this.Preset}'." );
                    // Preset columns carry no Guid, so they are matched by name only.
                    wanted = preset.Columns.Select( x => ((Guid?)null, x) ).ToArray();
                }

                // For each wanted column, a Guid match wins over a case-insensitive name match. A
                // column found by neither yields a default tuple with a null Configuration, which
                // is filtered out, so it is dropped without a message; a column named twice is
                // written twice.
                return wanted
                    .Select( w => table.Columns.Where( x => x.Configuration.Metadata.Guid == w.Guid )
                        .Concat( table.Columns.Where( x => string.Equals( x.Configuration.Metadata.Name, w.Name, StringComparison.OrdinalIgnoreCase ) ) )
                        .FirstOrDefault() )
                    .Where( x => x.Configuration != null )
                    .ToList();
            }
        }
    }

    /// <summary>
    ///     System configuration (metadata) tables of traces, by name.
    /// </summary>
    public sealed class SysConfigExportData : ExportData
    {
        /// <summary>
        /// Searched in order by FindTable; only sources that support a trace are considered for it.
        /// </summary>
        private readonly ProcessingSourceReference[] processingSources;
        private readonly string[] tableNames;

        /// <param name="tables">Table names, each argument a comma-separated list.</param>
        public SysConfigExportData(
            IEnumerable<ProcessingSourceReference> processingSources,
            IEnumerable<DataSourceWithOptions> dataSources,
            IEnumerable<string> tables )
            : base( dataSources )
        {
            this.processingSources = processingSources.ToArray();
            // Each argument is split on commas, trimmed, and blank entries are dropped; the
            // arguments "A, B" and ",C" give A, B and C.
            this.tableNames = tables.SelectMany( x => x.Split( ',' ) ).Select( x => x.Trim() ).Where( x => x.Length > 0 ).ToArray();
        }

        /// <summary>
        /// Stops at the first name a trace lacks, logging it. A trace absent from the dictionary
        /// also returns false, but nothing is logged for it.
        /// </summary>
        public override bool TryAddSummaryTables( IDictionary<DataSourceWithOptions, ISet<Guid>> summaryTables )
        {
            foreach( var dataSource in this.DataSourcesWithOptions )
            {
                foreach( var name in this.tableNames )
                {
                    var table = this.FindTable( dataSource, name );
                    if( table == null )
                    {
                        WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.UserError, $"`{name}' is no system configuration table of {dataSource}." );
                        return false;
                    }

                    if( !TryAddSummaryTable( summaryTables, dataSource, table.Guid ) )
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        internal override void Export( WpaExporterController controller, ExportOutputOptions outputOptions )
        {
            foreach( var dataSource in this.DataSourcesWithOptions )
            {
                foreach( var name in this.tableNames )
                {
                    // Relies on TryAddSummaryTables having found every name for every trace, since
                    // the table and its built result are used without a null check.
                    var (descriptor, table) = controller.BuildTable( dataSource, this.FindTable( dataSource, name ).Guid, null ).Value;
                    // Every column the processor added is written in its order. Unlike profiles,
                    // whether the trace name is included depends on the controller's count of all
                    // traces.
                    Write( outputOptions, dataSource, controller.DataSourceCount > 1, descriptor.Name, descriptor, table, table.Columns );
                }
            }
        }

        /// <summary>
        /// Metadata tables only, matched case-insensitively; the first match across the supporting
        /// sources, in their order, is returned.
        /// </summary>
        private TableDescriptor FindTable( DataSourceWithOptions dataSource, string name ) =>
            this.processingSources
                .Where( x => x.Instance.IsDataSourceSupported( dataSource.DataSource ) )
                .SelectMany( x => x.Instance.DataTables )
                .FirstOrDefault( x => x.IsMetadataTable && string.Equals( x.Name, name, StringComparison.OrdinalIgnoreCase ) );

        /// <summary>
        /// Lists the table names, then the traces.
        /// </summary>
        public override string ToString() => $"{string.Join( ",", this.tableNames )} of {string.Join( ", ", this.DataSourcesWithOptions )}";
    }
}
