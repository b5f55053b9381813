/*
 * Turns the arguments of the older exporter command line into export settings and, when they all
 * check out, exports tables from traces through a controller; otherwise it prints usage text.
 * RunLegacyAsync reads one option at a time, and nearly every step is skipped once the shared
 * helpMode flag is set, so the first failure leads to help output and exit code 1, or 0 when help
 * was asked for. On success it builds a set of summary tables for each data source, adds the
 * shared processor options and hands everything to ExportFacade.DoExportAsync.
 * CheckAndCreateOutputFolder checks the output folder while the options are read. ShowLegacyHelp
 * writes the usage text to the console, with extra lines when WpaApplication.IsInternalBuild is
 * true.
 */
namespace Microsoft.Performance.Analyzer
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using Microsoft.Performance.SDK.Processing;
    using Microsoft.Performance.SDK.Runtime;
    using Microsoft.Performance.Shell;
    using Microsoft.Performance.Shell.Bridge;
    using Microsoft.Performance.Shell.CommandLines;
    using Microsoft.Performance.Shell.TraceLoading;
    using Microsoft.Performance.Exporter;
    using Microsoft.Performance.Exporter.Config;
    using Microsoft.Performance.Collections;
    using Microsoft.Performance.Events;

    /// <summary>
    ///     Support for the old command line format.
    /// </summary>
    /// <remarks>
    ///     This code path is being kept around for backwards compatibility. It
    ///     is expected to be removed in later versions.
    /// </remarks>
    public sealed class LegacyProgram
    {
        /// <summary>
        ///     Runs WPAExporter.exe in legacy mode.
        /// </summary>
        public async Task<int> RunLegacyAsync(PluginLoader pluginLoader, ProcessingSourceReference xperf, string[] args)
        {
            // Starts out empty rather than null, so the later Any and Where calls always have a
            // sequence to work on once parsing succeeds.
            OptionInstance[] optionInstances = System.Array.Empty<OptionInstance>();

            bool helpMode = false;
            bool helpRequested = false;
            // Set whenever a specific error has already been logged, so the generic
            // CommandLineError event at the end is only written when no more precise message
            // exists.
            bool CommandLineErrorEventWritten = false;

            var traces = System.Array.Empty<DataSourceWithOptions>();

            // An empty argument list counts as an explicit request for help, so the method ends
            // with exit code 0 rather than the error code 1.
            if( args.Length == 0 )
            {
                helpMode = true;
                helpRequested = true;
            }
            else
            {
                // The null-conditional ToArray keeps a null parse result as null, and the check
                // below reads that null as an unparsable command line.
                optionInstances = ( new CommandLineParser( WpaExporterOptions.GetLegacy() ) ).Parse( args, true, false )?.ToArray();

                if( optionInstances == null )
                {
                    helpMode = true;
                }
            }

            if( !helpMode )
            {
                // A help option overrides every other option; helpRequested later selects exit
                // code 0 instead of 1.
                helpRequested = optionInstances.Any( oi => oi.Id == CommandLine.MainOptions.Ids.Help );
                helpMode = helpRequested;
            }

            if( !helpMode )
            {
                // Each input-file option instance gives one string array holding that option's
                // arguments, so several inputs stay separate for the parser below.
                string[][] inputFileUrisWithOptions = optionInstances.Where( oi => oi.Id == CommandLine.MainOptions.Ids.InputFile ).Select( oi => oi.Arguments.ToArray() ).ToArray();

                // Parsing runs only when at least one input was given; with none, traces stays
                // empty and the profile step later decides whether anything can be exported.
                if( inputFileUrisWithOptions.Any() && !ParsingUtils.TryParseUrisOrPathsWithOptions( xperf, true, inputFileUrisWithOptions, out traces ) )
                {
                    helpMode = true;
                }
            }

            var unifiedTrace = System.Array.Empty<DataSourceWithOptions>();

            if( !helpMode )
            {
                // Currently there's only one unified trace... but perhaps later versions allow more traces.
                string[][] unifiedInputFileUrisWithOptions = optionInstances.Where( oi => oi.Id == CommandLine.MainOptions.Ids.Unified ).Select( oi => oi.Arguments.ToArray() ).ToArray();

                // Only the first unified option instance is passed on; any later unified instances
                // are not read here.
                if( unifiedInputFileUrisWithOptions.Any() && !ParsingUtils.TryParseUnifiedUrisOrPathsWithOptions( xperf, true, unifiedInputFileUrisWithOptions[0], out unifiedTrace ) )
                {
                    helpMode = true;
                }
            }

            var exportConfig = string.Empty;

            if( !helpMode )
            {
                if( optionInstances.Any( oi => oi.Id == WpaExporterOptions.Ids.ExporterConfig ) )
                {
                    // Single throws unless the option holds exactly one argument, and
                    // FirstOrDefault keeps the first value when the option is repeated.
                    exportConfig = optionInstances.Where( oi => oi.Id == WpaExporterOptions.Ids.ExporterConfig ).Select( oi => oi.Arguments.Single() ).FirstOrDefault();

                    if( string.IsNullOrWhiteSpace( exportConfig ) )
                    {
                        helpMode = true;
                    }
                }
            }

            var profiles = System.Array.Empty<string>();

            if( !helpMode )
            {
                if( optionInstances.Where( oi => oi.Id == CommandLine.MainOptions.Ids.Profile ).Any() )
                {
                    // Every profile option is kept in command-line order, so each becomes its own
                    // export; one blank path sends the whole run to help.
                    profiles = optionInstances.Where( oi => oi.Id == CommandLine.MainOptions.Ids.Profile ).Select( oi => oi.Arguments.Single() ).ToArray();

                    if( profiles.Any( path => string.IsNullOrWhiteSpace( path ) ) )
                    {
                        helpMode = true;
                    }
                }
            }

            // The default output folder is the working directory as it is when the arguments are
            // read.
            var outputFolder = Directory.GetCurrentDirectory();

            if( !helpMode )
            {
                if( optionInstances.Any( oi => oi.Id == WpaExporterOptions.Ids.OutputFolder ) )
                {
                    outputFolder = optionInstances.Where( oi => oi.Id == WpaExporterOptions.Ids.OutputFolder ).Select( oi => oi.Arguments.Single() ).FirstOrDefault();

                    if( string.IsNullOrWhiteSpace( outputFolder ) )
                    {
                        helpMode = true;
                    }

                    // The folder is created while the options are read, before any trace is
                    // opened, so a folder that cannot be created stops the run early.
                    if( !CheckAndCreateOutputFolder( outputFolder ) )
                    {
                        helpMode = true;
                    }
                }
            }

            var outputFormat = OutputFormat.Csv;

            if( !helpMode )
            {
                if( optionInstances.Any( oi => oi.Id == WpaExporterOptions.Ids.OutputFormat ) )
                {
                    string format = optionInstances.Where( oi => oi.Id == WpaExporterOptions.Ids.OutputFormat ).Select( oi => oi.Arguments.Single() ).FirstOrDefault();

                    // The comparison ignores case, so "CSV", "csv" and "Xml" are all accepted.
                    if( format.Equals( "csv", StringComparison.OrdinalIgnoreCase ) )
                    {
                        outputFormat = OutputFormat.Csv;
                    }
                    else if( format.Equals( "xml", StringComparison.OrdinalIgnoreCase ) )
                    {
                        outputFormat = OutputFormat.Xml;
                    }
                    else
                    {
                        WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.CommandLineError, $"Unknown output format {format}" );
                        helpMode = true;
                        CommandLineErrorEventWritten = true;
                    }
                }
            }

            var columnDelimiter = string.Empty;
            // The comma is the default separator; columnDelimiter only holds the raw text until it
            // is turned into a single character below.
            var outputColumnDelimiterChar = ',';

            if( !helpMode )
            {
                if( optionInstances.Any( oi => oi.Id == WpaExporterOptions.Ids.Delimiter ) )
                {
                    columnDelimiter = optionInstances.Where( oi => oi.Id == WpaExporterOptions.Ids.Delimiter )
                                                     .Select( oi => oi.Arguments.Single() ).FirstOrDefault();

                    if( string.IsNullOrWhiteSpace( columnDelimiter ) )
                    {
                        helpMode = true;
                    }
                    else
                    {
                        outputColumnDelimiterChar = ExporterUtil.ParseColumnDelimiter( columnDelimiter, false );

                        // A '\0' result from ParseColumnDelimiter is treated as a delimiter that
                        // could not be turned into a character.
                        if( outputColumnDelimiterChar == '\0' )
                        {
                            helpMode = true;
                        }
                    }
                }
            }

            var prefix = String.Empty;

            if( !helpMode )
            {
                if( optionInstances.Any( oi => oi.Id == WpaExporterOptions.Ids.Prefix ) )
                {
                    prefix = optionInstances.Where( oi => oi.Id == WpaExporterOptions.Ids.Prefix )
                                            .Select( oi => oi.Arguments.Single() ).FirstOrDefault();
                    if( string.IsNullOrWhiteSpace( prefix ) )
                    {
                        helpMode = true;
                    }
                }
            }

            var symbols = false;

            if( !helpMode )
            {
                // These flags only record whether the option is present; later they are added as
                // processor options to every corpus data source.
                symbols = optionInstances.Any( oi => oi.Id.Equals( XPerfCustomDataExtensions.XPerfOptions.Ids.Symbols ) );
            }

            var symcacheOnly = false;

            if( !helpMode )
            {
                symcacheOnly = optionInstances.Any( oi => oi.Id.Equals( XPerfCustomDataExtensions.XPerfOptions.Ids.SymbolsCacheOnly ) );
            }

            var loadIntervalXmls = false;

            if( !helpMode )
            {
                loadIntervalXmls = optionInstances.Any( oi => oi.Id.Equals( XPerfCustomDataExtensions.XPerfOptions.Ids.IntervalsXmlManifestFiles ) );
            }

            var loadPerfTrackManifest = false;

            if( !helpMode )
            {
                loadPerfTrackManifest = optionInstances.Any( oi => oi.Id.Equals( XPerfCustomDataExtensions.XPerfOptions.Ids.PerfTrackManifestFiles ) );
            }

            var unifiedMetadata = false;

            if( !helpMode )
            {
                // Mirrors whether the unified option was given; later it adds
                // EnableUnifiedMetadata to the data sources of every export.
                unifiedMetadata = optionInstances.Any( oi => oi.Id == CommandLine.MainOptions.Ids.Unified );
            }

            var corpusDataSources = System.Array.Empty<DataSourceWithOptions>();

            // Collects one entry for each system-configuration request and one for each profile;
            // the addProfile lambda below also adds to it.
            var dataToExport = new List<ExportData>();

            if( !helpMode )
            {
                if( optionInstances.Any( oi => oi.Id == WpaExporterOptions.Ids.MetadataTables ) )
                {
                    // Only the first metadata-tables option is read, and its arguments are the
                    // table names to export.
                    IEnumerable<string> metadataTableNames = optionInstances.First( oi => oi.Id == WpaExporterOptions.Ids.MetadataTables ).Arguments;

                    if( metadataTableNames.Any( name => string.IsNullOrWhiteSpace( name ) ) )
                    {
                        helpMode = true;
                    }

                    // The system-configuration export is tied to the traces parsed from the
                    // input-file options.
                    dataToExport.Add( new SysConfigExportData( pluginLoader.ProcessingSources, traces, metadataTableNames.ToArray() ) );
                }
            }

            // Captures helpMode, CommandLineErrorEventWritten and dataToExport. A profile that the
            // ProfileExportData constructor rejects is logged as BadProfile and switches the run
            // to help. The false result lets both callers stop at the first bad profile.
            Func<string, DataSourceWithOptions[], bool> addProfile = ( string profilePath, DataSourceWithOptions[] traceOptions ) =>
            {
                try
                {
                    dataToExport.Add( new ProfileExportData( profilePath, traceOptions ) );
                    return true;
                }
                catch( Exception ex )
                {
                    WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.BadProfile, string.Format( CultureInfo.InvariantCulture, "Profile ({0}) cannot be parsed:\n{1}\n", profilePath, ex.Message ) );
                    helpMode = true;
                    CommandLineErrorEventWritten = true;
                    return false;
                }
            };

            // A configuration file and direct trace or profile options cannot be combined; when a
            // configuration file is given, the traces and profiles come from it.
            if( !String.IsNullOrWhiteSpace( exportConfig ) )
            {
                if( traces.Any() || unifiedTrace.Any() || profiles.Any() )
                {
                    WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.CommandLineError, "Either a configuration file or a trace/profile combination may be specified, but not both" );
                    helpMode = true;
                    CommandLineErrorEventWritten = true;
                }

                Tuple<string, DataSourceWithOptions[]>[] profilesAndSourceOptions = null;
                try
                {
                    // The loader gets a lookup holding only the xperf source, keyed by name with
                    // case ignored; each FilesByProfile entry pairs a profile path with the data
                    // sources it should open.
                    profilesAndSourceOptions = ExporterConfig
                    .Load( new Dictionary<string, ProcessingSourceReference>( StringComparer.OrdinalIgnoreCase ) { [xperf.Name] = xperf }, exportConfig )
                    .FilesByProfile
                    .Select( x => Tuple.Create( x.ProfilePath, x.DataSourcesToOpen.ToArray() ) )
                    .ToArray();

                    // All data sources of all profiles are flattened into one list, which later
                    // decides which traces the controller loads.
                    corpusDataSources = profilesAndSourceOptions
                        .SelectMany( x => x.Item2 )
                        .ToArray();

                    // Each data source whose extension options include the metadata-tables id gets
                    // its own system-configuration export that covers only that source.
                    dataToExport.AddRange( corpusDataSources
                        .Where( x => x.ExtensionOptions.ContainsKey( WpaExporterOptions.Ids.MetadataTables ) )
                        .Select( x => new SysConfigExportData( pluginLoader.ProcessingSources, x.AsEnumerableSingleton(), x.ExtensionOptions[WpaExporterOptions.Ids.MetadataTables] ) ) );
                }
                catch( ExporterException ex )
                {
                    // Only ExporterException is caught here, and its own ErrorType is logged in
                    // place of a generic command-line error.
                    WpaEvents.Log.LogErrorAndWriteToConsole( ex.ErrorType, ex.Message );
                    helpMode = true;
                    CommandLineErrorEventWritten = true;
                }

                // Stays null when loading the configuration failed, so no profiles are added in
                // that case.
                if( profilesAndSourceOptions != null )
                {
                    foreach( Tuple<string, DataSourceWithOptions[]> profileAndSourceOptions in profilesAndSourceOptions )
                    {
                        // Profile paths are made absolute against the working directory before
                        // being parsed.
                        var profilePath = Path.GetFullPath( profileAndSourceOptions.Item1 );

                        if( !addProfile.Invoke( profilePath, profileAndSourceOptions.Item2 ) )
                        {
                            break;
                        }
                    }
                }
            }
            else
            {
                // Regular and unified inputs cannot be used together; this is checked only when no
                // configuration file was given.
                if( traces.Any() && unifiedTrace.Any() )
                {
                    WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.CommandLineError, "Unified may not be combined with regular trace input. You must use either -i or -u exclusively." );
                    helpMode = true;
                    CommandLineErrorEventWritten = true;
                }

                // Regular traces win over the unified trace; with neither present there is nothing
                // to open, so the run switches to help.
                DataSourceWithOptions[] useTraces = traces.Any() ? traces : unifiedTrace.Any() ? unifiedTrace : null;

                if( useTraces != null )
                {
                    corpusDataSources = useTraces;
                    foreach( string profile in profiles )
                    {
                        var profilePath = Path.GetFullPath( profile );

                        if( !addProfile.Invoke( profilePath, useTraces ) )
                        {
                            break;
                        }
                    }
                }
                else
                {
                    helpMode = true;
                }
            }

            if( !helpMode )
            {
                // For example, a trace given with no profile and no system-configuration tables
                // ends here with "No data to export was specified".
                if( !dataToExport.Any() )
                {
                    helpMode = true;
                    WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.CommandLineError, "No data to export was specified" );
                }
            }

            if( helpMode )
            {
                if( !CommandLineErrorEventWritten )
                {
                    // A generic event with an empty message is logged only when no specific error
                    // was written earlier.
                    WpaEvents.Log.LogError( ErrorType.CommandLineError, string.Empty );
                }
                ShowLegacyHelp();
                // Exit code 0 means help was asked for or there were no arguments; 1 means the
                // command line was rejected.
                return helpRequested ? 0 : 1;
            }

            Func<WpaApplication, bool> WpaApplicationPreOpen = ( wpaApplication ) =>
            {
                if( optionInstances == null )
                {
                    return false;
                }
                return true;
            };

            // The controller is built from the plugin loader, then given the pre-open callback and
            // data sources before the export starts.
            var controller = new LegacyWpaExporterController( pluginLoader );

            var controllerDataSources = new List<ControllerTraceItemWithTables>();

            // Maps each data source to the set of summary table Guids to load for it; the HashSet
            // merges tables that several exports ask for.
            var traceToSummaryTables = new Dictionary<DataSourceWithOptions, ISet<Guid>>();

            foreach( DataSourceWithOptions corpusDataSource in corpusDataSources )
            {
                // Every corpus source starts with an empty set, so each export's
                // TryAddSummaryTables and the loop below find an entry for it.
                if( !traceToSummaryTables.TryGetValue( corpusDataSource, out ISet<Guid> summaryTables ) )
                {
                    summaryTables = new HashSet<Guid>();
                    traceToSummaryTables[corpusDataSource] = summaryTables;
                }
            }

            foreach( ExportData export in dataToExport )
            {
                // A failure here returns exit code 2 without showing help, which keeps it apart
                // from command-line errors (1).
                if( !export.TryAddSummaryTables( traceToSummaryTables ) )
                {
                    return 2;
                }

                if( unifiedMetadata )
                {
                    foreach( DataSourceWithOptions corpusDataSource in export.DataSourcesWithOptions )
                    {
                        // UpdateProcessorOptions gets the existing options plus one more instance,
                        // which enables unified metadata for this export's data sources.
                        corpusDataSource.UpdateProcessorOptions( corpusDataSource.ProcessorOptions.Concat( new OptionInstance( XPerfCustomDataExtensions.XPerfOptions.Ids.EnableUnifiedMetadata ) ) );
                    }
                }
            }

            foreach( DataSourceWithOptions corpusDataSource in corpusDataSources )
            {
                if( !traceToSummaryTables.TryGetValue( corpusDataSource, out ISet<Guid> summaryTablesForTrace ) )
                {
                    // Guards the rule set up by the seeding loop above: every corpus source has a
                    // summary-table set.
                    throw new InvalidOperationException( $"tracePath must be contained within {nameof( traceToSummaryTables )}" );
                }

                // Each enabled flag appends one more option instance to the source's current
                // processor options, in the order symbols, symbol cache only, PerfTrack manifests,
                // then intervals XML.
                if( symbols )
                {
                    corpusDataSource.UpdateProcessorOptions( corpusDataSource.ProcessorOptions.Concat( new OptionInstance( XPerfCustomDataExtensions.XPerfOptions.Ids.Symbols ) ) );
                }

                if( symcacheOnly )
                {
                    corpusDataSource.UpdateProcessorOptions( corpusDataSource.ProcessorOptions.Concat( new OptionInstance( XPerfCustomDataExtensions.XPerfOptions.Ids.SymbolsCacheOnly ) ) );
                }

                if( loadPerfTrackManifest )
                {
                    corpusDataSource.UpdateProcessorOptions( corpusDataSource.ProcessorOptions.Concat( new OptionInstance( XPerfCustomDataExtensions.XPerfOptions.Ids.PerfTrackManifestFiles ) ) );
                }

                if( loadIntervalXmls )
                {
                    corpusDataSource.UpdateProcessorOptions( corpusDataSource.ProcessorOptions.Concat( new OptionInstance( XPerfCustomDataExtensions.XPerfOptions.Ids.IntervalsXmlManifestFiles ) ) );
                }

                // ToArray copies the gathered table ids, so each controller item gets a fixed list
                // for its trace.
                controllerDataSources.Add(
                    new ControllerTraceItemWithTables( corpusDataSource, summaryTablesForTrace.ToArray() )
                );
            }

            controller.SetPostInitOptionParsingFunc( WpaApplicationPreOpen );
            controller.SetDataSourcesToLoad( controllerDataSources );

            ExportOutputOptions outputOptions;
            // Only CSV output carries the delimiter; the XML options get only the prefix, folder
            // and format set below.
            if( outputFormat == OutputFormat.Csv )
            {
                outputOptions = new CsvOutputOptions
                {
                    Delimiter = outputColumnDelimiterChar,
                };
            }
            else if( outputFormat == OutputFormat.Xml )
            {
                outputOptions = new XmlOutputOptions();
            }
            else
            {
                // Any output format other than CSV or XML is not handled and throws.
                throw new Exception( $"Unhandled output option `{outputFormat}'" );
            }

            outputOptions.Prefix = prefix;
            outputOptions.OutputDirectory = outputFolder;
            outputOptions.OutputFormat = outputFormat;

            // Lost events are tolerated exactly when PerfTrack manifests are loaded.
            await ExportFacade.DoExportAsync( new ExportContext(
                controller,
                dataToExport,
                outputOptions
            )
            {
                XPerf = new XPerfSpecificExportContext()
                {
                    TolerateLostEvents = loadPerfTrackManifest,
                },
            } );

            // Exit code 0 after the export task finishes.
            return 0;
        }

        /// <summary>
        /// Returns true when the folder already exists or was created; CreateDirectory also creates
        /// any missing parent folders. A creation failure is logged as FileSystemFailure and
        /// returns false, which the caller treats as a command-line error.
        /// </summary>
        private static bool CheckAndCreateOutputFolder( string outputFolder )
        {
            if( !Directory.Exists( outputFolder ) )
            {
                try
                {
                    Directory.CreateDirectory( outputFolder );
                }
                catch( Exception ex )
                {
                    WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.FileSystemFailure, string.Format( CultureInfo.InvariantCulture, "Failed to create output folder '{0}' \n {1}", outputFolder, ex.Message ) );
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Shows legacy help.
        /// </summary>
        public static void ShowLegacyHelp()
        {
            // The usage text is built up in one StringBuilder and written to the console in a
            // single call at the end.
            var stringBuilder = new StringBuilder()
                .AppendLine( "Usage:" )
                .AppendLine()
                .AppendLine( "    wpaexporter.exe <<[-i] <trace.etl> [trace specific options]> -profile profile.wpaProfile> ... [general options] " )
                .AppendLine( "    wpaexporter.exe -exporterconfig <config_file> [general options] " );

            // Internal builds also list the unified-trace usage line.
            if( WpaApplication.IsInternalBuild )
            {
                stringBuilder
                    .AppendLine( "    wpaexporter.exe -u <1.etl> <2.etl> [unified trace specific options] -profile profile.wpaProfile [general options]" );
            }
            stringBuilder
                .AppendLine()
                .AppendLine( "    This command line format is being deprecated in order to fully support custom" )
                .AppendLine( "    data sources. Please run `wpaexporter.exe -help' to see the new command line." )
                .AppendLine()
                .AppendLine( "                             -INPUT FILE OPTIONS-" )
                .AppendLine()
                .AppendLine( "    -profile <profile.wpaprofile>    WPA profile containing the tables to export," )
                .AppendLine( "                                     as well as any optional regions XML or stack" )
                .AppendLine( "                                     tags files." )
                .AppendLine( "    -exporterconfig <config_file>    A configuration file describing the traces" )
                .AppendLine( "                                     and profiles to export" )
                .AppendLine()
                .AppendLine( "                           -TRACE SPECIFIC OPTIONS-" )
                .AppendLine()
                .AppendLine( "    -slot <m>         Assigns the trace to profile slot m, where m is an" )
                .AppendLine( "                      integer." )
                .AppendLine( "    -range <T1 T2>    Zoom to time range [T1,T2]. If units are not specified," )
                .AppendLine( "                      then the units are assumed to be nanoseconds." )
                .AppendLine( "                          Example: -range 10s 20s" )
                .AppendLine( "                          Example: -range 5 15" )
                .AppendLine()
                .AppendLine( "    -marks <name1> <name2>    Zoom to the time range which starts at the first" )
                .AppendLine( "                              mark and ends at the second mark." )
                .AppendLine( "    -region <name>    Zoom to the time range defined by a region." );
            // Internal builds add the snapshot-scenario and interval zoom options to the
            // trace-specific section.
            if( WpaApplication.IsInternalBuild )
            {
                stringBuilder
                    .AppendLine( "    -snapshotscenario ...         Zoom time to PerfTrack snapshot scenario" )
                    .AppendLine( "    -interval <interval_name> ... Zoom time to specific interval" )
                    .AppendLine();
            }
            stringBuilder
                .AppendLine();

            // The unified-trace option section appears only in internal builds.
            if( WpaApplication.IsInternalBuild )
            {
                stringBuilder
                    .AppendLine( "                       -UNIFIED TRACE SPECIFIC OPTIONS-" )
                    .AppendLine()
                    .AppendLine( "    -range <T1 T2>    Zoom to time range [T1,T2]. If units are not specified," )
                    .AppendLine( "                      then the units are assumed to be nanoseconds." )
                    .AppendLine( "                          Example: -range 10s 20s" )
                    .AppendLine( "                          Example: -range 5 15" )
                    .AppendLine()
                    .AppendLine( "    -region <name>    Zoom to the time range defined by a region." )
                    .AppendLine();
            }

            stringBuilder
                .AppendLine( "                              -GENERAL OPTIONS-" )
                .AppendLine()
                .AppendLine( "    -delimeter <char>    Character to use as a separator between values in the" )
                .AppendLine( "                         CSV. Defaults to , (comma)" )
                .AppendLine( "    -prefix <prefix>     String to prepend to all the output filenames." )
                .AppendLine( "    -outputfolder <folder>    Folder to which to output the exported tables." )
                .AppendLine( "    -symbols             Enable symbol loading." )
                .AppendLine( "    -symcacheonly        Symbol loading only uses existing symcache files." )
                .AppendLine( "    -sysconfig <table>,...    Export System Configuration tables" )
                .AppendLine( "    -outputformat <format>    Format to use when exporting. Valid values are:" )
                .AppendLine( "                                  CSV (default)" )
                .AppendLine( "                                  XML" );

            // Internal builds also list the intervals-XML and PerfTrack-manifest options.
            if( WpaApplication.IsInternalBuild )
            {
                stringBuilder
                    .AppendLine( "    -intervalsxml <manifest> ...    Load intervals XML" )
                    .AppendLine( "    -ptxml <manifest> ...           Load PerfTrack manifest(s)" );
            }

            stringBuilder
                .AppendLine( "    -tti                 Process the trace even in the presence of time inversions." )
                .AppendLine( "    -tle                 Process the trace even in the presence of lost events." )
                .AppendLine( "    -h, /?               Display help screen." );
            // Console.WriteLine writes the builder's ToString text followed by a line break.
            Console.WriteLine( stringBuilder );
        }
    }
}
