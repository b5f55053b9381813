// Stand-in for the XPerf trace engine: reads the text trace format of the design notes
// (this machine has no Windows trace engine to read real ETL files).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Microsoft.Performance.SDK;

namespace XPerfCustomDataSource
{
    internal sealed class TraceFile
    {
        public string Path { get; private set; }

        /// <summary>The events and context switches, in file order.</summary>
        public List<Record> Records { get; } = new List<Record>();

        public List<ProcessRecord> Processes { get; } = new List<ProcessRecord>();

        public List<ThreadRecord> Threads { get; } = new List<ThreadRecord>();

        public List<ImageRecord> Images { get; } = new List<ImageRecord>();

        public Dictionary<(Timestamp, uint), ulong[]> Stacks { get; } = new Dictionary<(Timestamp, uint), ulong[]>();

        public List<(Timestamp Time, string Name)> Marks { get; } = new List<(Timestamp, string)>();

        public IEnumerable<EventRecordLine> Events => this.Records.OfType<EventRecordLine>();

        public ulong LostEvents { get; private set; }

        public Timestamp End { get; private set; }

        public static TraceFile Parse(string path)
        {
            var bytes = File.ReadAllBytes(path);
            // Unlike the XPerf engine, which reads binary ETL, this rejects any file that holds a
            // zero byte, a UTF-16 text trace included.
            if (Array.IndexOf(bytes, (byte)0) >= 0)
            {
                throw new InvalidDataException(
                    $"{path} is a binary ETL file: this XPerf stand-in reads only text traces, as there is no Windows trace engine here.");
            }

            var trace = new TraceFile { Path = System.IO.Path.GetFullPath(path) };
            uint pointerSize = 8;
            var lineNumber = 0;
            foreach (var rawLine in System.Text.Encoding.UTF8.GetString(bytes).TrimStart('\uFEFF').Split('\n'))
            {
                lineNumber++;
                var line = rawLine.Split('#')[0].Trim();
                if (line.Length == 0)
                {
                    continue;
                }

                var fields = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                try
                {
                    trace.ParseRecord(fields, ref pointerSize);
                }
                catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is IndexOutOfRangeException)
                {
                    throw new InvalidDataException($"{path}({lineNumber}): bad '{fields[0]}' record: {ex.Message}", ex);
                }
            }

            return trace;
        }

        private void ParseRecord(string[] fields, ref uint pointerSize)
        {
            string Rest(int from) => from < fields.Length ? string.Join(" ", fields.Skip(from)) : throw new IndexOutOfRangeException("a field is missing.");

            if (fields[0] == "pointersize")
            {
                // This applies only to event lines after it. Earlier events keep the size in force
                // when they were read, which is 8 at the start.
                pointerSize = (uint)Number(fields[1]);
                if (pointerSize != 4 && pointerSize != 8)
                {
                    throw new FormatException("the pointer size is 4 or 8.");
                }

                return;
            }

            if (fields[0] == "lost")
            {
                this.LostEvents += Number(fields[1]);
                return;
            }

            var time = new Timestamp((long)Number(fields[1]));
            // End keeps the largest time seen, not the last one, so records need not be in time
            // order.
            this.End = Timestamp.Max(this.End, time);
            switch (fields[0])
            {
                case "process":
                    this.Processes.Add(new ProcessRecord(time, (uint)Number(fields[2]), Rest(3)));
                    break;
                case "thread":
                    this.Threads.Add(new ThreadRecord(time, (uint)Number(fields[2]), (uint)Number(fields[3])));
                    break;
                case "cswitch":
                    this.Records.Add(new ContextSwitch(time, (ushort)Number(fields[2]), (uint)Number(fields[3])));
                    break;
                case "image":
                    this.Images.Add(new ImageRecord(time, (uint)Number(fields[2]), Number(fields[3]), Number(fields[4]), Rest(5)));
                    break;
                case "stack":
                    // A later stack at the same time and thread replaces the earlier one.
                    this.Stacks[(time, (uint)Number(fields[2]))] = fields.Skip(3).Select(Number).ToArray();
                    break;
                case "mark":
                    this.Marks.Add((time, Rest(2)));
                    break;
                case "event":
                    this.Records.Add(new EventRecordLine(
                        time,
                        Guid.Parse(fields[2]),
                        (ushort)Number(fields[3]),
                        (ushort)Number(fields[4]),
                        (byte)Number(fields[5]),
                        fields[6] == "-1" ? uint.MaxValue : (uint)Number(fields[6]),
                        (ushort)Number(fields[7]),
                        fields.Length > 8 ? Convert.FromHexString(fields[8]) : Array.Empty<byte>(),
                        pointerSize));
                    break;
                default:
                    throw new FormatException("unknown record.");
            }
        }

        /// <summary>
        /// Hex needs the 0x prefix, and decimal takes digits only, so a sign fails. A '-1' is
        /// accepted only in an event's thread field.
        /// </summary>
        private static ulong Number(string text) =>
            text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
                ? ulong.Parse(text.Substring(2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture)
                : ulong.Parse(text, NumberStyles.None, CultureInfo.InvariantCulture);

        internal abstract record Record(Timestamp Time);

        internal sealed record ContextSwitch(Timestamp Time, ushort Cpu, uint ThreadId) : Record(Time);

        internal sealed record EventRecordLine(
            Timestamp Time, Guid Provider, ushort Task, ushort Id, byte Opcode, uint ThreadId, ushort Cpu, byte[] Payload, uint PointerSize)
            : Record(Time);

        internal sealed record ProcessRecord(Timestamp Time, uint ProcessId, string Name);

        internal sealed record ThreadRecord(Timestamp Time, uint ThreadId, uint ProcessId);

        internal sealed record ImageRecord(Timestamp Time, uint ProcessId, ulong Base, ulong Size, string Name);
    }
}
