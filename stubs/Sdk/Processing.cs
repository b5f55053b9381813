// Replacement of the Performance Toolkit SDK's processing types: written from the callers in this repository.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Performance.SDK.Extensibility;

namespace Microsoft.Performance.SDK.Processing
{
    /// <summary>Data that a cooker gathers while the trace is processed and finalizes at its end.</summary>
    public sealed class ProcessedEventData<T>
    {
        private readonly List<T> events = new List<T>();

        public uint Count => (uint)this.events.Count;

        public bool IsFinalized { get; private set; }

        public T this[uint index] => this.events[(int)index];

        public void AddEvent(T item)
        {
            if (this.IsFinalized)
            {
                throw new InvalidOperationException("The data is finalized.");
            }

            this.events.Add(item);
        }

        public void FinalizeData()
        {
            this.IsFinalized = true;
        }
    }

    /// <summary>Data that a cooker hands on element by element, to whoever subscribed.</summary>
    public sealed class StreamingData<T>
    {
        private readonly List<Action<T>> subscribers = new List<Action<T>>();

        public void Subscribe(Action<T> onElement)
        {
            this.subscribers.Add(onElement);
        }

        public void AddElement(T element)
        {
            foreach (var subscriber in this.subscribers)
            {
                subscriber(element);
            }
        }
    }

    /// <summary>Gives a cooker's output by its path.</summary>
    public interface IDataExtensionRetrieval
    {
        T QueryOutput<T>(DataOutputPath outputPath);
    }

    /// <summary>A command-line option of a processing source or of the program.</summary>
    public class Option
    {
        public Option(object id, string name, int minArguments, int maxArguments, string description)
        {
            this.Id = id;
            this.Name = name;
            this.MinArguments = minArguments;
            this.MaxArguments = maxArguments;
            this.Description = description;
        }

        public object Id { get; }

        public string Name { get; }

        public int MinArguments { get; }

        public int MaxArguments { get; }

        public string Description { get; }
    }

    /// <summary>An option as given, with its arguments.</summary>
    public sealed class OptionInstance
    {
        public OptionInstance(object id, params string[] arguments)
        {
            this.Id = id;
            this.Arguments = arguments;
        }

        public object Id { get; }

        public IReadOnlyList<string> Arguments { get; }
    }

    /// <summary>Where trace data comes from.</summary>
    public interface IDataSource
    {
    }

    /// <summary>A trace file.</summary>
    public sealed class FileDataSource : IDataSource
    {
        public FileDataSource(string path)
        {
            this.FullPath = System.IO.Path.GetFullPath(path);
        }

        public string FullPath { get; }

        public override string ToString() => this.FullPath;
    }

    /// <summary>Marks a class as a processing source.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ProcessingSourceAttribute : Attribute
    {
        public ProcessingSourceAttribute(string guid, string name, string description)
        {
            this.Guid = System.Guid.Parse(guid);
            this.Name = name;
            this.Description = description;
        }

        public Guid Guid { get; }

        public string Name { get; }

        public string Description { get; }
    }

    /// <summary>Opens traces of the kinds it supports. Its constructor takes the loaded plug-in assemblies.</summary>
    public interface IProcessingSource
    {
        IEnumerable<Option> CommandLineOptions { get; }

        IEnumerable<TableDescriptor> DataTables { get; }

        bool IsDataSourceSupported(IDataSource dataSource);

        ICustomDataProcessor CreateProcessor(IDataSource dataSource, IEnumerable<OptionInstance> options);
    }

    /// <summary>One opened trace.</summary>
    public interface ICustomDataProcessor : IDataExtensionRetrieval
    {
        /// <summary>The time range of the trace, known once it is processed.</summary>
        TimeRange TraceTimeRange { get; }

        Task ProcessAsync(CancellationToken cancellationToken);

        void BuildTable(TableDescriptor table, ITableBuilder tableBuilder);
    }
}
