/*
 * Reads a JSON exporter configuration and turns it into the profiles to export, each with its
 * traces already parsed, plus the output options. Load checks that the file exists, deserializes
 * it case-insensitively into the private ConfigFile, ConfigProfile and ConfigTrace classes, and
 * resolves relative paths against the configuration file's folder. Each trace is rebuilt as a
 * command-line style argument list and handed to ParsingUtils.ParseUriOrPathWithOptions with the
 * processing source it names. Each failure the method checks for becomes an ExporterException of
 * type UserError.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.Performance.Events;
using Microsoft.Performance.SDK.Runtime;
using Microsoft.Performance.Shell;
using Microsoft.Performance.Shell.CommandLines;
using Microsoft.Performance.Shell.TraceLoading;

namespace Microsoft.Performance.Exporter.Config
{
    /// <summary>
    ///     A profile and the traces to export it from.
    /// </summary>
    public sealed class ProfileFiles
    {
        public ProfileFiles( string profilePath, IReadOnlyList<DataSourceWithOptions> dataSourcesToOpen )
        {
            this.ProfilePath = profilePath;
            this.DataSourcesToOpen = dataSourcesToOpen;
        }

        public string ProfilePath { get; }

        public IReadOnlyList<DataSourceWithOptions> DataSourcesToOpen { get; }
    }

    /// <summary>
    ///     An exporter configuration file (JSON; paths relative to the file):
    ///     <c>{ "Profiles": [ { "Profile": …, "Traces": [ { "Path": …, "ProcessingSource": …, "Options": [ … ], "SysConfig": [ … ] } ] } ],
    ///     "OutputFolder": …, "OutputFormat": "Csv"|"Xml", "Delimiter": …, "Prefix": … }</c>.
    /// </summary>
    public sealed class ExporterConfig
    {
        private ExporterConfig( IReadOnlyList<ProfileFiles> filesByProfile, ExportOutputOptions outputOptions )
        {
            this.FilesByProfile = filesByProfile;
            this.OutputOptions = outputOptions;
        }

        public IReadOnlyList<ProfileFiles> FilesByProfile { get; }

        public ExportOutputOptions OutputOptions { get; }

        /// <param name="processingSources">The processing sources a trace may name, by name.</param>
        /// <exception cref="ExporterException">A missing file, bad JSON or an unknown processing source.</exception>
        public static ExporterConfig Load( IReadOnlyDictionary<string, ProcessingSourceReference> processingSources, string path )
        {
            if( !File.Exists( path ) )
            {
                throw new ExporterException( ErrorType.UserError, $"Exporter config `{path}' does not exist." );
            }

            ConfigFile file;
            try
            {
                // Property names match in any case, so "profiles" works as well as "Profiles". A
                // file holding only the JSON literal null deserializes to null and is reported
                // through the same invalid-JSON message.
                file = JsonSerializer.Deserialize<ConfigFile>( File.ReadAllText( path ), new JsonSerializerOptions { PropertyNameCaseInsensitive = true } )
                    ?? throw new JsonException( "The file is empty." );
            }
            catch( JsonException ex )
            {
                throw new ExporterException( ErrorType.UserError, $"Exporter config `{path}' is not valid JSON: {ex.Message}" );
            }

            // GetFullPath comes first so that a bare file name such as "cfg.json" still yields a
            // folder. For a config in folder X, a Profile of "p\a.wpaProfile" becomes
            // X\p\a.wpaProfile.
            var folder = Path.GetDirectoryName( Path.GetFullPath( path ) );
            // The final ToArray makes the projection run here, so a bad trace throws out of Load
            // rather than when FilesByProfile is first read.
            var profiles = file.Profiles.Select( profile => new ProfileFiles(
                Path.GetFullPath( profile.Profile, folder ),
                profile.Traces.Select( trace =>
                {
                    // A missing ProcessingSource is looked up as the empty string, so the
                    // dictionary is never given a null key.
                    if( !processingSources.TryGetValue( trace.ProcessingSource ?? string.Empty, out var processingSource ) )
                    {
                        throw new ExporterException( ErrorType.UserError, $"Exporter config `{path}' names an unknown processing source `{trace.ProcessingSource}'." );
                    }

                    // The list mirrors "<trace> [trace options]" as written after -i. The absolute
                    // trace path comes first because ParseUriOrPathWithOptions reads it from index
                    // 0, and Options are passed through without path resolution.
                    var arguments = new[] { Path.GetFullPath( trace.Path, folder ) }.Concat( trace.Options );
                    if( trace.SysConfig.Length > 0 )
                    {
                        // For SysConfig ["a","b"], this appends the metadata-tables option name
                        // followed by the single argument "a,b".
                        arguments = arguments.Concat( new[] { WpaExporterOptions.MetadataTablesOption.Name, string.Join( ",", trace.SysConfig ) } );
                    }

                    try
                    {
                        // The metadata-tables option is the only extra option offered, so the name
                        // appended above is recognised and lands in the trace's ExtensionOptions
                        // under its id.
                        return ParsingUtils.ParseUriOrPathWithOptions( processingSource, arguments.ToArray(), new[] { WpaExporterOptions.MetadataTablesOption } );
                    }
                    catch( CommandLineException ex )
                    {
                        throw new ExporterException( ErrorType.UserError, $"Exporter config `{path}': {ex.Message}" );
                    }
                } ).ToArray() ) ).ToArray();

            // Matching ignores case, so "xml" is accepted. An absent OutputFormat keeps the "Csv"
            // default set in ConfigFile.
            if( !Enum.TryParse( file.OutputFormat, true, out OutputFormat outputFormat ) )
            {
                throw new ExporterException( ErrorType.UserError, $"Exporter config `{path}': output format must be one of the following: {string.Join( ",", Enum.GetNames<OutputFormat>() )}" );
            }

            // Delimiter is read only for Csv output and falls back to a comma when absent; Xml
            // output ignores it.
            ExportOutputOptions outputOptions = outputFormat == OutputFormat.Xml
                ? new XmlOutputOptions()
                : new CsvOutputOptions { Delimiter = file.Delimiter == null ? ',' : ExporterUtil.ParseColumnDelimiter( file.Delimiter, true ) };
            outputOptions.OutputFormat = outputFormat;
            // Without OutputFolder, output goes to the configuration file's own folder.
            outputOptions.OutputDirectory = Path.GetFullPath( file.OutputFolder ?? ".", folder );
            outputOptions.Prefix = file.Prefix ?? string.Empty;
            return new ExporterConfig( profiles, outputOptions );
        }

        private sealed class ConfigFile
        {
            public ConfigProfile[] Profiles { get; set; } = Array.Empty<ConfigProfile>();

            public string OutputFolder { get; set; }

            public string OutputFormat { get; set; } = nameof( Exporter.OutputFormat.Csv );

            public string Delimiter { get; set; }

            public string Prefix { get; set; }
        }

        private sealed class ConfigProfile
        {
            public string Profile { get; set; }

            public ConfigTrace[] Traces { get; set; } = Array.Empty<ConfigTrace>();
        }

        private sealed class ConfigTrace
        {
            public string Path { get; set; }

            public string ProcessingSource { get; set; }

            public string[] Options { get; set; } = Array.Empty<string>();

            public string[] SysConfig { get; set; } = Array.Empty<string>();
        }
    }
}
