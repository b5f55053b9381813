// Replacement of the Performance Toolkit SDK's table types: written from the callers in this repository.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using Microsoft.Performance.SDK.Extensibility;

namespace Microsoft.Performance.SDK.Processing
{
    public enum TableLayoutStyle
    {
        None,
        Table,
        Graph,
        GraphAndTable,
    }

    public enum AggregationMode
    {
        None,
        Min,
        Max,
        Sum,
    }

    public enum TextAlignment
    {
        Left,
        Right,
    }

    public enum SortOrder
    {
        None,
        Ascending,
        Descending,
    }

    /// <summary>Describes a table: its identity and the cookers it needs.</summary>
    /// <remarks>
    ///     Tables name their layout and kind in two ways (<paramref name="isMetadataTable"/> and
    ///     <paramref name="defaultLayout"/>, or <paramref name="isMultiSource"/> and
    ///     <paramref name="layoutStyle"/>); both are accepted. A metadata table describes the
    ///     system the trace was taken on.
    /// </remarks>
    public sealed class TableDescriptor
    {
        public TableDescriptor(
            Guid guid,
            string name,
            string description,
            string category = null,
            bool isMetadataTable = false,
            TableLayoutStyle defaultLayout = TableLayoutStyle.Table,
            IEnumerable<DataCookerPath> requiredDataCookers = null,
            bool isMultiSource = false,
            TableLayoutStyle layoutStyle = TableLayoutStyle.Table)
        {
            this.Guid = guid;
            this.Name = name;
            this.IsMetadataTable = isMetadataTable;
            this.RequiredDataCookers = requiredDataCookers?.ToArray() ?? Array.Empty<DataCookerPath>();
        }

        public Guid Guid { get; }

        public string Name { get; }

        public bool IsMetadataTable { get; }

        public IReadOnlyCollection<DataCookerPath> RequiredDataCookers { get; }

        /// <summary>The presets of the table, from its <see cref="PrebuiltConfigurationsEmbeddedResourceAttribute"/>.</summary>
        public IReadOnlyList<TableConfiguration> PrebuiltConfigurations { get; internal set; } = Array.Empty<TableConfiguration>();
    }

    /// <summary>A prebuilt preset: a name and the columns it shows, in order.</summary>
    public sealed class TableConfiguration
    {
        public string Name { get; set; }

        public string[] Columns { get; set; } = Array.Empty<string>();
    }

    /// <summary>Marks a class as a table: it holds a static TableDescriptor and a static BuildTable.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class TableAttribute : Attribute
    {
    }

    /// <summary>Names the embedded JSON resource, <c>{"Presets":[{"Name":…,"Columns":[…]}]}</c>, holding a table's presets.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PrebuiltConfigurationsEmbeddedResourceAttribute : Attribute
    {
        public PrebuiltConfigurationsEmbeddedResourceAttribute(string resourceName)
        {
            this.ResourceName = resourceName;
        }

        public string ResourceName { get; }

        internal static IReadOnlyList<TableConfiguration> Load(Type tableType)
        {
            var attribute = tableType.GetCustomAttribute<PrebuiltConfigurationsEmbeddedResourceAttribute>();
            if (attribute == null)
            {
                return Array.Empty<TableConfiguration>();
            }

            using var stream = tableType.Assembly.GetManifestResourceStream(attribute.ResourceName)
                ?? throw new FileNotFoundException($"{tableType.Name}: no embedded resource '{attribute.ResourceName}'.");
            return JsonSerializer.Deserialize<PresetFile>(stream).Presets;
        }

        private sealed class PresetFile
        {
            public TableConfiguration[] Presets { get; set; } = Array.Empty<TableConfiguration>();
        }
    }

    public sealed class ColumnMetadata
    {
        public ColumnMetadata(Guid guid, string name)
        {
            this.Guid = guid;
            this.Name = name;
        }

        public Guid Guid { get; }

        public string Name { get; }

        public bool IsPercent { get; set; }
    }

    public sealed class UIHints
    {
        public bool IsVisible { get; set; }

        public int Width { get; set; }

        public AggregationMode AggregationMode { get; set; }

        public TextAlignment TextAlignment { get; set; }

        public string CellFormat { get; set; }

        public SortOrder SortOrder { get; set; }

        public int SortPriority { get; set; }
    }

    public sealed class ColumnConfiguration
    {
        public ColumnConfiguration(ColumnMetadata metadata, UIHints uiHints)
        {
            this.Metadata = metadata;
            this.UIHints = uiHints;
        }

        public ColumnMetadata Metadata { get; }

        public UIHints UIHints { get; }
    }

    /// <summary>Gives the elements of a collection-valued cell, such as the frames of a stack, root first.</summary>
    public interface ICollectionAccessProvider<TCollection, T>
    {
        int GetCount(TCollection collection);

        T GetValue(TCollection collection, int index);
    }

    /// <summary>Receives the rows and columns of a table.</summary>
    public interface ITableBuilder
    {
        ITableBuilderWithRowCount SetRowCount(int rowCount);
    }

    public interface ITableBuilderWithRowCount
    {
        ITableBuilderWithRowCount AddColumn<T>(ColumnConfiguration column, IProjection<int, T> projection);

        ITableBuilderWithRowCount AddHierarchicalColumn<T>(
            ColumnConfiguration column,
            IProjection<int, T> projection,
            ICollectionAccessProvider<T, string> collectionProvider);
    }
}
