using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime;
using Microsoft.Performance.Collections;
using Microsoft.Performance.Events;
using Microsoft.Performance.SDK.Processing;
using Microsoft.Performance.SDK.Runtime;
using Microsoft.Performance.SDK.Runtime.Discovery;

namespace Microsoft.Performance.Shell
{
    /// <summary>
    ///     The running application.
    /// </summary>
    public sealed class WpaApplication
    {
        /// <summary>
        ///     Internal builds have extra command-line switches; this build is public.
        /// </summary>
        public static bool IsInternalBuild { get; } = false;

        public static string ModulePath => typeof( WpaApplication ).Assembly.Location;
    }

    /// <summary>
    ///     Loads the plug-in assemblies of a folder and finds their processing sources.
    /// </summary>
    public sealed class PluginLoader
    {
        private readonly Func<IEnumerable<string>, IPreloadValidator> createValidator;
        private readonly List<ProcessingSourceReference> processingSources = new List<ProcessingSourceReference>();

        public PluginLoader( Func<IEnumerable<string>, IPreloadValidator> createValidator )
        {
            this.createValidator = createValidator;
        }

        /// <summary>
        ///     The program's own folder, where the build puts the plug-ins.
        /// </summary>
        public static string DefaultExtensibilityRoot => AppContext.BaseDirectory;

        public bool IsLoaded { get; private set; }

        public IReadOnlyCollection<ProcessingSourceReference> ProcessingSources => this.processingSources;

        public void Load( string directory )
        {
            // The validator covers only this one directory.
            var validator = this.createValidator( directory.AsEnumerableSingleton() );
            var plugins = new List<Assembly>();
            foreach( var path in Directory.EnumerateFiles( directory, "*.dll" ) )
            {
                // An assembly rejected with a null error is skipped silently. One rejected with an
                // error is skipped and reported.
                if( validator.IsAssemblyAllowed( path, out var error ) )
                {
                    plugins.Add( Assembly.LoadFrom( path ) );
                }
                else if( error != null )
                {
                    WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.FileSystemFailure, error );
                }
            }

            // Types are scanned only after every allowed assembly is loaded, so each reference
            // gets the full plug-in list.
            foreach( var type in plugins.SelectMany( x => x.GetTypes() ) )
            {
                // A type counts only if it has the attribute and also implements
                // IProcessingSource.
                if( type.IsDefined( typeof( ProcessingSourceAttribute ) ) && typeof( IProcessingSource ).IsAssignableFrom( type ) )
                {
                    this.processingSources.Add( new ProcessingSourceReference( type, plugins ) );
                }
            }

            // Set only after loading ran to the end without throwing.
            this.IsLoaded = true;
        }
    }

    /// <summary>
    ///     A trace to open, with the options of its processing source and the program's own options for it.
    /// </summary>
    public sealed class DataSourceWithOptions
    {
        public DataSourceWithOptions(
            IDataSource dataSource,
            IEnumerable<OptionInstance> processorOptions,
            IReadOnlyDictionary<object, string[]> extensionOptions )
        {
            this.DataSource = dataSource;
            // Copied so that later changes to the caller's sequence are not seen.
            this.ProcessorOptions = processorOptions.ToArray();
            this.ExtensionOptions = extensionOptions;
        }

        public IDataSource DataSource { get; }

        public IEnumerable<OptionInstance> ProcessorOptions { get; private set; }

        /// <summary>
        ///     The program's options for this trace (system configuration tables, zoom, slot) by option id.
        /// </summary>
        public IReadOnlyDictionary<object, string[]> ExtensionOptions { get; }

        public void UpdateProcessorOptions( IEnumerable<OptionInstance> processorOptions )
        {
            this.ProcessorOptions = processorOptions.ToArray();
        }

        public override string ToString() => this.DataSource.ToString();
    }

    public static class DataSourceExtensions
    {
        /// <summary>
        ///     Whether the data source is a file.
        /// </summary>
        public static bool IsFS( this IDataSource dataSource ) => dataSource is FileDataSource;
    }

    public interface IDiagnosticConsole
    {
    }

    public sealed class NullDiagnosticConsole : IDiagnosticConsole
    {
    }

    public static class DiagnosticConsole
    {
        private static IDiagnosticConsole instance;

        public static void EnsureInitialized( Func<IDiagnosticConsole> create )
        {
            // The first creator wins, and later calls leave the instance as it is.
            instance ??= create();
        }
    }

    public static class ProfileOptimizationUtils
    {
        /// <summary>
        ///     Records the methods that start-up JIT-compiles, so later starts compile them ahead, in the background.
        /// </summary>
        public static void EnableProfileOptimization( string applicationName, string profileName )
        {
            // One profile folder per application under local app data. CreateDirectory does
            // nothing if the folder already exists.
            var root = Path.Combine( Environment.GetFolderPath( Environment.SpecialFolder.LocalApplicationData ), applicationName );
            Directory.CreateDirectory( root );
            // The root must be set before StartProfile, or no profile is recorded.
            ProfileOptimization.SetProfileRoot( root );
            ProfileOptimization.StartProfile( profileName );
        }
    }
}

namespace Microsoft.Performance.Shell.Bridge
{
    /// <summary>
    ///     A trace for the controller to open, with the tables to build from it.
    /// </summary>
    public sealed class ControllerTraceItemWithTables
    {
        public ControllerTraceItemWithTables( DataSourceWithOptions dataSource, IEnumerable<Guid> tables )
        {
            this.DataSource = dataSource;
            // Copied at construction, so the table list is fixed.
            this.Tables = tables.ToArray();
        }

        public DataSourceWithOptions DataSource { get; }

        public IReadOnlyCollection<Guid> Tables { get; }
    }
}
