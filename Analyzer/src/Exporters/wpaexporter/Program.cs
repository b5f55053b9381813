/*
 * Runs the WPA exporter: it loads processing-source plugins, checks that the XPerf source is
 * present, then parses the arguments. If parsing succeeds, it turns either an exporter
 * configuration file or a trace/profile command line into ExportData objects, an ExportContext and
 * a controller, and hands them to ExportFacade. If parsing fails, it hands the same arguments to
 * LegacyProgram. The static controller field links the two halves: it is set when the context is
 * built and shut down in MainAsync's finally block. Main maps ExporterException to its error code
 * and any other exception to its HResult.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Performance.Analyzer.Win32;
using Microsoft.Performance.Collections;
using Microsoft.Performance.Events;
using Microsoft.Performance.Exporter;
using Microsoft.Performance.Exporter.Config;
using Microsoft.Performance.SDK.Processing;
using Microsoft.Performance.SDK.Runtime;
using Microsoft.Performance.SDK.Runtime.Discovery;
using Microsoft.Performance.SDK.Runtime.NetCoreApp.Discovery;
using Microsoft.Performance.Shell;
using Microsoft.Performance.Shell.Bridge;
using Microsoft.Performance.Shell.CommandLines;


namespace Microsoft.Performance.Analyzer
{
  public sealed class Program
  {
    #region Internal entry

    /// <summary>
    /// Returns 0 after a successful parse, whether or not an export ran; otherwise it returns the
    /// legacy program's exit code.
    /// </summary>
    public async Task<int> RunAsync( string[] args )
    {
      // Plugins are only loaded here if the loader is not already loaded, so ProcessingSources
      // below reflects whichever load happened first.
      var pluginLoader = new PluginLoader( x => new SandboxPreloadValidator( x, VersionChecker.Create() ) );
      if( !pluginLoader.IsLoaded )
      {
        pluginLoader.Load( PluginLoader.DefaultExtensibilityRoot );
      }

      var discoveryResult = pluginLoader.ProcessingSources;

      // SingleOrDefault throws if more than one source carries this GUID; MainAsync then reports
      // that exception as IllegalState and returns its HResult.
      var xperfReference = discoveryResult
          .SingleOrDefault( x => Guid.Parse( "{4E06112C-31C0-4631-B686-A5FEFEEE27E3}" ) == x.Guid );

      if( xperfReference == null )
      {
        throw new ExporterException( ErrorType.IllegalState, "Unable to load XPerf" );
      }

      // A parse that succeeds but yields a null command line skips the export and still returns 0.
      if( ParseCommandLine( args, pluginLoader, out var parsedCommandLine ) )
      {
        if( parsedCommandLine != null )
        {
          await RunProcessingSourceAsync( parsedCommandLine, pluginLoader );
        }

        return 0;
      }

      // Only a CommandLineException reaches this point; any other parse exception propagates to
      // MainAsync instead of falling back.
      Console.Error.WriteLine( "Attempting to use legacy parser." );

      var legacyProgram = new LegacyProgram();

      return await legacyProgram.RunLegacyAsync( pluginLoader, xperfReference, args );
    }

    /// <summary>
    /// Written by CreateApplicationController and read only in MainAsync's finally block, so it
    /// stays null when a run fails before a context is built.
    /// </summary>
    private static WpaExporterController controller;

    #endregion

    #region Initialization

    /// <summary>
    /// Resolves to a "CustomDataSources" folder beside the module, for example &lt;dir of
    /// ModulePath&gt;\CustomDataSources.
    /// </summary>
    private static string ExtensibilityRoot => Path.Combine(
            Path.GetDirectoryName( WpaApplication.ModulePath ),
            "CustomDataSources" );

    /// <summary>
    /// Returns 0 on success or 1150 when the Windows version check fails. Console and event logging
    /// are set up before the check so that its error can be reported.
    /// </summary>
    private static int Initialize()
    {
      WpaEvents.EnsureInitialized();

      // Enable startup profile optimization.
      ProfileOptimizationUtils.EnableProfileOptimization( "Windows Performance Analyzer", "Startup.0e" );

      // Enable terminate on corruption heap option.
      NativeMethods.HeapSetInformation(
                IntPtr.Zero,
                NativeEnums.HEAP_INFORMATION_CLASS.HeapEnableTerminationOnCorruption,
                IntPtr.Zero,
                UIntPtr.Zero );

      // Don't show the critical-error dialog box.
      NativeMethods.SetErrorMode(
          NativeMethods.SetErrorMode( 0 ) | 1u );

      if( !NativeUtils.CheckWindowsVersion( 6, 1, 0 ) )
      {
        WpaEvents.Log.LogErrorAndWriteToConsole(
          ErrorType.Fatal,
          ProgramRes.Win7IsRequired );
        return 1150;
      }

      DiagnosticConsole.EnsureInitialized( () => new NullDiagnosticConsole() );

      // Set last, after every early return, so a failed version check leaves this flag untouched.
      CommandLine.IsInternal = WpaApplication.IsInternalBuild;
      return 0;
    }

    #endregion


    #region Command Line Parsing

    /// <summary>
    /// Returning false tells RunAsync to try the legacy parser, so errors are logged as UserError
    /// here rather than thrown.
    /// </summary>
    private static bool ParseCommandLine(
        string[] args,
        PluginLoader pluginLoader,
        out ParsedCommandLine parsed )
    {
      try
      {
        parsed = CommandLine.Parse(
                  args,
                  Exporter.WpaExporterOptions.Get(),
                  new LegacyOption[] { Exporter.WpaExporterOptions.MetadataTablesOption },
                  pluginLoader,
                  Console.Out );
      }
      catch( CommandLineException ex )
      {
        WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.UserError, ex.Message );
        parsed = null;
        return false;
      }

      return true;
    }

    #endregion Command Line Parsing

    #region Processing Model

    /// <summary>
    /// The configuration-file path and the trace/profile path are mutually exclusive. Either way,
    /// the export runs only after the context and controller exist.
    /// </summary>
    public async Task RunProcessingSourceAsync(
      ParsedCommandLine parsedCommandLine,
      PluginLoader pluginLoader )
    {
      // First pass to gather available extensions by name.
      var processingSourceByName = new Dictionary<string, ProcessingSourceReference>( StringComparer.OrdinalIgnoreCase );
      foreach( var processingSource in pluginLoader.ProcessingSources )
      {
        // Names compare case-insensitively, and a later source with the same name overwrites an
        // earlier one.
        processingSourceByName[processingSource.Name] = processingSource;
      }

      ExportContext exportContext;
      if( parsedCommandLine.GeneralOptions.TryGetOptionArguments(
        WpaExporterOptions.Ids.ExporterConfig,
        out var rawExporterConfigPath ) )
      {
        // Mixing a config file with any trace or a profile option is rejected before the file is
        // loaded.
        if( parsedCommandLine.DataSourcesToOpen.Any() || parsedCommandLine.GeneralOptions.TryGetOptionArguments( CommandLine.MainOptions.Ids.Profile, out _ ) )
        {
          throw new ExporterException( ErrorType.UserError, "Either a configuration file or a trace/profile combination may be specified, but not both" );
        }

        // Single() throws if the option carries anything other than exactly one argument.
        var exporterConfigPath = rawExporterConfigPath.Single();
        var exporterConfig = ExporterConfig.Load( processingSourceByName, exporterConfigPath );
        exportContext = CreateExportContext( pluginLoader, exporterConfig, parsedCommandLine );
      }
      else
      {
        exportContext = CreateExportContext( pluginLoader, parsedCommandLine );
      }
      await ExportFacade.DoExportAsync( exportContext );
    }

    /// <summary>
    /// exportDatas is a deferred sequence. Any, CreateApplicationController and ExportContext each
    /// enumerate it, which re-runs the generator methods every time.
    /// </summary>
    private static ExportContext CreateExportContext(
      PluginLoader pluginLoader,
      ParsedCommandLine parsedCommandLine )
    {
      // We need to let the user know unless they are generating the schema, requesting
      // help, or some other sub scheme that utilizes the wpaexporter.exe command line interface
      var exportDatas = CreateExportDataObjects( pluginLoader, parsedCommandLine );
      // Export fails with error code 2 when no ExportData has a data source. This is checked
      // before the controller is created, so the static controller stays unset.
      if( !exportDatas.Any( x => x.DataSourcesWithOptions.Any() ) )
      {
        throw new ExporterException( ErrorType.UserError, 2, "Missing required parameters." );
      }

      var sharedContext = new ExportContext( CreateApplicationController( pluginLoader, exportDatas ), exportDatas, CreateExportOutputOptions( parsedCommandLine ) )
      {
        XPerf = new XPerfSpecificExportContext()
        {
          TolerateLostEvents = parsedCommandLine.DataSourcesToOpen.Any( x => x.ProcessorOptions.Any( o => (XPerfCustomDataExtensions.XPerfOptions.Ids)o.Id == XPerfCustomDataExtensions.XPerfOptions.Ids.TolerateLostEvents ) )
        }
      };

      return sharedContext;
    }

    private static ExportContext CreateExportContext(
      PluginLoader pluginLoader,
      ExporterConfig config,
      ParsedCommandLine parsedCommandLine )
    {
      var exportDatas = CreateExportDataObjects( pluginLoader, config );

      // If the general options contain the output options,
      // we use those.
      ExportOutputOptions outputOptions;
      // Any one of the four output options replaces the config's output options as a whole. For
      // example, passing only a prefix yields CSV output with default delimiter and directory,
      // even if the config asked for XML.
      if( parsedCommandLine.GeneralOptions.Any( x =>
                x.Id.Equals( WpaExporterOptions.PrefixOption.Id )
                || x.Id.Equals( WpaExporterOptions.OutputFolderOption.Id )
                || x.Id.Equals( WpaExporterOptions.OutputFormatOption.Id )
                || x.Id.Equals( WpaExporterOptions.DelimiterOption.Id ) ) )
      {
        outputOptions = CreateExportOutputOptions( parsedCommandLine );
      }
      else
      {
        outputOptions = config.OutputOptions;
      }

      var sharedContext = new ExportContext( CreateApplicationController( pluginLoader, exportDatas ), exportDatas, outputOptions )
      {
        XPerf = new XPerfSpecificExportContext()
        {
          TolerateLostEvents = config.FilesByProfile
              .Any( p => p.DataSourcesToOpen.Any( f => f.ProcessorOptions.Any( o => o.Id.Equals( XPerfCustomDataExtensions.XPerfOptions.Ids.TolerateLostEvents ) ) ) )
        }
      };

      return sharedContext;
    }

    /// <summary>
    /// Builds one GUID set per distinct data source. ExportData entries that share an equal
    /// DataSourceWithOptions fill the same set, so the controller loads each source once with the
    /// union of its summary tables.
    /// </summary>
    private static WpaExporterController CreateApplicationController(
      PluginLoader pluginLoader,
      IEnumerable<ExportData> exportDatas )
    {
      // Replaces the static controller on every call, and only the latest instance is shut down in
      // MainAsync.
      controller = new WpaExporterController( pluginLoader );
      var dataSourcesWithTables = new Dictionary<DataSourceWithOptions, ISet<Guid>>();
      foreach( var exportData in exportDatas )
      {
        foreach( var dataSource in exportData.DataSourcesWithOptions )
        {
          if( !dataSourcesWithTables.TryGetValue( dataSource, out var summaryTableGuids ) )
          {
            summaryTableGuids = new HashSet<Guid>();
            dataSourcesWithTables[dataSource] = summaryTableGuids;
          }
        }
        // The sets for this ExportData's sources exist before this call, because the loop above
        // creates any that are missing.
        if( !exportData.TryAddSummaryTables( dataSourcesWithTables ) )
        {
          throw new ExporterException( ErrorType.IllegalState, $"Unable to extract summary tables from {nameof( ExportData )}: `{exportData}`" );
        }
      }
      controller.SetDataSourcesToLoad( dataSourcesWithTables.Select( x => new ControllerTraceItemWithTables( x.Key, x.Value ) ) );
      return controller;
    }

    private static IEnumerable<ExportData> CreateExportDataObjects(
      PluginLoader pluginLoader,
      ParsedCommandLine parsedCommandLine )
    {
      // Do not change the order of data returned. Processing of sys config must be before completing the profile export.
      foreach( var sysConfigExportData in CreateSysConfigExportData( pluginLoader, parsedCommandLine ) )
      {
        yield return sysConfigExportData;
      }

      foreach( var profileExportData in CreateProfileExportData( parsedCommandLine ) )
      {
        yield return profileExportData;
      }
    }

    /// <summary>
    /// Keeps the same order as the command-line overload: sys-config data before profile data.
    /// </summary>
    private static IEnumerable<ExportData> CreateExportDataObjects(
      PluginLoader pluginLoader,
      ExporterConfig config )
    {
      foreach( var sysConfigExportData in CreateSysConfigExportData( pluginLoader, config ) )
      {
        yield return sysConfigExportData;
      }

      foreach( var profileExportData in CreateProfileExportData( config ) )
      {
        yield return profileExportData;
      }
    }

    /// <summary>
    /// Yields one SysConfigExportData per file-system data source that carries the MetadataTables
    /// extension option. Each one covers that single source and its tables.
    /// </summary>
    private static IEnumerable<ExportData> CreateSysConfigExportData(
      PluginLoader pluginLoader,
      ParsedCommandLine parsedCommandLine )
    {
      var dataSources = parsedCommandLine.DataSourcesToOpen.Where( x => x.DataSource.IsFS() );
      foreach( var dataSource in dataSources )
      {
        if( dataSource.ExtensionOptions.TryGetValue(
          Exporter.WpaExporterOptions.Ids.MetadataTables,
          out var tables ) )
        {
          yield return new SysConfigExportData(
              pluginLoader.ProcessingSources,
                        dataSource.AsEnumerableSingleton(),
              tables );
        }
      }
    }

    private static IEnumerable<ExportData> CreateSysConfigExportData(
      PluginLoader pluginLoader,
      ExporterConfig config )
    {
      // Unlike the command-line overload, data sources from the config are not filtered by IsFS.
      var dataSources = config.FilesByProfile.SelectMany( x => x.DataSourcesToOpen );
      foreach( var dataSource in dataSources )
      {
        if( dataSource.ExtensionOptions.TryGetValue(
                  Exporter.WpaExporterOptions.Ids.MetadataTables,
                  out var tables ) )
        {
          yield return new SysConfigExportData(
                        pluginLoader.ProcessingSources,
                        dataSource.AsEnumerableSingleton(),
                        tables );
        }
      }
    }

    /// <summary>
    /// Yields one ProfileExportData per profile option, and each one receives every file-system
    /// data source.
    /// </summary>
    private static IEnumerable<ExportData> CreateProfileExportData(
      ParsedCommandLine parsedCommandLine )
    {
      var profileOptions = parsedCommandLine.GeneralOptions
        .Where( x => ReferenceEquals( x.Id, CommandLine.MainOptions.Ids.Profile ) );
      var dataSources = parsedCommandLine.DataSourcesToOpen.Where( x => x.DataSource.IsFS() );
      foreach( var option in profileOptions )
      {
        // Each profile option must carry exactly one argument, or Single() throws.
        var arg = option.Arguments.Single();
        yield return new ProfileExportData( arg, dataSources );
      }
    }

    private static IEnumerable<ExportData> CreateProfileExportData(
      ExporterConfig config )
    {
      foreach( var info in config.FilesByProfile )
      {
        yield return new ProfileExportData( info.ProfilePath, info.DataSourcesToOpen );
      }
    }

    /// <summary>
    /// Absent options keep the defaults of the options object, except the format, which
    /// ExtractOutputFormat defaults to Csv.
    /// </summary>
    private static ExportOutputOptions CreateExportOutputOptions(
        ParsedCommandLine parsedCommandLine )
    {
      var delimiter = ExtractDelimiter( parsedCommandLine );
      var outputDirectory = ExtractOutputDirectory( parsedCommandLine );
      var outputFormat = ExtractOutputFormat( parsedCommandLine );
      var prefix = ExtractPrefix( parsedCommandLine );

      ExportOutputOptions outputOptions;
      switch( outputFormat )
      {
        case OutputFormat.Csv:
          {
            // A '\0' delimiter means no delimiter was given, so the CsvOutputOptions default is
            // kept.
            outputOptions = delimiter == '\0'
                            ? new CsvOutputOptions()
                            : new CsvOutputOptions() { Delimiter = delimiter };
            break;
          }

        case OutputFormat.Xml:
          {
            // A delimiter given together with XML output is ignored.
            outputOptions = new XmlOutputOptions();
            break;
          }

        default:
          // Any format that ParseOutputFormat accepts other than Csv or Xml ends up here.
          throw new ExporterException( ErrorType.IllegalState, $"Invalid output format `{outputFormat}`" );
      }

      outputOptions.OutputFormat = outputFormat;
      if( outputDirectory != null )
      {
        outputOptions.OutputDirectory = outputDirectory;
      }
      if( prefix != null )
      {
        outputOptions.Prefix = prefix;
      }
      return outputOptions;
    }

    private static char ExtractDelimiter(
        ParsedCommandLine parsedCommandLine )
    {
      if( parsedCommandLine.GeneralOptions.TryGetOptionArguments(
        WpaExporterOptions.Ids.Delimiter,
        out var rawDelimiters ) )
      {
        var rawDelimiter = rawDelimiters.Single();
        return ExporterUtil.ParseColumnDelimiter( rawDelimiter, true );
      }

      // The '\0' sentinel is checked by CreateExportOutputOptions.
      return '\0';
    }

    private static string ExtractOutputDirectory(
        ParsedCommandLine parsedCommandLine )
    {
      if( parsedCommandLine.GeneralOptions.TryGetOptionArguments(
        WpaExporterOptions.Ids.OutputFolder,
        out var rawDirs ) )
      {
        return rawDirs.Single();
      }

      return null;
    }

    private static OutputFormat ExtractOutputFormat(
        ParsedCommandLine parsedCommandLine )
    {
      if( !parsedCommandLine.GeneralOptions.TryGetOptionArguments(
        WpaExporterOptions.Ids.OutputFormat,
        out var rawFormats ) )
      {
        return OutputFormat.Csv;
      }

      return ParseOutputFormat( rawFormats.Single() );
    }

    /// <summary>
    /// Every value of the OutputFormat enum is allowed at parse time.
    /// </summary>
    private static OutputFormat ParseOutputFormat( string rawOutputFormat )
    {
      var allowedFormats = Enum.GetValues( typeof( OutputFormat ) ).Cast<OutputFormat>();
      return ParseOutputFormat( rawOutputFormat, allowedFormats );
    }

    private static OutputFormat ParseOutputFormat( string rawOutputFormat, IEnumerable<OutputFormat> allowedFormats )
    {
      // Parsing ignores case, so "xml" gives Xml. Enum.TryParse also accepts numeric strings, for
      // example "99", and the Contains check then rejects any value that is not a defined member.
      if( Enum.TryParse( rawOutputFormat, true, out OutputFormat outputFormat )
                && allowedFormats.Contains( outputFormat ) )
      {
        return outputFormat;
      }

      // The message lists allowed formats by enum name, joined with commas.
      throw new ExporterException( ErrorType.UserError, "Output format must be one of the following: " + string.Join( ",", allowedFormats ) );
    }

    private static string ExtractPrefix(
        ParsedCommandLine parsedCommandLine )
    {
      if( parsedCommandLine.GeneralOptions.TryGetOptionArguments(
        WpaExporterOptions.Ids.Prefix,
        out var rawPrefixes ) )
      {
        return rawPrefixes.Single();
      }

      return null;
    }

    #endregion

    #region EntryPoint

    /// <summary>
    /// Blocks the STA main thread until the whole async run has finished.
    /// </summary>
    [STAThread]
    public static int Main( string[] args ) => MainAsync( args ).ConfigureAwait( false ).GetAwaiter().GetResult();

    private static async Task<int> MainAsync( string[] args )
    {
      var program = new Program();

      try
      {
        return await program.RunAsync( args );
      }
      catch( ExporterException ex )
      {
        WpaEvents.Log.LogErrorAndWriteToConsole( ex.ErrorType, ex.Message );
        // ExporterException carries its own exit code; for example, missing parameters return 2.
        return ex.ErrorCode;
      }
      catch( Exception ex )
      {
        WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.IllegalState, ex.Message );
        // Unexpected exceptions, such as a Single() that finds several arguments, exit with their
        // HResult.
        return ex.HResult;
      }
      finally
      {
        if( controller != null )
        {
          // The shutdown task is discarded rather than awaited, so MainAsync returns without
          // waiting for it to finish.
          _ = controller.ShutdownAsync();
        }
      }
    }


    #endregion EntryPoint
  }
}
