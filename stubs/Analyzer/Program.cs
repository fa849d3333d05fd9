// STAND-IN for a TCP/HL7 analyzer device (BS-240 or Pointcare). It connects to the program's analyzer port
// (or listens, for the program's "connect" mode), sends the HL7 messages of a file in MLLP frames one at a
// time, prints every frame it receives and answers each DSR^Q03 with MSA|AA|<MSH-10>|Message accepted.
// In the file, messages are separated by a blank line and segments by line breaks. Before each message and
// after the last one it waits until the program has been quiet for two seconds.
// Usage: mono Analyzer.exe connect <host> <port> <file>
//        mono Analyzer.exe listen <port> <file>
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelneNex.Stubs.Analyzer
{
    internal static class Program
    {
        private static readonly TimeSpan Quiet = TimeSpan.FromSeconds(2);
        private static DateTime _lastFrameAt = DateTime.Now;

        private static int Main(string[] args)
        {
            bool connect = args.Length == 4 && args[0] == "connect";
            if (!connect && !(args.Length == 3 && args[0] == "listen"))
            {
                Console.Error.WriteLine("Usage: Analyzer connect <host> <port> <file> | Analyzer listen <port> <file>");
                return 2;
            }

            string text = File.ReadAllText(args[args.Length - 1], Encoding.UTF8).Replace("\r\n", "\n");
            var messages = text.Split(new[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(m => m.Trim('\n').Replace('\n', '\r') + "\r").ToList();

            TcpClient client;
            if (connect)
            {
                client = new TcpClient(args[1], int.Parse(args[2]));
            }
            else
            {
                var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
                listener.Start();
                Console.WriteLine($"Waiting for the program on 127.0.0.1:{args[1]}...");
                client = listener.AcceptTcpClient();
                listener.Stop();
            }

            using (client)
            {
                var stream = client.GetStream();
                Console.WriteLine("Connected to " + client.Client.RemoteEndPoint);
                new Thread(() => Receive(stream)) { IsBackground = true }.Start();
                WaitQuiet();
                foreach (var message in messages)
                {
                    Console.WriteLine(">> " + message.TrimEnd('\r').Replace("\r", "\n>> "));
                    Write(stream, message);
                    WaitQuiet();
                }
            }
            return 0;
        }

        private static void WaitQuiet()
        {
            do Thread.Sleep(200);
            while (DateTime.Now - _lastFrameAt < Quiet);
        }

        private static void Receive(NetworkStream stream)
        {
            var pending = new StringBuilder();
            var buffer = new byte[4096];
            try
            {
                int read;
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    _lastFrameAt = DateTime.Now;
                    pending.Append(Encoding.UTF8.GetString(buffer, 0, read));
                    int end;
                    while ((end = pending.ToString().IndexOf("\x1C\r", StringComparison.Ordinal)) >= 0)
                    {
                        string frame = pending.ToString(0, end).TrimStart('\x0B');
                        pending.Remove(0, end + 2);
                        Console.WriteLine("<< " + frame.TrimEnd('\r').Replace("\r", "\n<< "));
                        AnswerDsr(stream, frame);
                    }
                }
            }
            catch (IOException) { }
            Console.WriteLine("Connection closed by the program");
        }

        private static void AnswerDsr(NetworkStream stream, string frame)
        {
            var msh = frame.Split('\r').FirstOrDefault(s => s.StartsWith("MSH|"))?.Split('|');
            if (msh == null || msh.Length < 10 || !msh[8].StartsWith("DSR^Q03"))
                return;
            string ack = $"MSH|^~\\&|Analyzer||||{DateTime.Now:yyyyMMddHHmmss}||ACK^Q03|{msh[9]}|P|2.3.1\rMSA|AA|{msh[9]}|Message accepted\r";
            Console.WriteLine(">> " + ack.TrimEnd('\r').Replace("\r", "\n>> "));
            Write(stream, ack);
        }

        private static void Write(NetworkStream stream, string message)
        {
            byte[] bytes = Encoding.UTF8.GetBytes("\x0B" + message + "\x1C\r");
            lock (stream)
                stream.Write(bytes, 0, bytes.Length);
        }
    }
}
