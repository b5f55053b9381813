/*
 * Drives the exporter end to end through Program.Main and checks its exit code, captured standard
 * output and error, and the CSV or XML files it writes. Each test gets a fresh temp folder from
 * TraceFiles.Write. The constructor adds a copy of the trace with one lost event, three profiles
 * and a JSON exporter config to that folder, and Run makes the folder the current directory so
 * relative paths resolve there. Command lines the new parser does not take are tried by a legacy
 * program, which announces itself on standard error and words its errors differently. Run swaps
 * the process-wide console writers and current directory, so the class runs serially in the
 * Console collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Microsoft.Performance.Analyzer;
using Microsoft.Performance.SDK.Runtime.Discovery;
using Microsoft.Performance.SDK.Runtime.NetCoreApp.Discovery;
using Microsoft.Performance.Shell;
using Xunit;

namespace WpaExporter.Tests
{
    /// <summary>Tests that write the console (process-wide) run one at a time, never beside other tests.</summary>
    [CollectionDefinition("Console", DisableParallelization = true)]
    public sealed class ConsoleCollection
    {
    }

    /// <summary>wpaexporter run through <see cref="Program.Main"/>, in a fresh folder holding its traces, profiles and config.</summary>
    [Collection("Console")]
    public partial class ProgramTests
    {
        /// <summary>
        /// Profiles name tables by these Guids: the asserts show this one yields Syscalls.csv and
        /// the next one ETW Session Info.csv.
        /// </summary>
        private const string SyscallsGuid = "{C20C2296-D85F-4227-92BD-F8E7F87A3010}";
        private const string SessionsGuid = "{4CE389E6-252E-43E4-BFFF-55094D49D382}";
        /// <summary>
        /// Tests look for this text on standard error to tell whether the legacy program handled
        /// the run.
        /// </summary>
        private const string LegacyNotice = "Attempting to use legacy parser.";

        // example/example.etl, with a session name holding a quote and a process name holding a comma.
        private static readonly string Trace = $"""
            process 0 4 System
            process 1000 812 app,1.exe
            thread 0 8 4
            thread 1000 1204 812
            image 0 0 0xfffff80000000000 0x800000 ntoskrnl.exe
            image 1000 812 0x7ff600000000 0x40000 app.exe
            cswitch 2000 0 1204
            event 3000 {TraceFiles.SessionProvider} 2 10 0 1204 0 {SessionPayload(4, 32, 64, 8, 6, 0)}
            stack 4000 1204 0xfffff80000123456 0x7ff600001234
            event 4000 {TraceFiles.SyscallProvider} 0 0 51 1204 0 5634120000F8FFFF
            event 9000 {TraceFiles.SyscallProvider} 0 0 52 1204 0 00000000
            event 12000 {TraceFiles.SyscallProvider} 0 0 51 -1 0 1000200000F8FFFF
            event 20000 {TraceFiles.SyscallProvider} 0 0 52 -1 0 220000C0
            event 30000 {TraceFiles.SessionProvider} 2 11 0 1204 0 {SessionPayload(4, 32, 64, 8, 6, 0, 3, 0, 0, 17)}
            """;

        /// <summary>
        /// Asks for three Syscalls columns and two session columns; StartProcess comes out as
        /// "app,1.exe (812)", the process name followed by its id.
        /// </summary>
        private static readonly string Profile1 = Profile($"""
            <Table Guid="{SyscallsGuid}"><Column Name="Stack" /><Column Name="Duration" /><Column Name="Thread Id" /></Table>
            <Table Guid="{SessionsGuid}"><Column Name="SessionName" /><Column Name="StartProcess" /></Table>
            """);

        /// <summary>
        /// Differs per test because xUnit builds a new instance for each test case, so outputs of
        /// one test never meet another's.
        /// </summary>
        private readonly string folder;

        public ProgramTests()
        {
            // Taking the folder from the written trace's path means trace.etl already sits in it
            // under that name.
            this.folder = Path.GetDirectoryName(TraceFiles.Write(Trace));
            // UTF-8 with a byte-order mark, as Windows tools often write it.
            File.WriteAllText(this.PathOf("lost.etl"), "lost 1\n" + Trace, System.Text.Encoding.UTF8);
            // p1 and p2 both name Syscalls, so exporting both from one trace needs the preset
            // suffix to keep their files apart.
            this.WriteFile("p1.wpaProfile", Profile1);
            this.WriteFile("p2.wpaProfile", Profile($"<Table Guid=\"{SyscallsGuid}\" Preset=\"By Thread\" />"));
            // Holds text that is no XML, so both command lines' profile errors can be checked.
            this.WriteFile("bad.wpaProfile", "not a profile");
            // The processing source is named in another case than its own: both command lines ignore case.
            this.WriteFile("cfg/cfg.json", """
                { "Profiles": [ { "Profile": "../p1.wpaProfile",
                    "Traces": [ { "Path": "../lost.etl", "ProcessingSource": "xperf", "Options": ["-tle"], "SysConfig": ["Trace Info"] } ] } ],
                  "OutputFolder": "out", "OutputFormat": "Csv", "Delimiter": ";", "Prefix": "run1_" }
                """);
        }

        /// <summary>
        /// Each directory gets its own loader, so sources found in one cannot show up in the
        /// other's result.
        /// </summary>
        [Fact]
        public void PluginLoaderFindsXPerfAndThePluginTablesOnlyWhereTheyAre()
        {
            PluginLoader Load(string directory)
            {
                var loader = new PluginLoader(x => new SandboxPreloadValidator(x, VersionChecker.Create()));
                loader.Load(directory);
                return loader;
            }

            // Assert.Single fails unless the default root yields exactly one processing source.
            var xperf = Assert.Single(Load(PluginLoader.DefaultExtensibilityRoot).ProcessingSources);

            // Sorting ordinally makes the check independent of the order the tables are loaded in.
            Assert.Equal(
                new[] { "ETW Session Info", "Syscalls", "Trace Info" },
                xperf.Instance.DataTables.Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal));
            // The test folder holds only traces, profiles and config, so loading it must find no
            // source.
            Assert.Empty(Load(this.folder).ProcessingSources);
        }

        /// <summary>
        /// An empty line splits to no arguments and, like -h and /?, gives the short help; only
        /// -help adds the XPerf trace options.
        /// </summary>
        [Theory]
        [InlineData("", "-delimeter <char>")]
        [InlineData("-h", "-delimeter <char>")]
        [InlineData("/?", "-delimeter <char>")]
        [InlineData("-help", "Trace options of XPerf traces:")]
        public void HelpIsWrittenToStandardOutput(string line, string distinctive)
        {
            var (code, output, _) = this.Run(line);

            Assert.Equal(0, code);
            Assert.Contains(distinctive, output);
        }

        [Fact]
        public void NewCommandLineWritesEachProfileTableWithItsColumns()
        {
            var (code, _, error) = this.Run("-i trace.etl -profile p1.wpaProfile -outputfolder out");

            // Comparing a tuple checks the exit code and the empty error output in one assert and
            // reports both on failure.
            Assert.Equal((0, string.Empty), (code, error));
            // With a single trace the files carry no trace prefix, and only the two tables p1
            // names are written.
            Assert.Equal(new[] { "ETW Session Info.csv", "Syscalls.csv" }, this.Files("out"));
            Assert.Equal(SyscallLines(','), this.Lines("out/Syscalls.csv"));
        }

        [Fact]
        public void PrefixAndXmlFormatChangeTheFiles()
        {
            // The prefix goes before the table name, and xml changes both the content and the
            // extension.
            Assert.Equal(0, this.Run("-i trace.etl -profile p1.wpaProfile -outputfolder out -prefix run_ -outputformat xml").Code);

            var syscalls = XDocument.Load(this.PathOf("out/run_Syscalls.xml")).Root;
            Assert.Equal(("Syscalls", 2), ((string)syscalls.Attribute("Name"), syscalls.Elements("Row").Count()));
            // Duration 9000 - 4000 = 5000 ns = 0.000005000 s; the stack lists app.exe before
            // ntoskrnl.exe although the stack record gives the kernel address first.
            Assert.Equal(
                new[] { "Stack=app.exe+0x1234/ntoskrnl.exe+0x123456", "Duration=0.000005000", "Thread Id=1204" },
                syscalls.Element("Row").Elements("Column").Select(c => $"{c.Attribute("Name").Value}={c.Value}"));
            // XML keeps the quotes of the session name literal where CSV doubles them.
            Assert.Equal("NT \"Kernel\"", XDocument.Load(this.PathOf("out/run_ETW Session Info.xml")).Root.Element("Row").Element("Column").Value);
        }

        [Fact]
        public void FilesAreNamedAfterTheirTraceWhenAProfileIsExportedFromSeveral()
        {
            // Each trace's options follow its -i, so -tle applies only to lost.etl.
            Assert.Equal(0, this.Run("-i trace.etl -i lost.etl -tle -profile p1.wpaProfile -profile p2.wpaProfile -outputfolder out").Code);

            // With several traces every file starts with its trace's name minus extension, and a
            // preset adds "_" and the preset's name after the table.
            Assert.Equal(
                new[]
                {
                    "lost_ETW Session Info.csv", "lost_Syscalls.csv", "lost_Syscalls_By Thread.csv",
                    "trace_ETW Session Info.csv", "trace_Syscalls.csv", "trace_Syscalls_By Thread.csv",
                },
                this.Files("out"));
            // lost.etl is the same trace behind a lost-event line, so once tolerated its export
            // matches trace.etl's.
            Assert.Equal(SyscallLines(','), this.Lines("out/lost_Syscalls.csv"));
        }

        [Fact]
        public void LineTheNewParserRejectsIsExportedByTheLegacyProgram()
        {
            // The new parser refuses -symbols and -delimeter, so the legacy program writes the
            // table, with ; as the delimiter.
            var (code, _, error) = this.Run("-i trace.etl -profile p1.wpaProfile -symbols -delimeter ; -outputfolder out");

            Assert.Equal(0, code);
            Assert.Contains(LegacyNotice, error);
            Assert.Equal(SyscallLines(';'), this.Lines("out/Syscalls.csv"));
        }

        /// <summary>
        /// The config's relative paths resolve from cfg/, so its OutputFolder lands at cfg/out.
        /// Options after the config override its folder, delimiter and prefix, and -delimeter hands
        /// the run to the legacy program. The config's -tle lets lost.etl load, and its SysConfig
        /// writes Trace Info.
        /// </summary>
        [Theory]
        [InlineData("", "cfg/out/run1_", ';', false)]
        [InlineData(" -outputfolder out -delimiter | -prefix p_", "out/p_", '|', false)]
        [InlineData(" -delimeter | -outputfolder out", "out/", '|', true)]
        public void ExporterConfigGivesTheProfilesTracesAndOutputOptions(string options, string output, char delimiter, bool legacy)
        {
            var (code, _, error) = this.Run("-exporterconfig cfg/cfg.json" + options);

            Assert.Equal((0, legacy), (code, error.Contains(LegacyNotice)));
            Assert.Equal(SyscallLines(delimiter), this.Lines(output + "Syscalls.csv"));
            Assert.Contains($"Events Lost{delimiter}1", this.Lines(output + "Trace Info.csv"));
        }

        [Fact]
        public void SysConfigExportsTheTraceInfoOfEachTrace()
        {
            // An array rather than a string, because "Trace Info" holds a space that the string
            // overload of Run would split.
            var args = new[] { "-i", "trace.etl", "-sysconfig", "Trace Info", "-i", "lost.etl", "-tle", "-sysconfig", "Trace Info", "-outputfolder", "out" };

            Assert.Equal(0, this.Run(args).Code);

            Assert.Equal(new[] { "lost_Trace Info.csv", "trace_Trace Info.csv" }, this.Files("out"));
            // End is the last event at 30000 ns, Events counts the six event records, and Path is
            // the trace's full path in the test folder.
            Assert.Equal(
                new[] { "Name,Value", "Path," + this.PathOf("trace.etl"), "Start,0.000000000", "End,0.000030000", "Events,6", "Events Lost,0", "Processes,2" },
                this.Lines("out/trace_Trace Info.csv"));
            // The lost line of lost.etl shows up as one lost event.
            Assert.Contains("Events Lost,1", this.Lines("out/lost_Trace Info.csv"));
        }

        /// <summary>
        /// Rows whose flag is true also expect the usage text on standard output; the two rows
        /// exiting with 2 print no usage.
        /// </summary>
        [Theory]
        [InlineData("-i trace.etl -profile p1.wpaProfile -outputformat json", 1, "Output format must be one of the following: Csv,Xml", false)]
        [InlineData("-i trace.etl -profile p1.wpaProfile -delimiter ;;", 1, "The delimiter `;;'", false)]
        [InlineData("-i trace.etl -profile bad.wpaProfile", 1, "Error (BadProfile)", false)]
        [InlineData("-i trace.etl", 2, "Missing required parameters.", false)]
        [InlineData("-profile p1.wpaProfile -outputfolder out", 2, "Missing required parameters.", false)]
        [InlineData("-exporterconfig cfg/cfg.json -i trace.etl -profile p1.wpaProfile", 1, "Either a configuration file or a trace/profile combination may be specified, but not both", false)]
        [InlineData("-i missing.etl -profile p1.wpaProfile", 1, "Trace `missing.etl' does not exist.", true)]
        [InlineData("trace.etl -profile p1.wpaProfile -outputformat json", 1, "Unknown output format json", true)]
        [InlineData("trace.etl -profile bad.wpaProfile", 1, "bad.wpaProfile) cannot be parsed", true)]
        [InlineData("-exporterconfig cfg/cfg.json trace.etl -profile p1.wpaProfile", 1, "Either a configuration file or a trace/profile combination may be specified, but not both", true)]
        [InlineData("trace.etl", 1, "No data to export was specified", true)]
        public void ErrorIsWrittenToStandardErrorWithTheHelpOrAnExitCode(string line, int exitCode, string message, bool help)
        {
            var (code, output, error) = this.Run(line);

            Assert.Equal((exitCode, help), (code, output.Contains("Usage:")));
            Assert.Contains(message, error);
            // Only the top of the test folder is searched, so this checks that no CSV was written
            // there.
            Assert.Empty(Directory.GetFiles(this.folder, "*.csv"));
        }

        /// <summary>
        /// A comma delimiter quotes both fields, but with a tab the process name's comma needs no
        /// quotes. "\\t" passes a backslash and a t, which comes out as a real tab.
        /// </summary>
        [Theory]
        [InlineData(",", "\"NT \"\"Kernel\"\"\",\"app,1.exe (812)\"")]
        [InlineData("\\t", "\"NT \"\"Kernel\"\"\"\tapp,1.exe (812)")]
        public void CsvFieldIsQuotedWhenItHoldsTheDelimiterOrAQuote(string delimiter, string row)
        {
            Assert.Equal(0, this.Run("-i trace.etl -profile p1.wpaProfile -outputfolder out -delimiter " + delimiter).Code);

            // Index 1 is the first row after the header.
            Assert.Equal(row, this.Lines("out/ETW Session Info.csv")[1]);
        }

        [Fact]
        public void ProfileColumnsMatchByGuidThenByNameAndPresetsByName()
        {
            this.WriteFile("p3.wpaProfile", Profile($"""
                <Table Guid="{SyscallsGuid}" />
                <Table Guid="{SyscallsGuid}" Preset="By Thread" />
                <Table Guid="{SessionsGuid}">
                  <Column Guid="41F74121-5C6A-4480-9829-5D3F98FAED00" Name="EventsLost" />
                  <Column Guid="{Guid.NewGuid()}" Name="eventslost" />
                  <Column Name="No Such Column" />
                </Table>
                <Table Guid="{SyscallsGuid}" Preset="Read/Write"><Column Name="Thread Id" /></Table>
                """));

            Assert.Equal(0, this.Run("-i trace.etl -profile p3.wpaProfile -outputfolder out").Code);

            // A table with no columns gets its default column set, and a preset with no columns
            // gets the preset's own.
            Assert.Equal("Process Name,Process Id,Thread Id,Function,Count,Duration,Clipped Duration,% Duration", this.Lines("out/Syscalls.csv")[0]);
            Assert.Equal("Thread Id,Process Name,Function,Address,Return Value,Start Time,End Time,Duration,Stack", this.Lines("out/Syscalls_By Thread.csv")[0]);
            // The first column's Guid outweighs its Name, the random Guid falls back to a name
            // match ignoring case, and the unknown column is dropped.
            Assert.Equal(new[] { "SessionName,EventsLost", "\"NT \"\"Kernel\"\"\",3" }, this.Lines("out/ETW Session Info.csv"));
            // The slash in "Read/Write" becomes an underscore in the file name, and the listed
            // column replaces the preset's columns.
            Assert.Equal(new[] { "Thread Id", "1204", "1204" }, this.Lines("out/Syscalls_Read_Write.csv"));
        }

        /// <summary>
        /// Every session event carries the same session Guid, and the quote in the name exercises
        /// CSV and XML escaping.
        /// </summary>
        private static string SessionPayload(params uint[] counters) =>
            TraceFiles.SessionPayload(new Guid("6a9f2c1e-0000-4080-0000-0000beef1000"), 0x10, "NT \"Kernel\"", @"C:\traces\kernel.etl", counters);

        private static string Profile(string tables) => $"<?xml version=\"1.0\" encoding=\"utf-8\"?><WpaProfileContainer>{tables}</WpaProfileContainer>";

        /// <summary>The Syscalls table of <c>p1.wpaProfile</c>: stacks outermost frame first, times in seconds.</summary>
        private static string[] SyscallLines(char d) => new[]
        {
            $"Stack{d}Duration{d}Thread Id",
            $"app.exe+0x1234/ntoskrnl.exe+0x123456{d}0.000005000{d}1204",
            $"{d}0.000008000{d}1204",
        };

        private string PathOf(string relativePath) => Path.Combine(this.folder, relativePath);

        private void WriteFile(string relativePath, string text)
        {
            // Creates missing parent folders, such as cfg for cfg/cfg.json.
            Directory.CreateDirectory(Path.GetDirectoryName(this.PathOf(relativePath)));
            File.WriteAllText(this.PathOf(relativePath), text);
        }

        private string[] Lines(string relativePath) => File.ReadAllLines(this.PathOf(relativePath));

        /// <summary>
        /// Returns bare file names sorted ordinally, so expected arrays can be written in a fixed
        /// order.
        /// </summary>
        private string[] Files(string relativePath) =>
            Directory.GetFiles(this.PathOf(relativePath)).Select(Path.GetFileName).OrderBy(x => x, StringComparer.Ordinal).ToArray();

        /// <summary>
        /// Splitting on spaces and dropping empties turns "" into no arguments, and no argument can
        /// hold a space.
        /// </summary>
        private (int Code, string Out, string Error) Run(string line) => this.Run(line.Split(' ', StringSplitOptions.RemoveEmptyEntries));

        /// <summary>Runs the program in the test's folder (relative paths and default outputs land there), capturing the console.</summary>
        private (int Code, string Out, string Error) Run(string[] args)
        {
            // The writers and directory are saved first so the finally block can put them back.
            var (stdout, stderr, directory) = (Console.Out, Console.Error, Environment.CurrentDirectory);
            var (output, error) = (new StringWriter(), new StringWriter());
            Console.SetOut(output);
            Console.SetError(error);
            Environment.CurrentDirectory = this.folder;
            try
            {
                return (Program.Main(args), output.ToString(), error.ToString());
            }
            finally
            {
                // Restoring in finally still happens when Main throws, so later tests see the real
                // console and directory.
                Console.SetOut(stdout);
                Console.SetError(stderr);
                Environment.CurrentDirectory = directory;
            }
        }
    }
}
