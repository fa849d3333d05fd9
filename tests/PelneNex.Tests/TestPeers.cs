/*
 * Provides loopback network peers and bounded waits for the tests. MllpPeer and HttpPeer each run
 * a background thread that accepts connections, records what arrived and answers through a
 * function the test supplies. Mllp frames and unframes messages on a test's own socket. Wait and
 * BlockingQueue cap every wait at ten seconds, so a missing message fails a test with a timeout
 * instead of hanging it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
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
        /// <summary>
        /// Port 0 lets the operating system pick a free port, and Port reads it back once the
        /// listener has started.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly Func<string, string> _reply;
        public readonly List<string> Received = new List<string>();
        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        public MllpPeer(Func<string, string> reply)
        {
            _reply = reply;
            _listener.Start();
            // A background thread does not keep the test process alive after the tests finish.
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    // Each connection carries one message: the reply is written and the connection
                    // is then closed.
                    using (var client = _listener.AcceptTcpClient())
                    {
                        var stream = client.GetStream();
                        var text = new StringBuilder();
                        var buffer = new byte[4096];
                        int read;
                        // Checks for the end-block and carriage-return pair before each read, so a
                        // complete frame never waits on another blocking read. A closed connection
                        // also ends the loop.
                        while (!text.ToString().EndsWith("\x1C\r") && (read = stream.Read(buffer, 0, buffer.Length)) > 0)
                            text.Append(Encoding.UTF8.GetString(buffer, 0, read));
                        // A connection closed without sending data is skipped without calling the
                        // reply function.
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

    /// <summary>Loopback HTTP peer for tests: answers each request with the status and JSON its function builds.</summary>
    internal sealed class HttpPeer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        public readonly List<string> Requests = new List<string>();
        public string BaseUrl { get; }

        /// <param name="reply">(method and path, X-Equipment-Id, body) -> (status, JSON)</param>
        public HttpPeer(Func<string, string, string, (int Status, string Json)> reply)
        {
            BaseUrl = $"http://127.0.0.1:{FreePort()}";
            _listener.Prefixes.Add(BaseUrl + "/");
            _listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var context = _listener.GetContext();
                        // The body is read in full before the reply function is called.
                        string body = new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        string request = context.Request.HttpMethod + " " + context.Request.Url.AbsolutePath;
                        var (status, json) = reply(request, context.Request.Headers["X-Equipment-Id"], body);
                        byte[] bytes = Encoding.UTF8.GetBytes(json);
                        context.Response.StatusCode = status;
                        context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                        context.Response.Close();
                        // A request is recorded only after its response is closed, which is why
                        // tests poll before inspecting Requests. TrimEnd drops the trailing space
                        // when there is no body, giving for example GET /api/orders/pending/.
                        lock (Requests) Requests.Add($"{request} {body}".TrimEnd());
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Binds a probe listener to port 0, reads the assigned port and releases it for the
        /// caller.
        /// </summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// <summary>
        /// Closing the listener makes GetContext throw, ending the serving thread.
        /// </summary>
        public void Dispose() => _listener.Close();
    }

    /// <summary>MLLP framing on a test's own connection.</summary>
    internal static class Mllp
    {
        public static void Write(Stream stream, string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes("\x0B" + message + "\x1C\r");
            stream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>Reads one frame and returns its message without the framing.</summary>
        public static string Read(Stream stream)
        {
            var frame = new List<byte>();
            // Reads byte by byte until the last two bytes are 0x1C and 0x0D. It never consumes
            // bytes of a following frame, so two frames sent together are returned by two calls.
            while (frame.Count < 2 || frame[frame.Count - 2] != 0x1C || frame[frame.Count - 1] != 0x0D)
            {
                int b = stream.ReadByte();
                if (b < 0) throw new EndOfStreamException("Connection closed after " + Encoding.UTF8.GetString(frame.ToArray()));
                frame.Add((byte)b);
            }
            // Strips the framing from both ends. For example, start byte + MSH|..\rMSA|AA|X\r +
            // 0x1C + CR becomes MSH|..\rMSA|AA|X, and the last segment's own trailing CR goes too.
            return Encoding.UTF8.GetString(frame.ToArray()).Trim('\x0B', '\x1C', '\r');
        }
    }

    internal static class Wait
    {
        /// <summary>Polls the condition for up to ten seconds.</summary>
        public static void Until(Func<bool> condition, string what)
        {
            // The condition is checked every 100 ms. Once ten seconds pass, the next failed check
            // throws with the given description.
            var deadline = DateTime.Now.AddSeconds(10);
            while (!condition())
            {
                if (DateTime.Now > deadline)
                    throw new TimeoutException("Not reached within 10 s: " + what);
                Thread.Sleep(100);
            }
        }
    }

    /// <summary>Waits up to ten seconds for each item.</summary>
    internal sealed class BlockingQueue<T>
    {
        private readonly BlockingCollection<T> _items = new BlockingCollection<T>();
        public void Add(T item) => _items.Add(item);
        public T Take()
        {
            // TryTake waits up to ten seconds for an item and throws a timeout if none arrives.
            if (!_items.TryTake(out T item, TimeSpan.FromSeconds(10)))
                throw new TimeoutException("Nothing arrived within 10 s");
            return item;
        }
    }
}
