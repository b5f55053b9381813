/*
 * Tests the options that follow a trace: zooms by -range, -marks and -region set the visible
 * window that clipped and percent durations follow; -slot places a trace in a slot; -tle and -tti
 * tolerate lost or inverted events. WriteZoomFiles adds a zoom profile, its regions file, a trace
 * with two marks and a trace with an out-of-order event.
 */
using Xunit;

namespace WpaExporter.Tests
{
    /// <summary>The trace options after <c>-i &lt;trace&gt;</c>: zooms, slots and the XPerf source's tolerances.</summary>
    public partial class ProgramTests
    {
        // The trace's syscalls run 4000-9000 and 12000-20000 ns; its session 3000-30000 ns.
        private static readonly string ZoomProfile = Profile($"""
            <Regions Path="regions.xml" />
            <Table Guid="{SyscallsGuid}"><Column Name="Duration" /><Column Name="Clipped Duration" /><Column Name="% Duration" /></Table>
            """);

        /// <summary>
        /// For -range 5000 to 15000 ns the window is 10 us. The first syscall, 4000-9000, clips to
        /// 4 us (40%) and 12000-20000 clips to 3 us (30%). A bare 5000 gives the same as 5us. Marks
        /// 2500 and 25000 make 22.5 us, so 5/22.5 = 22.22%. The Session region, 3000-30000, makes
        /// 27 us, so 5/27 = 18.52%.
        /// </summary>
        [Theory]
        [InlineData("-i trace.etl -range 5000 0.015ms", "0.000004000,40", "0.000003000,30")]
        [InlineData("trace.etl -range 5us 15us -delimeter ,", "0.000004000,40", "0.000003000,30")]
        [InlineData("-i marks.etl -marks begin finish", "0.000005000,22.22222222222222", "0.000008000,35.55555555555556")]
        [InlineData("-i trace.etl -region Session", "0.000005000,18.51851851851852", "0.000008000,29.62962962962963")]
        public void ZoomSetsTheVisibleDomainThatClippedAndPercentDurationsFollow(string line, string first, string second)
        {
            this.WriteZoomFiles();

            Assert.Equal(0, this.Run(line + " -profile zoom.wpaProfile -outputfolder out").Code);

            Assert.Equal(
                new[] { "Duration,Clipped Duration,% Duration", "0.000005000," + first, "0.000008000," + second },
                this.Lines("out/Syscalls.csv"));
        }

        [Theory]
        [InlineData("-i marks.etl -marks begin nope", "has no mark `nope' after `begin'")]
        [InlineData("-i trace.etl -region Nope", "has no region `Nope'")]
        public void UnknownMarkOrRegionIsAnErrorThatNamesIt(string line, string message)
        {
            this.WriteZoomFiles();

            var (code, _, error) = this.Run(line + " -profile zoom.wpaProfile -outputfolder out");

            Assert.Equal(1, code);
            Assert.Contains(message, error);
        }

        [Theory]
        [InlineData("lost.etl", "-tle", "lost 1 events; use -tle")]
        [InlineData("inverted.etl", "-tti", "has a time inversion at 0.000000100s; use -tti")]
        public void LostOrInvertedEventsFailTheTraceUnlessTolerated(string trace, string tolerance, string message)
        {
            this.WriteZoomFiles();

            // Without the tolerance the trace fails to load and nothing is exported.
            var (code, _, error) = this.Run($"-i {trace} -profile p1.wpaProfile -outputfolder out");
            Assert.Equal(1, code);
            Assert.Contains(message, error);

            // The same line plus the tolerance must succeed and give the baseline Syscalls table.
            Assert.Equal(0, this.Run($"-i {trace} {tolerance} -profile p1.wpaProfile -outputfolder out").Code);
            Assert.Equal(SyscallLines(','), this.Lines("out/Syscalls.csv"));
        }

        [Theory]
        [InlineData("-range 5", "-range takes 2 argument(s).")]
        [InlineData("-range 5us x", "-range: `x' is no time")]
        [InlineData("-range 15us 5us", "-range: 5us is before 15us.")]
        [InlineData("-slot 0", "-slot: `0' is no slot number")]
        public void BadTraceOptionIsRefusedByBothCommandLines(string option, string message)
        {
            var (code, output, error) = this.Run($"-i trace.etl {option} -profile p1.wpaProfile -outputfolder out");

            Assert.Equal((1, true), (code, output.Contains("Usage:")));
            // Splitting on the message counts its occurrences: exactly two, one from each command
            // line.
            Assert.Equal(2, error.Split(message).Length - 1);
            // A refused option must not even create the output folder.
            Assert.False(System.IO.Directory.Exists(this.PathOf("out")));
        }

        /// <summary>
        /// Without -slot the second trace, lost.etl, supplies the slotted table; -slot 2 on
        /// trace.etl makes it the source instead.
        /// </summary>
        [Theory]
        [InlineData("-i trace.etl -i lost.etl -tle", "lost_Syscalls.csv")]
        [InlineData("-i trace.etl -slot 2 -i lost.etl -tle", "trace_Syscalls.csv")]
        public void ProfileTableWithASlotComesOnlyFromTheTraceInThatSlot(string traces, string file)
        {
            this.WriteFile("slot.wpaProfile", Profile($"<Table Guid=\"{SyscallsGuid}\" Slot=\"2\"><Column Name=\"Duration\" /></Table>"));

            Assert.Equal(0, this.Run(traces + " -profile slot.wpaProfile -outputfolder out").Code);

            // A slotted table is exported once, from one trace, yet still carries that trace's
            // prefix.
            Assert.Equal(new[] { file }, this.Files("out"));
        }

        private void WriteZoomFiles()
        {
            this.WriteFile("zoom.wpaProfile", ZoomProfile);
            this.WriteFile("regions.xml", $"""
                <Regions><Region Name="Session">
                  <Start Provider="{TraceFiles.SessionProvider}" Id="10" /><Stop Provider="{TraceFiles.SessionProvider}" Id="11" />
                </Region></Regions>
                """);
            // The marks come before the trace's records, at 2500 and 25000 ns.
            this.WriteFile("marks.etl", "mark 2500 begin\nmark 25000 finish\n" + Trace);
            // An exit event at 100 ns after records up to 30000 ns is what the error reports as
            // the inversion at 0.000000100s.
            this.WriteFile("inverted.etl", Trace + $"\nevent 100 {TraceFiles.SyscallProvider} 0 0 52 1204 0 00000000");
        }
    }
}
