// Replacement of the Performance Toolkit SDK's time types: written from the callers in this repository.
using System;

namespace Microsoft.Performance.SDK
{
    /// <summary>A point in a trace, in nanoseconds from the trace start.</summary>
    public readonly struct Timestamp : IEquatable<Timestamp>
    {
        public static readonly Timestamp Zero = new Timestamp(0);
        public static readonly Timestamp MinValue = new Timestamp(long.MinValue);
        public static readonly Timestamp MaxValue = new Timestamp(long.MaxValue);

        private readonly long nanoseconds;

        public Timestamp(long nanoseconds)
        {
            this.nanoseconds = nanoseconds;
        }

        public long ToNanoseconds => this.nanoseconds;

        public static TimestampDelta operator -(Timestamp left, Timestamp right) => new TimestampDelta(left.nanoseconds - right.nanoseconds);
        public static bool operator ==(Timestamp left, Timestamp right) => left.nanoseconds == right.nanoseconds;
        public static bool operator !=(Timestamp left, Timestamp right) => left.nanoseconds != right.nanoseconds;
        public static bool operator <(Timestamp left, Timestamp right) => left.nanoseconds < right.nanoseconds;
        public static bool operator >(Timestamp left, Timestamp right) => left.nanoseconds > right.nanoseconds;
        public static bool operator <=(Timestamp left, Timestamp right) => left.nanoseconds <= right.nanoseconds;
        public static bool operator >=(Timestamp left, Timestamp right) => left.nanoseconds >= right.nanoseconds;

        public static Timestamp Min(Timestamp a, Timestamp b) => a < b ? a : b;
        public static Timestamp Max(Timestamp a, Timestamp b) => a > b ? a : b;

        public bool Equals(Timestamp other) => this.nanoseconds == other.nanoseconds;
        public override bool Equals(object obj) => obj is Timestamp other && this.Equals(other);
        public override int GetHashCode() => this.nanoseconds.GetHashCode();
        public override string ToString() => TimestampDelta.FormatSeconds(this.nanoseconds);
    }

    /// <summary>A span of time, in nanoseconds.</summary>
    public readonly struct TimestampDelta
    {
        public static readonly TimestampDelta Zero = new TimestampDelta(0);

        private readonly long nanoseconds;

        public TimestampDelta(long nanoseconds)
        {
            this.nanoseconds = nanoseconds;
        }

        public long ToNanoseconds => this.nanoseconds;

        /// <summary>Seconds with nine decimals, invariant.</summary>
        public override string ToString() => FormatSeconds(this.nanoseconds);

        internal static string FormatSeconds(long nanoseconds) =>
            (nanoseconds / 1_000_000_000m).ToString("F9", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>A closed range of time.</summary>
    public readonly struct TimeRange
    {
        public TimeRange(Timestamp startTime, Timestamp endTime)
        {
            this.StartTime = startTime;
            this.EndTime = endTime;
        }

        public Timestamp StartTime { get; }

        public Timestamp EndTime { get; }

        public TimestampDelta Duration => this.EndTime - this.StartTime;
    }

    /// <summary>A size in bytes.</summary>
    public readonly struct Bytes
    {
        public Bytes(ulong totalBytes)
        {
            this.TotalBytes = totalBytes;
        }

        public ulong TotalBytes { get; }

        public override string ToString() => this.TotalBytes.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }
}
