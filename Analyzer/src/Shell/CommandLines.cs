/*
 * Splits the program's arguments into option instances and turns each -i group into a trace to
 * open. CommandLineParser is a generic splitter over a fixed set of Option definitions, matched by
 * name regardless of case. CommandLine.Parse runs it over the caller's general options plus -i,
 * -profile and -help. If -help is present, it writes help and returns null; otherwise it passes
 * every -i group, path first, to ParsingUtils.ParseUriOrPathWithOptions with the first loaded
 * processing source that supports the path. Options are identified by object ids compared by
 * reference, and parsing errors surface as CommandLineException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Performance.Events;
using Microsoft.Performance.SDK.Processing;
using Microsoft.Performance.Shell.TraceLoading;

namespace Microsoft.Performance.Shell.CommandLines
{
    public sealed class CommandLineException : Exception
    {
        public CommandLineException( string message )
            : base( message )
        {
        }
    }

    /// <summary>
    ///     An option of the program that rides with a trace, after <c>-i &lt;trace&gt;</c>, and is kept on that trace.
    /// </summary>
    public sealed class LegacyOption : Option
    {
        public LegacyOption( object id, string name, int minArguments, int maxArguments, string description )
            : base( id, name, minArguments, maxArguments, description )
        {
        }
    }

    public sealed class ParsedCommandLine
    {
        public ParsedCommandLine( IReadOnlyList<OptionInstance> generalOptions, IReadOnlyList<DataSourceWithOptions> dataSourcesToOpen )
        {
            this.GeneralOptions = generalOptions;
            this.DataSourcesToOpen = dataSourcesToOpen;
        }

        public IReadOnlyList<OptionInstance> GeneralOptions { get; }

        public IReadOnlyList<DataSourceWithOptions> DataSourcesToOpen { get; }
    }

    public static class OptionInstanceExtensions
    {
        public static bool TryGetOptionArguments( this IEnumerable<OptionInstance> options, object id, out IReadOnlyList<string> arguments )
        {
            // Ids are compared with Equals, which for the plain objects in MainOptions.Ids is
            // reference identity. Only the first matching instance counts, and arguments is null
            // when none matches.
            arguments = options.FirstOrDefault( x => x.Id.Equals( id ) )?.Arguments;
            return arguments != null;
        }
    }

    /// <summary>
    ///     Splits a command line into option instances. An option takes its arguments up to the
    ///     next name of a known option, at most <see cref="Option.MaxArguments"/> of them.
    /// </summary>
    public sealed class CommandLineParser
    {
        private readonly Option[] options;

        public CommandLineParser( IEnumerable<Option> options )
        {
            this.options = options.ToArray();
        }

        /// <param name="allowImplicitInputFile">A word that is no option starts an input file, as if <c>-i</c> stood before it.</param>
        /// <param name="throwOnError">Throw a <see cref="CommandLineException"/>; else write the error and return null.</param>
        public IEnumerable<OptionInstance> Parse( string[] args, bool allowImplicitInputFile, bool throwOnError )
        {
            var instances = new List<OptionInstance>();
            try
            {
                // Each pass consumes one option and its arguments. Trace options such as -slot are
                // unknown at this level, so ["-i","a.etl","-slot","2","-profile","p"] gives -i the
                // arguments ["a.etl","-slot","2"] and -profile the argument ["p"].
                for( var i = 0; i < args.Length; )
                {
                    var option = this.Find( args[i] );
                    var first = i + 1;
                    if( option == null )
                    {
                        // With implicit input files on, a word that does not start with "-" opens
                        // an -i group, and first stays at i so that word itself becomes the trace
                        // path.
                        option = allowImplicitInputFile && !args[i].StartsWith( "-", StringComparison.Ordinal )
                            ? this.options.FirstOrDefault( x => x.Id == CommandLine.MainOptions.Ids.InputFile )
                            : null;
                        first = i;
                    }

                    if( option == null )
                    {
                        throw new CommandLineException( $"Unknown option `{args[i]}'." );
                    }

                    var end = first;
                    // Until MinArguments are taken, words are consumed even if they name an
                    // option, so "-marks -i x" takes "-i" and "x" as the two mark names. After
                    // that, collection stops at the next known option name or at MaxArguments.
                    while( end < args.Length
                           && end - first < option.MaxArguments
                           && ( end - first < option.MinArguments || this.Find( args[end] ) == null ) )
                    {
                        end++;
                    }

                    // Reachable only when the arguments run out before MinArguments are collected.
                    if( end - first < option.MinArguments )
                    {
                        throw new CommandLineException( $"{option.Name} takes {option.MinArguments} argument(s)." );
                    }

                    instances.Add( new OptionInstance( option.Id, args[first..end] ) );
                    i = end;
                }
            }
            catch( CommandLineException ex ) when( !throwOnError )
            {
                WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.CommandLineError, ex.Message );
                return null;
            }

            return instances;
        }

        /// <summary>
        /// If two options have the same name, ignoring case, the earlier one in the list wins.
        /// </summary>
        private Option Find( string name ) =>
            this.options.FirstOrDefault( x => string.Equals( x.Name, name, StringComparison.OrdinalIgnoreCase ) );
    }

    /// <summary>
    ///     The command line: <c>-i &lt;trace&gt; [trace options]</c> (repeatable) and general options.
    /// </summary>
    public static class CommandLine
    {
        public static bool IsInternal { get; set; }

        public static class MainOptions
        {
            public static class Ids
            {
                /// <summary>
                /// Each id is a distinct object, so ids never collide and cannot be produced from
                /// text.
                /// </summary>
                public static readonly object InputFile = new object();
                public static readonly object Unified = new object();
                public static readonly object Profile = new object();
                public static readonly object Help = new object();
                public static readonly object Slot = new object();
                public static readonly object Range = new object();
                public static readonly object Marks = new object();
                public static readonly object Region = new object();
            }

            /// <summary>
            /// With no real upper bound, -i takes every following word up to the next general
            /// option name.
            /// </summary>
            public static readonly Option InputFile = new Option( Ids.InputFile, "-i", 1, int.MaxValue, "<trace> [trace options]    A trace to open; repeatable." );

            public static readonly Option Profile = new Option( Ids.Profile, "-profile", 1, 1, "<profile.wpaProfile>    WPA profile with the tables to export; repeatable." );

            public static readonly Option Help = new Option( Ids.Help, "-help", 0, 0, "Display this help." );

            /// <summary>
            ///     The program's options for a trace, beside its processing source's.
            /// </summary>
            public static readonly Option[] TraceOptions =
            {
                new Option( Ids.Slot, "-slot", 1, 1, "<m>    Assigns the trace to profile slot m, where m is an integer." ),
                new Option( Ids.Range, "-range", 2, 2, "<T1 T2>    Zoom to time range [T1,T2], in ns unless a unit (ns, us, ms, s) follows." ),
                new Option( Ids.Marks, "-marks", 2, 2, "<name1> <name2>    Zoom from the first mark to the second mark." ),
                new Option( Ids.Region, "-region", 1, 1, "<name>    Zoom to a region of the profile's regions file." ),
            };
        }

        /// <summary>
        ///     Parses the command line; writes the help and returns null for <c>-help</c>.
        /// </summary>
        /// <param name="legacyOptions">Options of the program that ride with a trace.</param>
        public static ParsedCommandLine Parse(
            string[] args,
            IEnumerable<Option> generalOptions,
            IEnumerable<LegacyOption> legacyOptions,
            PluginLoader pluginLoader,
            TextWriter helpWriter )
        {
            if( args.Length == 0 )
            {
                throw new CommandLineException( "No arguments were given." );
            }

            // Caller options come first, so on a name clash Find picks the caller's option over
            // -i, -profile or -help.
            var general = generalOptions.Concat( new[] { MainOptions.InputFile, MainOptions.Profile, MainOptions.Help } ).ToArray();
            // throwOnError is true, so Parse throws instead of returning null, and ToArray is
            // never called on null.
            var instances = new CommandLineParser( general ).Parse( args, false, true ).ToArray();
            // -help anywhere on the line wins over all other options, though a parsing error
            // raised earlier still throws.
            if( instances.Any( x => x.Id == MainOptions.Ids.Help ) )
            {
                WriteHelp( helpWriter, general, legacyOptions, pluginLoader );
                return null;
            }

            // Arguments[0] is the trace path because -i has MinArguments 1. The source chosen is
            // the first in loader order that accepts the path, and the lookup throws if none does.
            var dataSources = instances
                .Where( x => x.Id == MainOptions.Ids.InputFile )
                .Select( x => ParsingUtils.ParseUriOrPathWithOptions(
                    pluginLoader.ProcessingSources.FirstOrDefault( s => s.Instance.IsDataSourceSupported( new FileDataSource( x.Arguments[0] ) ) )
                        ?? throw new CommandLineException( $"No processing source supports `{x.Arguments[0]}'." ),
                    x.Arguments,
                    legacyOptions ) )
                .ToArray();
            // Everything except the -i groups, including each -profile instance, is kept as a
            // general option.
            return new ParsedCommandLine( instances.Where( x => x.Id != MainOptions.Ids.InputFile ).ToArray(), dataSources );
        }

        private static void WriteHelp( TextWriter writer, IEnumerable<Option> general, IEnumerable<LegacyOption> legacyOptions, PluginLoader pluginLoader )
        {
            void Write( string heading, IEnumerable<Option> options )
            {
                writer.WriteLine();
                writer.WriteLine( heading );
                foreach( var option in options )
                {
                    // Option names are left-aligned in a 16-character column so the descriptions
                    // line up.
                    writer.WriteLine( $"    {option.Name,-16} {option.Description}" );
                }
            }

            writer.WriteLine( "Usage:" );
            writer.WriteLine( "    wpaexporter -i <trace> [trace options] ... -profile <profile.wpaProfile> ... [general options]" );
            writer.WriteLine( "    wpaexporter -exporterconfig <config_file> [general options]" );
            Write( "General options:", general );
            // The program's per-trace options and the legacy options share one section, followed
            // by a section for each loaded processing source.
            Write( "Trace options:", MainOptions.TraceOptions.Concat( legacyOptions ) );
            foreach( var source in pluginLoader.ProcessingSources )
            {
                Write( $"Trace options of {source.Name} traces:", source.Instance.CommandLineOptions );
            }
        }
    }
}
