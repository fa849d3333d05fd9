using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelneNex.Tests
{
    /// <summary>
    /// Loopback MLLP peer for tests: accepts connections and answers each framed message with the reply
    /// its function builds (null: no reply). Empty connections are accepted and closed.
    /// </summary>
    internal sealed class MllpPeer : IDisposable
    {
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<string, string> _reply;
        public readonly List<string> Received = new List<string>();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public MllpPeer(Func<string, string> reply)
        {
            _reply = reply;
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    using (var client = _listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var text = new StringBuilder();
                        var buffer = new byte[4096];
                        int read;
                        while (!text.ToString().EndsWith("\x1C\r") && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            text.Append(Encoding.UTF8.GetString(buffer, 0, read));
                        if (text.Length == 0) continue;
                        lock (Received) Received.Add(text.ToString());
                        string answer = _reply(text.ToString());
                        if (answer == null) continue;
                        byte[] bytes = Encoding.UTF8.GetBytes("\x0B" + answer + "\x1C\r");
                        stream.Write(bytes, 0, bytes.Length);
                    }
                }
            }
            catch (Exception) { }
        }

        public void Dispose() => _listener.Stop();
    }

    /// <summary>Waits up to ten seconds for each item.</summary>
    internal sealed class BlockingQueue<T>
    {
        private readonly BlockingCollection<T> _items = new BlockingCollection<T>();
        public void Add(T item) => _items.Add(item);
        public T Take()
        {
            if (!_items.TryTake(out T item, TimeSpan.FromSeconds(10)))
                throw new TimeoutException("Nothing arrived within 10 s");
            return item;
        }
    }
}
