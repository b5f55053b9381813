/*
 * Parses a trace path followed by its options into a DataSourceWithOptions.
 * ParseUriOrPathWithOptions first checks that the file exists and that the processing source
 * supports it. It then parses the remaining words against the source's own options,
 * CommandLine.MainOptions.TraceOptions and any legacy options, sorts the results by id into
 * processor options and program options, and finally checks -slot and -range. The Try variants
 * apply it to several traces and turn a CommandLineException into false with an empty array, while
 * ParseTime converts a -range value into a nanosecond Timestamp.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Performance.Events;
using Microsoft.Performance.SDK;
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
                // ToArray runs every parse inside the try, so one bad trace fails the whole call
                // and no partial array is returned.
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
            // Leading words without "-" are paths, and the rest are shared options:
            // ["a.etl","b.etl","-slot","1"] yields ["a.etl","-slot","1"] and
            // ["b.etl","-slot","1"].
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
            // Implicit input files are off, so a word left over after an option's maximum, as in
            // "-slot 2 extra", fails as an unknown option.
            var instances = new CommandLineParser( sourceOptions.Concat( CommandLine.MainOptions.TraceOptions ).Concat( legacyOptions ) )
                .Parse( traceWithOptions.Skip( 1 ).ToArray(), false, true );

            var processorOptions = new List<OptionInstance>();
            var extensionOptions = new Dictionary<object, string[]>();
            foreach( var instance in instances )
            {
                // Options the processing source declares stay as OptionInstance values. Everything
                // else is copied into extensionOptions, where a repeated option keeps only its
                // last arguments.
                if( sourceOptions.Any( x => x.Id.Equals( instance.Id ) ) )
                {
                    processorOptions.Add( instance );
                }
                else
                {
                    extensionOptions[instance.Id] = instance.Arguments.ToArray();
                }
            }

            // NumberStyles.None admits digits only, with no sign, spaces or separators, and values
            // below 1 fail, so both "0" and "+2" are rejected.
            if( extensionOptions.TryGetValue( CommandLine.MainOptions.Ids.Slot, out var slot )
                && ( !int.TryParse( slot[0], NumberStyles.None, CultureInfo.InvariantCulture, out var slotNumber ) || slotNumber < 1 ) )
            {
                throw new CommandLineException( $"-slot: `{slot[0]}' is no slot number (1, 2, ...)." );
            }

            // Equal times pass. The end time is parsed first, so an unreadable end is reported
            // before an unreadable start.
            if( extensionOptions.TryGetValue( CommandLine.MainOptions.Ids.Range, out var range ) && ParseTime( range[1] ) < ParseTime( range[0] ) )
            {
                throw new CommandLineException( $"-range: {range[1]} is before {range[0]}." );
            }

            return new DataSourceWithOptions( dataSource, processorOptions, extensionOptions );
        }

        /// <summary>
        ///     A time of <c>-range</c>: a number, in nanoseconds unless a unit (ns, us, ms, s) follows.
        /// </summary>
        public static Timestamp ParseTime( string text )
        {
            // ns, us and ms are tried before s because all of them end in "s", so "5ms" matches ms
            // and gives 5e6 ns. Text with no listed unit keeps the ("",1m) default and is read as
            // nanoseconds, and the suffix match ignores case.
            var (unit, nanoseconds) = new[] { ("ns", 1m), ("us", 1e3m), ("ms", 1e6m), ("s", 1e9m) }
                .FirstOrDefault( x => text.EndsWith( x.Item1, StringComparison.OrdinalIgnoreCase ), ("", 1m) );
            // AllowDecimalPoint alone admits no sign, exponent, spaces or group separators, so a
            // negative time does not parse.
            if( !decimal.TryParse( text.Substring( 0, text.Length - unit.Length ), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var value ) )
            {
                throw new CommandLineException( $"-range: `{text}' is no time (a number, then ns, us, ms or s)." );
            }

            // The cast drops any fraction of a nanosecond: "1.5us" gives 1500 ns, while "0.5ns"
            // gives 0.
            return new Timestamp( (long)( value * nanoseconds ) );
        }
    }
}
