using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Performance.Events;
using Microsoft.Performance.SDK.Processing;
using Microsoft.Performance.SDK.Runtime;
using Microsoft.Performance.Shell.CommandLines;

namespace Microsoft.Performance.Shell.TraceLoading
{
    public static class ParsingUtils
    {
        /// <summary>
        ///     Parses each <c>&lt;trace&gt; [trace options]</c> for the processing source.
        /// </summary>
        /// <param name="writeErrors">Write why a trace was refused.</param>
        public static bool TryParseUrisOrPathsWithOptions(
            ProcessingSourceReference processingSource,
            bool writeErrors,
            string[][] tracesWithOptions,
            out DataSourceWithOptions[] dataSources )
        {
            try
            {
                dataSources = tracesWithOptions
                    .Select( x => ParseUriOrPathWithOptions( processingSource, x, Array.Empty<LegacyOption>() ) )
                    .ToArray();
                return true;
            }
            catch( CommandLineException ex )
            {
                if( writeErrors )
                {
                    WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.CommandLineError, ex.Message );
                }

                dataSources = Array.Empty<DataSourceWithOptions>();
                return false;
            }
        }

        /// <summary>
        ///     Parses <c>&lt;1.etl&gt; &lt;2.etl&gt; ... [unified trace options]</c>: the options apply to every trace.
        /// </summary>
        public static bool TryParseUnifiedUrisOrPathsWithOptions(
            ProcessingSourceReference processingSource,
            bool writeErrors,
            string[] tracesWithOptions,
            out DataSourceWithOptions[] dataSources )
        {
            var paths = tracesWithOptions.TakeWhile( x => !x.StartsWith( "-", StringComparison.Ordinal ) ).ToArray();
            var options = tracesWithOptions.Skip( paths.Length );
            return TryParseUrisOrPathsWithOptions(
                processingSource,
                writeErrors,
                paths.Select( x => new[] { x }.Concat( options ).ToArray() ).ToArray(),
                out dataSources );
        }

        /// <summary>
        ///     Parses <c>&lt;trace&gt; [trace options]</c>: the processing source's options, the program's
        ///     trace options and <paramref name="legacyOptions"/>.
        /// </summary>
        public static DataSourceWithOptions ParseUriOrPathWithOptions(
            ProcessingSourceReference processingSource,
            IReadOnlyList<string> traceWithOptions,
            IEnumerable<LegacyOption> legacyOptions )
        {
            var path = traceWithOptions[0];
            if( !File.Exists( path ) )
            {
                throw new CommandLineException( $"Trace `{path}' does not exist." );
            }

            var dataSource = new FileDataSource( path );
            if( !processingSource.Instance.IsDataSourceSupported( dataSource ) )
            {
                throw new CommandLineException( $"{processingSource.Name} does not support `{path}'." );
            }

            var sourceOptions = processingSource.Instance.CommandLineOptions.ToArray();
            var instances = new CommandLineParser( sourceOptions.Concat( CommandLine.MainOptions.TraceOptions ).Concat( legacyOptions ) )
                .Parse( traceWithOptions.Skip( 1 ).ToArray(), false, true );

            var processorOptions = new List<OptionInstance>();
            var extensionOptions = new Dictionary<object, string[]>();
            foreach( var instance in instances )
            {
                if( sourceOptions.Any( x => x.Id.Equals( instance.Id ) ) )
                {
                    processorOptions.Add( instance );
                }
                else
                {
                    extensionOptions[instance.Id] = instance.Arguments.ToArray();
                }
            }

            return new DataSourceWithOptions( dataSource, processorOptions, extensionOptions );
        }
    }
}
