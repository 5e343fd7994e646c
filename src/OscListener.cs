using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using OscCore;

/// <summary>
/// Receives OSC datagrams on a UDP port on a background thread. Packets are queued and taken on
/// the caller's thread with TryGetPacket. A port already in use falls back to a free one, so Port
/// may differ from the port asked for; 0 asks the system for a free port.
/// </summary>
public class OscListener : IDisposable
{
    private readonly UdpClient _client;
    private readonly ConcurrentQueue<OscPacket> _packets = new();

    public int Port { get; }

    public OscListener(int port)
    {
        try
        {
            _client = new UdpClient(new IPEndPoint(IPAddress.Any, port));
        }
        catch (SocketException)
        {
            _client = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        }
        Port = ((IPEndPoint)_client.Client.LocalEndPoint).Port;
        new Thread(Receive) { IsBackground = true, Name = $"OscListener:{Port}" }.Start();
    }

    private void Receive()
    {
        var from = new IPEndPoint(IPAddress.Any, 0);
        while (true)
        {
            byte[] datagram;
            try
            {
                datagram = _client.Receive(ref from);
            }
            catch (Exception e) when (e is SocketException || e is ObjectDisposedException)
            {
                return;
            }
            // A datagram that is not OSC is dropped.
            try
            {
                _packets.Enqueue(OscPacket.Read(datagram));
            }
            catch (FormatException)
            {
            }
        }
    }

    public bool TryGetPacket(out OscPacket packet) => _packets.TryDequeue(out packet);

    public void Dispose() => _client.Dispose();
}
