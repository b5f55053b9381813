using System;
using System.IO;
using System.Linq;
using System.Text;

namespace WpaExporter.Tests
{
    /// <summary>Writes traces in the XPerf stand-in's text format and builds their event payloads.</summary>
    public static class TraceFiles
    {
        /// <summary>
        /// Provider Guids for event records; regions.xml names the session provider too.
        /// </summary>
        public const string SessionProvider = "b675ec37-bdb6-4648-bc92-f3fdc74d3ca2";
        public const string SyscallProvider = "ce1dbfb4-137e-4da6-87b0-3f59aa102cbc";

        /// <summary>Writes <paramref name="text"/> to a new file in a fresh temp folder and returns its path.</summary>
        public static string Write(string text, string extension = ".etl")
        {
            // A Guid-named folder per call keeps runs and tests apart.
            var folder = Path.Combine(Path.GetTempPath(), "wpaexporter-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var path = Path.Combine(folder, "trace" + extension);
            // Written without a byte-order mark, unlike lost.etl, so both encodings are read.
            File.WriteAllText(path, text, new UTF8Encoding(false));
            return path;
        }

        /// <summary>The parts one after the other, as the hex payload of an <c>event</c> record.</summary>
        public static string Hex(params byte[][] parts) => Convert.ToHexString(parts.SelectMany(p => p).ToArray());

        /// <summary>
        /// BitConverter uses the machine's byte order, little-endian on the usual .NET platforms.
        /// </summary>
        public static byte[] U32(params uint[] values) => values.SelectMany(v => BitConverter.GetBytes(v)).ToArray();

        public static byte[] U64(params ulong[] values) => values.SelectMany(v => BitConverter.GetBytes(v)).ToArray();

        /// <summary>
        /// UTF-16LE with a terminating NUL: "ab" gives 6 bytes.
        /// </summary>
        public static byte[] Utf16z(string text) => Encoding.Unicode.GetBytes(text + "\0");

        /// <summary>An ETW session event payload: 6 counters for a start, 10 for a stop or info.</summary>
        public static string SessionPayload(Guid session, uint loggerMode, string name, string logFile, params uint[] counters) =>
            Hex(session.ToByteArray(), U32(loggerMode), Utf16z(name), Utf16z(logFile), U32(counters));
    }
}
