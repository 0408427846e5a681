/*
 * Plays the multiroom end of a TCP link for tests. The listener takes a free loopback port and
 * Accept takes the controller's connection. Frame reads one whole frame using its length byte, and
 * Send writes raw bytes back.
 */
using System;
using System.Net;
using System.Net.Sockets;
using EvvoNia.Savage.Core;

namespace EvvoNia.Savage.Tests
{
    /// <summary>The multiroom's side of one TCP link, on 127.0.0.1: reads frames, sends frames.</summary>
    public sealed class Peer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private TcpClient _client;

        public Peer()
        {
            _listener.Start();
        }

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public void Accept()
        {
            _client?.Dispose();
            // Waits at most 10 seconds for the controller to connect. The read timeout makes a
            // Frame call that gets no data throw instead of hanging.
            _client = _listener.AcceptTcpClientAsync().WaitAsync(TimeSpan.FromSeconds(10)).Result;
            _client.GetStream().ReadTimeout = 10000;
        }

        /// <summary>Next frame the controller wrote, as hex ("02 03 00").</summary>
        public string Frame()
        {
            // The second byte is the total frame length, header included, so 02 05 12 01 14 is
            // read as two bytes and then three more.
            var head = ReadExactly(2);
            var rest = ReadExactly(head[1] - 2);
            var frame = new byte[head[1]];
            head.CopyTo(frame, 0);
            rest.CopyTo(frame, 2);
            return SavageProtocol.Hex(frame);
        }

        public void Send(params byte[] frame) => _client.GetStream().Write(frame, 0, frame.Length);

        public void Close() => _client.Close();

        private byte[] ReadExactly(int count)
        {
            var buffer = new byte[count];
            _client.GetStream().ReadExactly(buffer, 0, count);
            return buffer;
        }

        public void Dispose()
        {
            _client?.Dispose();
            _listener.Stop();
        }
    }
}
