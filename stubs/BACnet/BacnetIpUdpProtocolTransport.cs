// Stand-in for the BACnet/IP package, which is not served here: the UDP transport of BACnet/IP.
using System.Net;
using System.Net.Sockets;

namespace System.IO.BACnet;

public class BacnetIpUdpProtocolTransport : IDisposable
{
    private readonly int _port;
    private readonly bool _useExclusivePort;
    private readonly string _localEndpointIp;
    private UdpClient? _udp;
    private bool _receiving;

    internal event Action<byte[], IPEndPoint>? MessageReceived;

    /// <summary>
    /// Port 0 takes a free port; an empty address binds all addresses; a port that is not
    /// exclusive may be shared with other sockets.
    /// </summary>
    public BacnetIpUdpProtocolTransport(int port, bool useExclusivePort, bool dontFragment, int maxPayload, string localEndpointIp)
    {
        _port = port;
        _useExclusivePort = useExclusivePort;
        _localEndpointIp = localEndpointIp;
    }

    public IPEndPoint LocalEndPoint => (IPEndPoint)_udp!.Client.LocalEndPoint!;

    /// <summary>
    /// Binds the socket unless one was put in place already, then starts receiving; a second call
    /// changes nothing.
    /// </summary>
    public void Start()
    {
        if (_udp == null)
        {
            var udp = new UdpClient(AddressFamily.InterNetwork);
            try
            {
                if (!_useExclusivePort) udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                var ip = string.IsNullOrEmpty(_localEndpointIp) ? IPAddress.Any : IPAddress.Parse(_localEndpointIp);
                udp.Client.Bind(new IPEndPoint(ip, _port));
            }
            catch
            {
                udp.Dispose();
                throw;
            }
            _udp = udp;
        }
        _udp.EnableBroadcast = true;
        if (_receiving) return;
        _receiving = true;
        // A thread of its own, so that answers still come in while callers block the thread pool
        // waiting for them.
        var socket = _udp;
        new Thread(() => ReceiveLoop(socket)) { IsBackground = true, Name = "BACnet/IP receive" }.Start();
    }

    private void ReceiveLoop(UdpClient udp)
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (_udp == udp)
        {
            byte[] datagram;
            try
            {
                datagram = udp.Receive(ref from);
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                continue;
            }
            try
            {
                MessageReceived?.Invoke(datagram, from);
            }
            catch
            {
                // A datagram that can't be handled is dropped.
            }
        }
    }

    internal void Send(byte[] datagram, IPEndPoint receiver)
    {
        var udp = _udp ?? throw new ObjectDisposedException(nameof(BacnetIpUdpProtocolTransport));
        udp.Send(datagram, datagram.Length, receiver);
    }

    public void Dispose()
    {
        var udp = _udp;
        _udp = null;
        _receiving = false;
        udp?.Dispose();
    }
}
