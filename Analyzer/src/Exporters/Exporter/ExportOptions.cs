/*
 * This file holds the exporter's error type, the output writers and the command-line options.
 * ExportOutputOptions builds each file's path from the folder, prefix, sanitized name and format.
 * It creates the folder and hands an open writer to the CSV or XML subclass, which writes the
 * header or table name and then the rows as they are produced. ExporterUtil parses the CSV
 * delimiter, and WpaExporterOptions lists the options of the current and legacy command lines,
 * keyed by identity objects.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Microsoft.Performance.Events;
using Microsoft.Performance.SDK.Processing;
using Microsoft.Performance.Shell;
using Microsoft.Performance.Shell.CommandLines;
using XPerfCustomDataExtensions;

namespace Microsoft.Performance.Exporter
{
    public sealed class ExporterException : Exception
    {
        /// <summary>
        /// Uses 1 as the exit code.
        /// </summary>
        public ExporterException( ErrorType errorType, string message )
            : this( errorType, 1, message )
        {
        }

        public ExporterException( ErrorType errorType, int errorCode, string message )
            : base( message )
        {
            this.ErrorType = errorType;
            this.ErrorCode = errorCode;
        }

        public ErrorType ErrorType { get; }

        /// <summary>
        ///     The program's exit code.
        /// </summary>
        public int ErrorCode { get; }
    }

    public enum OutputFormat
    {
        Csv,
        Xml,
    }

    /// <summary>
    ///     Where and how the tables are written: <c>&lt;OutputDirectory&gt;/&lt;Prefix&gt;&lt;name&gt;.&lt;format&gt;</c>.
    /// </summary>
    public abstract class ExportOutputOptions
    {
        public OutputFormat OutputFormat { get; set; }

        /// <summary>
        /// The current directory at the time the options object is created.
        /// </summary>
        public string OutputDirectory { get; set; } = Directory.GetCurrentDirectory();

        public string Prefix { get; set; } = string.Empty;

        /// <summary>
        ///     Writes a table to <c>&lt;OutputDirectory&gt;/&lt;Prefix&gt;&lt;fileName&gt;</c> with the format's extension.
        ///     A character that a file name can't hold (a path separator) becomes <c>_</c>, so the file stays in the folder.
        /// </summary>
        internal void Write( string fileName, string tableName, IReadOnlyList<string> columns, IEnumerable<string[]> rows )
        {
            // Creates missing parent folders too, and does nothing when the folder already exists.
            Directory.CreateDirectory( this.OutputDirectory );
            // Only the file name is sanitized, not the prefix. With prefix run1_, name boot/CPU
            // and Csv, the split on '/' gives run1_boot_CPU.csv; the extension is the lower-cased
            // enum name.
            var path = Path.Combine( this.OutputDirectory, this.Prefix + string.Join( "_", fileName.Split( Path.GetInvalidFileNameChars() ) ) + "." + this.OutputFormat.ToString().ToLowerInvariant() );
            // An existing file of the same name is overwritten, and disposing the writer flushes
            // it once the rows are written.
            using var writer = new StreamWriter( path );
            this.Write( writer, tableName, columns, rows );
        }

        protected abstract void Write( TextWriter writer, string tableName, IReadOnlyList<string> columns, IEnumerable<string[]> rows );
    }

    /// <summary>
    ///     A header of column names, then a line a row; a field holding the delimiter, a quote or a
    ///     line break is quoted, its quotes doubled.
    /// </summary>
    public sealed class CsvOutputOptions : ExportOutputOptions
    {
        /// <summary>
        /// Changed through the -delimiter option; it must be a character that Quote can protect.
        /// </summary>
        public char Delimiter { get; set; } = ',';

        protected override void Write( TextWriter writer, string tableName, IReadOnlyList<string> columns, IEnumerable<string[]> rows )
        {
            // The header goes first and is quoted like any other field.
            foreach( var fields in rows.Prepend( columns.ToArray() ) )
            {
                writer.WriteLine( string.Join( this.Delimiter, fields.Select( this.Quote ) ) );
            }
        }

        /// <summary>
        /// Fields without special characters are written as they are. With a comma delimiter, x,y
        /// becomes "x,y" and a"b becomes "a""b".
        /// </summary>
        internal string Quote( string field ) =>
            field.IndexOfAny( new[] { this.Delimiter, '"', '\r', '\n' } ) < 0
                ? field
                : "\"" + field.Replace( "\"", "\"\"" ) + "\"";
    }

    /// <summary>
    ///     <c>&lt;Table Name="…"&gt;&lt;Row&gt;&lt;Column Name="…"&gt;value&lt;/Column&gt;…&lt;/Row&gt;…&lt;/Table&gt;</c>.
    /// </summary>
    public sealed class XmlOutputOptions : ExportOutputOptions
    {
        protected override void Write( TextWriter writer, string tableName, IReadOnlyList<string> columns, IEnumerable<string[]> rows )
        {
            // Disposing the XmlWriter at the end of the method flushes it into the caller's
            // writer.
            using var xml = XmlWriter.Create( writer, new XmlWriterSettings { Indent = true } );
            xml.WriteStartElement( "Table" );
            xml.WriteAttributeString( "Name", tableName );
            foreach( var row in rows )
            {
                xml.WriteStartElement( "Row" );
                // Each row is read by the header's column count, so every row must hold at least
                // that many fields, as Write's rows do; WriteString escapes markup characters in
                // the values.
                for( var i = 0; i < columns.Count; i++ )
                {
                    xml.WriteStartElement( "Column" );
                    xml.WriteAttributeString( "Name", columns[i] );
                    xml.WriteString( row[i] );
                    xml.WriteEndElement();
                }

                xml.WriteEndElement();
            }

            xml.WriteEndElement();
        }
    }

    public static class ExporterUtil
    {
        /// <summary>
        ///     A single character, or <c>\t</c> for a tab.
        /// </summary>
        /// <param name="throwOnError">Throw an <see cref="ExporterException"/>; else write the error and return '\0'.</param>
        public static char ParseColumnDelimiter( string rawDelimiter, bool throwOnError )
        {
            // The two characters backslash and t, as typed on a command line.
            if( rawDelimiter == "\\t" )
            {
                return '\t';
            }

            // A single character other than a quote or a line break; ";" gives ';', while null, ""
            // or "ab" are rejected.
            if( rawDelimiter?.Length == 1 && rawDelimiter[0] != '"' && rawDelimiter[0] != '\r' && rawDelimiter[0] != '\n' )
            {
                return rawDelimiter[0];
            }

            var message = $"The delimiter `{rawDelimiter}' must be one character other than a quote or a line break, or \\t for a tab.";
            if( throwOnError )
            {
                throw new ExporterException( ErrorType.UserError, message );
            }

            // Without throwing, the error is logged and '\0' is returned as a marker the caller
            // must check.
            WpaEvents.Log.LogErrorAndWriteToConsole( ErrorType.CommandLineError, message );
            return '\0';
        }
    }

    /// <summary>
    ///     The options of wpaexporter beside the shell's.
    /// </summary>
    public static class WpaExporterOptions
    {
        public static class Ids
        {
            /// <summary>
            /// Plain objects, so options are told apart by reference; different switches can share
            /// one Id.
            /// </summary>
            public static readonly object ExporterConfig = new object();
            public static readonly object MetadataTables = new object();
            public static readonly object OutputFolder = new object();
            public static readonly object OutputFormat = new object();
            public static readonly object Delimiter = new object();
            public static readonly object Prefix = new object();
        }

        public static readonly Option ExporterConfigOption = new Option( Ids.ExporterConfig, "-exporterconfig", 1, 1, "<config_file>    A configuration file describing the traces and profiles to export." );

        public static readonly Option OutputFolderOption = new Option( Ids.OutputFolder, "-outputfolder", 1, 1, "<folder>    Folder to which to output the exported tables." );

        public static readonly Option OutputFormatOption = new Option( Ids.OutputFormat, "-outputformat", 1, 1, "<format>    csv (default) or xml." );

        public static readonly Option DelimiterOption = new Option( Ids.Delimiter, "-delimiter", 1, 1, "<char>    Separator between values in the CSV; \\t for a tab. Defaults to , (comma)." );

        public static readonly Option PrefixOption = new Option( Ids.Prefix, "-prefix", 1, 1, "<prefix>    String to prepend to all the output filenames." );

        public static readonly LegacyOption MetadataTablesOption = new LegacyOption( Ids.MetadataTables, "-sysconfig", 1, 1, "<table>,...    Export the trace's System Configuration tables." );

        /// <summary>
        ///     The general options of the command line.
        /// </summary>
        public static IEnumerable<Option> Get() =>
            new[] { ExporterConfigOption, OutputFolderOption, OutputFormatOption, DelimiterOption, PrefixOption };

        /// <summary>
        ///     The options of the legacy command line (<see cref="Microsoft.Performance.Analyzer.LegacyProgram.ShowLegacyHelp"/>).
        /// </summary>
        public static IEnumerable<Option> GetLegacy()
        {
            // The legacy delimiter switch is -delimeter; it shares Ids.Delimiter and the
            // description, so it reaches the same value as -delimiter.
            var options = new List<Option>
            {
                CommandLine.MainOptions.InputFile,
                CommandLine.MainOptions.Profile,
                ExporterConfigOption,
                new Option( Ids.Delimiter, "-delimeter", 1, 1, DelimiterOption.Description ),
                PrefixOption,
                OutputFolderOption,
                new Option( XPerfOptions.Ids.Symbols, "-symbols", 0, 0, "Enable symbol loading." ),
                new Option( XPerfOptions.Ids.SymbolsCacheOnly, "-symcacheonly", 0, 0, "Symbol loading only uses existing symcache files." ),
                new Option( Ids.MetadataTables, MetadataTablesOption.Name, 1, 1, MetadataTablesOption.Description ),
                OutputFormatOption,
                new Option( CommandLine.MainOptions.Ids.Help, "-h", 0, 0, "Display help screen." ),
                new Option( CommandLine.MainOptions.Ids.Help, "/?", 0, 0, "Display help screen." ),
            };

            // Internal builds add the unified-trace, intervals XML and PerfTrack manifest
            // switches.
            if( WpaApplication.IsInternalBuild )
            {
                options.Add( new Option( CommandLine.MainOptions.Ids.Unified, "-u", 2, int.MaxValue, "<1.etl> <2.etl> [unified trace options]" ) );
                options.Add( new Option( XPerfOptions.Ids.IntervalsXmlManifestFiles, "-intervalsxml", 1, int.MaxValue, "<manifest> ...    Load intervals XML" ) );
                options.Add( new Option( XPerfOptions.Ids.PerfTrackManifestFiles, "-ptxml", 1, int.MaxValue, "<manifest> ...    Load PerfTrack manifest(s)" ) );
            }

            return options;
        }
    }
}
