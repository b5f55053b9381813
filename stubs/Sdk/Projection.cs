// Replacement of the Performance Toolkit SDK's projections: written from the callers in this repository.
using System;

namespace Microsoft.Performance.SDK.Processing
{
    /// <summary>Maps a row index to a cell value.</summary>
    public interface IProjection<TSource, TResult>
    {
        Type SourceType { get; }

        Type ResultType { get; }

        TResult this[TSource value] { get; }
    }

    /// <summary>A function of a row and two values, for <see cref="Projection.Select"/>.</summary>
    public interface IFunc<TSource, T1, T2, TResult>
    {
        TResult Invoke(TSource value, T1 first, T2 second);
    }

    /// <summary>A projection whose values depend on the visible domain, which the host sets before it reads them.</summary>
    public interface IVisibleDomainSensitiveProjection
    {
        void NotifyVisibleDomainChanged(TimeRange visibleDomain);
    }

    public static class Projection
    {
        public static IProjection<int, T> CreateUsingFuncAdaptor<T>(Func<int, T> func) =>
            new Projected<int, T>((i, _) => func(i));

        public static IProjection<int, T> Constant<T>(T value) =>
            new Projected<int, T>((i, _) => value);

        public static IProjection<int, T> Index<T>(ProcessedEventData<T> data) =>
            new Projected<int, T>((i, _) => data[(uint)i]);

        public static IProjection<TSource, TResult> Compose<TSource, TMiddle, TResult>(
            this IProjection<TSource, TMiddle> source,
            Func<TMiddle, TResult> func) =>
            new Projected<TSource, TResult>((i, _) => func(source[i]), source);

        public static IProjection<TSource, TResult> Select<TSource, T1, T2, TResult>(
            IProjection<TSource, T1> first,
            IProjection<TSource, T2> second,
            IFunc<TSource, T1, T2, TResult> func) =>
            new Projected<TSource, TResult>((i, _) => func.Invoke(i, first[i], second[i]), first, second);

        /// <summary>Clips a time into the visible domain.</summary>
        public static class ClipTimeToVisibleDomain
        {
            public static IProjection<int, Timestamp> Create(IProjection<int, Timestamp> times) =>
                new Projected<int, Timestamp>(
                    (i, domain) => Timestamp.Max(domain.StartTime, Timestamp.Min(domain.EndTime, times[i])),
                    times);
        }

        /// <summary>A duration as a percentage of the visible domain.</summary>
        public static class VisibleDomainRelativePercent
        {
            public static IProjection<int, double> Create(IProjection<int, TimestampDelta> durations) =>
                new Projected<int, double>(
                    (i, domain) => domain.Duration.ToNanoseconds == 0
                        ? 0
                        : 100.0 * durations[i].ToNanoseconds / domain.Duration.ToNanoseconds,
                    durations);
        }

        private sealed class Projected<TSource, TResult> : IProjection<TSource, TResult>, IVisibleDomainSensitiveProjection
        {
            private readonly Func<TSource, TimeRange, TResult> func;
            private readonly object[] sources;
            private TimeRange visibleDomain;

            public Projected(Func<TSource, TimeRange, TResult> func, params object[] sources)
            {
                this.func = func;
                this.sources = sources;
            }

            public Type SourceType => typeof(TSource);

            public Type ResultType => typeof(TResult);

            public TResult this[TSource value] => this.func(value, this.visibleDomain);

            public void NotifyVisibleDomainChanged(TimeRange visibleDomain)
            {
                this.visibleDomain = visibleDomain;
                foreach (var source in this.sources)
                {
                    (source as IVisibleDomainSensitiveProjection)?.NotifyVisibleDomainChanged(visibleDomain);
                }
            }
        }
    }
}
