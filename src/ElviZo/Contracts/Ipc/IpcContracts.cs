/*
 * Defines the messages that the GUI and the TalmeDor service exchange over a local named pipe, and
 * the code that moves them. A caller wraps a command and its request object in an
 * IpcRequestEnvelope. SendAsync connects, writes the envelope as one JSON line and reads one line
 * back as an IpcResponseEnvelope. A payload read off the pipe arrives untyped, so IpcPayload.As
 * maps it to the request or response type the reader expects.
 */
using System.IO.Pipes;
using System.Text.Json;
using ElviZo.Contracts.Sources;

namespace ElviZo.Contracts.Ipc;

public enum IpcCommand { UpsertSource, TestSourceConnection, BrowseSourceCatalog }

public enum IpcResponseCode { Ok, Error }

public class IpcRequestEnvelope
{
    public IpcCommand Command { get; set; }
    /// <summary>
    /// Payload is declared as object, so System.Text.Json writes the properties of the runtime type
    /// but reads the value back as a JsonElement; read it with IpcPayload.As.
    /// </summary>
    public object? Payload { get; set; }
    public string ClientId { get; set; } = "";
}

public class IpcResponseEnvelope
{
    public IpcResponseCode Code { get; set; }
    public string? ErrorMessage { get; set; }
    public object? Payload { get; set; }
}

public class UpsertSourceRequest
{
    public SourceDto Source { get; set; } = new();
}

public class TestSourceConnectionRequest
{
    public SourceDto Source { get; set; } = new();
}

public class TestSourceConnectionResponse
{
    public bool Success { get; set; }
    public string? Detail { get; set; }
}

public class BrowseSourceCatalogRequest
{
    public SourceDto Source { get; set; } = new();
    public bool ForceRefresh { get; set; }
}

public class BrowseSourceCatalogResponse
{
    public bool Success { get; set; }
    public SourceCatalogSnapshot? Catalog { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// A null payload, or one of any other type, gives default(T) rather than throwing.
/// </summary>
public static class IpcPayload
{
    /// <summary>
    /// A payload that came over the pipe is JSON; one built in this process is already a T.
    /// </summary>
    public static T? As<T>(object? payload) => payload switch
    {
        T typed => typed,
        JsonElement json => json.Deserialize<T>(),
        _ => default
    };
}

/// <summary>
/// The service's named pipe: per connection one JSON line with the request, then one with the
/// response.
/// </summary>
public static class IpcPipe
{
    public const string Name = "Norrelio.TalmeDor";

    public static async Task<IpcResponseEnvelope> SendAsync(IpcRequestEnvelope request, CancellationToken ct = default, string pipeName = Name)
    {
        await using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
        await pipe.ConnectAsync(ct).ConfigureAwait(false);
        await WriteLineAsync(pipe, request, ct).ConfigureAwait(false);
        // ReadLineAsync gives null when the server closes the pipe before writing a line, and that
        // case becomes an IOException here, so a caller never receives a null envelope.
        return await ReadLineAsync<IpcResponseEnvelope>(pipe, ct).ConfigureAwait(false)
            ?? throw new IOException("The service closed the pipe without an answer.");
    }

    public static async Task<T?> ReadLineAsync<T>(Stream pipe, CancellationToken ct)
    {
        // leaveOpen keeps the pipe usable after the reader is disposed, so the server can still
        // write its answer on the same stream.
        using var reader = new StreamReader(pipe, leaveOpen: true);
        var line = await reader.ReadLineAsync(ct).ConfigureAwait(false);
        return line == null ? default : JsonSerializer.Deserialize<T>(line);
    }

    public static async Task WriteLineAsync<T>(Stream pipe, T message, CancellationToken ct)
    {
        // Disposing the writer flushes the line onto the pipe, and leaveOpen keeps the pipe open
        // so the other side's line can still be read.
        await using var writer = new StreamWriter(pipe, leaveOpen: true);
        await writer.WriteLineAsync(JsonSerializer.Serialize(message).AsMemory(), ct).ConfigureAwait(false);
    }
}
