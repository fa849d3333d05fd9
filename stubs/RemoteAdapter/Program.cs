using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PelneNex.Stubs.RemoteAdapter
{
    /// <summary>
    /// Stand-in for the remote adapter (TCP at AdapterHost:AdapterPort). Accepts the monitor's empty
    /// probe connections; for each MLLP ORU^R01 prints it and answers an MLLP ACK^R01 with
    /// MSA|AA|&lt;MSH-10 of the request&gt;. Usage: mono RemoteAdapter.exe PORT (listens on 127.0.0.1).
    /// </summary>
    static class Program
    {
        static void Main(string[] args)
        {
            var listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"Remote adapter stand-in listening on 127.0.0.1:{args[0]}");
            while (true)
            {
                var client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// One connection: reads up to the MLLP end (0x1C 0x0D) or until the peer closes.
        /// </summary>
        private static void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var received = new StringBuilder();
                var buffer = new byte[4096];
                int count;
                while (received.ToString().IndexOf("\x1C\r", StringComparison.Ordinal) < 0
                       && (count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    received.Append(Encoding.UTF8.GetString(buffer, 0, count));
                }
                if (received.Length == 0)
                {
                    Console.WriteLine($"{DateTime.Now:HH:mm:ss} probe connection");
                    return;
                }

                string message = received.ToString().Trim('\x0B', '\x1C', '\r');
                Console.WriteLine($"{DateTime.Now:HH:mm:ss} received:");
                Console.WriteLine(message.Replace("\r", Environment.NewLine));

                string[] msh = message.Split('\r')[0].Split('|');
                string controlId = msh.Length > 9 ? msh[9] : "";
                string ack = $"MSH|^~\\&|Adapter||{msh[2]}||{DateTime.Now:yyyyMMddHHmmss}||ACK^R01|ACK{controlId}|P|2.5.1\rMSA|AA|{controlId}\r";
                byte[] reply = Encoding.UTF8.GetBytes("\x0B" + ack + "\x1C\r");
                stream.Write(reply, 0, reply.Length);
                Console.WriteLine($"answered: {ack.Replace("\r", " ")}");
            }
        }
    }
}
