// Replacement of the Performance Toolkit SDK's extensibility types: written from the callers in this repository.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.Performance.SDK
{
    /// <summary>A set that can't be changed once made.</summary>
    public sealed class ReadOnlyHashSet<T> : IReadOnlyCollection<T>
    {
        private readonly HashSet<T> items;

        public ReadOnlyHashSet(ISet<T> items)
        {
            this.items = new HashSet<T>(items);
        }

        public int Count => this.items.Count;

        public bool Contains(T item) => this.items.Contains(item);

        public IEnumerator<T> GetEnumerator() => this.items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}

namespace Microsoft.Performance.SDK.Extensibility
{
    /// <summary>Names a data cooker: the source parser it reads from and its own id.</summary>
    public readonly record struct DataCookerPath(string SourceParserId, string DataCookerId)
    {
        public static DataCookerPath ForSource(string sourceParserId, string dataCookerId) =>
            new DataCookerPath(sourceParserId, dataCookerId);

        public override string ToString() => this.SourceParserId + "/" + this.DataCookerId;
    }

    /// <summary>Names one output of a data cooker.</summary>
    public readonly record struct DataOutputPath(DataCookerPath CookerPath, string OutputId);
}

namespace Microsoft.Performance.SDK.Extensibility.DataCooking
{
    /// <summary>Marks a property of a data cooker as an output that others may query.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public sealed class DataOutputAttribute : Attribute
    {
    }
}

namespace Microsoft.Performance.SDK.Extensibility.DataCooking.SourceDataCooking
{
    /// <summary>How a source data cooker hands on its data.</summary>
    public enum DataProductionStrategy
    {
        PostSourceParsing,
        UseRawProducer,
    }
}
