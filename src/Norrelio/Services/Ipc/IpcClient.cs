using ElviZo.Contracts.Ipc;

namespace Norrelio.Services.Ipc;

public interface IIpcClient
{
    Task<IpcResponseEnvelope> SendAsync(IpcRequestEnvelope request, CancellationToken ct = default);
}

/// <summary>
/// Sends each request to the TalmeDor service over its named pipe.
/// </summary>
public class IpcClient : IIpcClient
{
    public Task<IpcResponseEnvelope> SendAsync(IpcRequestEnvelope request, CancellationToken ct = default) =>
        IpcPipe.SendAsync(request, ct);
}
