/*
 * Exercises the shared core against real temp files, loopback sockets and reflection. It covers
 * the result repository and its 100-row cap, dated error logs and their purge, HL7 result
 * building, the MLLP client that reads the adapter's acknowledgement, configuration saving and
 * migration, the adapter availability monitor and serial reads. TempPath and Sample are reused by
 * the other test class, so their shapes are part of its assumptions too. The collection attribute
 * keeps this class from running alongside any other class in the same collection, because one test
 * writes and deletes the configuration file at its fixed path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using PelneNex.Core.Adapters;
using PelneNex.Core.Communication;
using PelneNex.Core.Configuration;
using PelneNex.Core.Data;
using PelneNex.Core.Logging;
using PelneNex.Core.Models;
using Xunit;

namespace PelneNex.Tests
{
    [Collection("adapter_config.json")]
    public class CoreTests
    {
        /// <summary>
        /// A fresh GUID folder per call means no two tests share a database or log path. The folder
        /// itself is not created here, so callers that write into it directly create it first.
        /// </summary>
        internal static string TempPath(string name) =>
            Path.Combine(Path.GetTempPath(), "pelnenex-tests", Guid.NewGuid().ToString("N"), name);

        /// <summary>
        /// The dictionary is filled Na then K, and several assertions rely on that order for item
        /// order and OBX numbering.
        /// </summary>
        internal static AnalysisResult Sample(string specimenId) => new AnalysisResult
        {
            SpecimenId = specimenId,
            AnalysisDateTime = new DateTime(2026, 12, 1, 10, 30, 0),
            Results = new Dictionary<string, string> { { "Na", "140.1" }, { "K", "4.2" } }
        };

        [Fact]
        public async Task Results_are_saved_paged_and_capped_at_100()
        {
            var db = new DatabaseManager(TempPath("results.db"));
            db.InitializeDatabase();
            var repository = new AnalysisResultRepository(db);

            // Only this save passes a successful SendResult, so only this row gets a SentDateTime;
            // the later saves pass null.
            int firstId = await repository.SaveAnalysisResultAsync(Sample("1"), new SendResult { Success = true }, "EQ-1", "raw", "hl7", "ack");
            Assert.Equal(new[] { "Na", "K" }, (await repository.GetAnalysisResultItemsAsync(firstId)).Select(i => i.AnalyteCode));
            Assert.Equal("140.1", (await repository.GetAnalysisResultItemsAsync(firstId))[0].AnalyteValue);
            Assert.NotNull((await repository.GetAnalysisResultByIdAsync(firstId)).SentDateTime);

            // A hundred more saves bring the count to 101; the repository keeps 100, so the first
            // row and its items must be gone.
            for (int i = 2; i <= 101; i++)
                await repository.SaveAnalysisResultAsync(Sample(i.ToString()), null, "EQ-1");

            Assert.Equal(100, await repository.GetTotalCountAsync());
            Assert.Null(await repository.GetAnalysisResultByIdAsync(firstId));
            Assert.Empty(await repository.GetAnalysisResultItemsAsync(firstId));
            // Page 2 of size 30 covers rows 31 to 60 of the 100 kept, so it is full, and every row
            // in it was saved without a send result.
            var page = await repository.GetAnalysisResultsAsync(2, 30);
            Assert.Equal(30, page.Count);
            Assert.Null(page[0].SentDateTime);
        }

        [Fact]
        public void Error_logger_writes_a_dated_file_under_the_program_name_and_purges_old_ones()
        {
            string dir = TempPath("logs");
            Directory.CreateDirectory(dir);
            // Both files are ten days old and share the equipment and date pattern, differing only
            // in their first name part; only the one matching this logger's name may be purged.
            string old = Path.Combine(dir, "easylyte_EQ-1_20200101.log");
            string otherProgram = Path.Combine(dir, "pointcare_EQ-1_20200101.log");
            File.WriteAllText(old, "old");
            File.WriteAllText(otherProgram, "old");
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));
            File.SetLastWriteTime(otherProgram, DateTime.Now.AddDays(-10));

            // The third argument is 5, and the ten-day age of the old files exceeds it.
            new ErrorLogger("EQ-1", dir, 5, "easylyte").LogError("send failed", new IOException("boom"), "S1", "127.0.0.1", 5000);

            // The expected name is name, equipment and today's local date as yyyyMMdd, joined by
            // underscores.
            string today = Path.Combine(dir, $"easylyte_EQ-1_{DateTime.Now:yyyyMMdd}.log");
            Assert.Contains("boom", File.ReadAllText(today));
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(otherProgram));
        }

        [Fact]
        public void Hl7_builder_turns_a_result_into_an_oru()
        {
            // The two nulls are left unset; the last argument becomes the sending application in
            // the header.
            string message = Encoding.UTF8.GetString(Hl7MessageBuilder.BuildHl7Message(Sample("42"), "MSG1", "EQ-1", null, null, "EasyLyte"));

            // The frame is MLLP: a 0x0B byte before MSH, and 0x1C then CR after the last segment.
            Assert.StartsWith("\x0B" + "MSH|^~\\&|EasyLyte|", message);
            Assert.EndsWith("\x1C\r", message);
            // Removing the framing characters and splitting on CR gives MSH, then OBR, then one
            // OBX per analyte.
            var segments = message.Trim('\x0B', '\x1C', '\r').Split('\r');
            Assert.Contains("|ORU^R01|MSG1|", segments[0]);
            // OBR-2 carries the specimen id, OBR-3 joins equipment and specimen with an
            // underscore, and the analysis time is written as yyyyMMddHHmmss.
            Assert.Equal("OBR|1|42|EQ-1_42|||20261201103000|||||||||||||||F", segments[1]);
            Assert.Equal("OBX|1|NM|Na||140.1||||||F", segments[2]);
            Assert.Equal("OBX|2|NM|K||4.2||||||F", segments[3]);
        }

        [Theory]
        [InlineData("AA", true, AckStatus.Accept)]
        [InlineData("AE", false, AckStatus.Error)]
        [InlineData("AR", false, AckStatus.Reject)]
        public async Task Remote_adapter_client_reads_the_adapters_ack(string code, bool success, AckStatus status)
        {
            // The fake adapter answers with an ACK whose MSA-1 is the code under test and whose
            // MSA-2 echoes split index 9 of the received MSH. Because the separator counts as
            // MSH-1, that index is MSH-10, the control id.
            using (var adapter = new MllpPeer(received => $"MSH|^~\\&|Adapter|||||20260101||ACK^R01|1|P|2.5.1\rMSA|{code}|{Hl7Field(received, "MSH", 9)}\r"))
            {
                var client = new RemoteAdapterClient(new AdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = adapter.Port, EquipmentId = "EQ-1", TimeoutMs = 5000 });
                var sent = await client.SendResultAsync(Sample("42"));

                Assert.Equal(success, sent.Success);
                Assert.Equal(status, sent.Status);
                // The echoed control id is "42", so the client must send the specimen id as
                // MSH-10.
                Assert.Equal("42", sent.AckControlId);
                Assert.Contains("OBX|1|NM|Na||140.1", adapter.Received.Single());
            }
        }

        [Fact]
        public void Configuration_is_saved_loaded_and_migrated_from_base_url()
        {
            try
            {
                // The save goes to the fixed path from GetConfigFilePath, which is why this class
                // runs in its collection and deletes the file afterwards.
                ConfigurationManager.SaveConfiguration(new AdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = 2575, EquipmentId = "EQ-1" });
                var loaded = ConfigurationManager.LoadConfiguration();
                Assert.Equal(2575, loaded.AdapterPort);
                Assert.Equal("EQ-1", loaded.EquipmentId);

                File.WriteAllText(ConfigurationManager.GetConfigFilePath(), "{\"BaseUrl\":\"http://127.0.0.1:6001/api\"}");
                var migrated = ConfigurationManager.LoadConfiguration();
                Assert.Equal("127.0.0.1", migrated.AdapterHost);
                Assert.Equal(6001, migrated.AdapterPort);
            }
            finally
            {
                ConfigurationManager.DeleteConfiguration();
            }
        }

        [Fact]
        public void Adapter_monitor_sees_a_loopback_port_open_and_then_closed()
        {
            // Port 0 lets the OS pick a free port, which is then read back from the bound
            // endpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Status events arrive on the monitor's thread; Take blocks the test until one is
            // queued.
            var statuses = new BlockingQueue<bool>();
            string logs = TempPath("logs");
            using (var monitor = new AdapterMonitor(new AdapterConfiguration { AdapterHost = "127.0.0.1", AdapterPort = port }, new ErrorLogger("EQ-1", logs, 5, "easylyte")))
            {
                monitor.StatusChanged += (s, online) => statuses.Add(online);
                monitor.Start();
                Assert.True(statuses.Take());

                listener.Stop();
                // Forces a check at once, so the offline change is seen without depending on
                // Start's own timing.
                monitor.CheckAvailability();
                Assert.False(statuses.Take());
                Assert.False(monitor.IsOnline);
                // Going offline writes exactly one log file, and that file names the adapter's
                // host and port.
                Assert.Contains($"Adapter: 127.0.0.1:{port}", File.ReadAllText(Directory.GetFiles(logs).Single()));
            }
        }

        [Fact]
        public void Serial_port_manager_passes_on_only_the_bytes_read()
        {
            const BindingFlags instance = BindingFlags.Instance | BindingFlags.NonPublic;
            using (var manager = new SerialPortManager())
            {
                // Its port open on a line that reports 8 bytes waiting while one Read returns 5 of them
                var port = (SerialPort)typeof(SerialPortManager).GetField("_serialPort", instance).GetValue(manager);
                // The "stream" and "is_open" fields are the runtime's private SerialPort state;
                // filling them makes the port look open without any device.
                typeof(SerialPort).GetField("stream", instance).SetValue(port, new ShortReadLine().GetTransparentProxy());
                typeof(SerialPort).GetField("is_open", instance).SetValue(port, true);
                typeof(SerialPortManager).GetField("_isRunning", instance).SetValue(manager, true);
                byte[] received = null;
                manager.DataReceived += (s, data) => received = data;

                // Calls the private handler directly, passing null as its event args. The stream
                // reports 8 bytes waiting but Read returns 5, so the event must carry exactly "SEE
                // R" and not an 8-byte buffer with trailing zeros.
                typeof(SerialPortManager).GetMethod("SerialPort_DataReceived", instance).Invoke(manager, new object[] { port, null });

                Assert.Equal("SEE R", Encoding.ASCII.GetString(received));
            }
        }

        /// <summary>Mono's stream behind an open SerialPort: 8 bytes waiting, a Read gives "SEE R".</summary>
        private sealed class ShortReadLine : RealProxy
        {
            /// <summary>
            /// The proxied interface is internal, so it is looked up by name in the SerialPort
            /// assembly.
            /// </summary>
            public ShortReadLine() : base(typeof(SerialPort).Assembly.GetType("System.IO.Ports.ISerialStream")) { }

            /// <summary>
            /// Answers only the byte count and Read; any other call returns null.
            /// </summary>
            public override IMessage Invoke(IMessage message)
            {
                var call = (IMethodCallMessage)message;
                object result = null;
                if (call.MethodName == "get_BytesToRead")
                    result = 8;
                else if (call.MethodName == "Read")
                {
                    // Writes into the caller's buffer at the caller's offset and reports 5 bytes,
                    // fewer than the 8 said to be waiting.
                    Encoding.ASCII.GetBytes("SEE R").CopyTo((byte[])call.Args[0], (int)call.Args[1]);
                    result = 5;
                }
                return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
            }
        }

        /// <summary>
        /// Removes the framing, takes the first segment with the given name, and returns its split
        /// index; for MSH, index n is MSH-(n+1). First throws if no such segment exists.
        /// </summary>
        internal static string Hl7Field(string message, string segment, int field) =>
            message.Trim('\x0B', '\x1C', '\r').Split('\r').First(s => s.StartsWith(segment + "|")).Split('|')[field];
    }
}
