/*
 * Plain data types shared by the GUI, the service and the adapters. They cover a source's stored
 * configuration, catalog item descriptors, value snapshots and the results of reads, writes and
 * connection tests. The only logic is SourceValueData.ToObject, which picks the one set field by
 * ValueType, plus property defaults that keep strings and collections non-null after construction.
 */
namespace ElviZo.Contracts.Sources;

public enum SourceValueType { Bool, Int32, Float, Double, String }

public enum SourceItemAccess { Read, ReadWrite }

public enum SourceItemKind { DataPoint }

public enum SourceConnectionState { Idle, Connected, Faulted }

/// <summary>
/// A configured source as stored in the sources file and sent over IPC.
/// </summary>
public class SourceDto
{
    /// <summary>
    /// A fresh Id is drawn on construction, and deserialization overwrites it when the JSON has
    /// one. SourceService matches upserts on this value, so an editor that builds a new SourceDto
    /// adds a new source instead of replacing an existing one.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = "";
    /// <summary>
    /// Looked up among the loaded factories, which are keyed by each plugin's SourceTypeId, for
    /// example norrelio.plugin.bacnetwalker.
    /// </summary>
    public string SourceType { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public string HostOrUrl { get; set; } = "";
    public int Port { get; set; }
    public string Notes { get; set; } = "";
    public Dictionary<string, string> Settings { get; set; } = new();
}

/// <summary>
/// One value; only the field that matches ValueType is set.
/// </summary>
public class SourceValueData
{
    public SourceValueType ValueType { get; set; }
    public double? DoubleValue { get; set; }
    public int? Int32Value { get; set; }
    public bool? BoolValue { get; set; }
    public string? StringValue { get; set; }

    /// <summary>
    /// Float and Double both read DoubleValue, and String, like any value outside the enum, falls
    /// through to StringValue. A field left null gives null: ValueType Int32 with only DoubleValue
    /// set returns null.
    /// </summary>
    public object? ToObject() => ValueType switch
    {
        SourceValueType.Bool => BoolValue,
        SourceValueType.Int32 => Int32Value,
        SourceValueType.Float or SourceValueType.Double => DoubleValue,
        _ => StringValue
    };
}

public class SourceItemValue
{
    public string ItemId { get; set; } = "";
    public SourceValueData? Value { get; set; }
    public DateTimeOffset Timestamp { get; set; }
}

public class SourceValuesSnapshot
{
    public Guid SourceId { get; set; }
    public bool FullSnapshot { get; set; }
    public DateTimeOffset Timestamp { get; set; }
    public List<SourceItemValue> Values { get; set; } = new();
}

public class SourceItemDescriptor
{
    public string Id { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string Path { get; set; } = "";
    public string Category { get; set; } = "";
    public SourceItemKind Kind { get; set; }
    public SourceItemAccess Access { get; set; }
    public SourceValueType ValueType { get; set; }
    public bool IsBrowsable { get; set; }
    public bool IsCached { get; set; }
    public bool SupportsMonitoring { get; set; }
}

public class SourceCatalogSnapshot
{
    public Guid SourceId { get; set; }
    public DateTimeOffset RefreshedAt { get; set; }
    public List<SourceItemDescriptor> Items { get; set; } = new();
}

public class SourceCapabilities
{
    public bool CanBrowseCatalog { get; set; }
    public bool CanReadValues { get; set; }
    public bool CanWriteValues { get; set; }
    public bool CanExecuteCommands { get; set; }
}

public class SourceReadRequest
{
    public string ItemId { get; set; } = "";
}

public class SourceReadResult
{
    public bool Success { get; set; }
    public SourceItemValue? ItemValue { get; set; }
    public string? Error { get; set; }
}

public class SourceWriteRequest
{
    public string ItemId { get; set; } = "";
    public SourceValueData Value { get; set; } = new();
}

public class SourceWriteResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}

public class SourceTestResult
{
    public bool Success { get; set; }
    public string? Error { get; set; }
}
