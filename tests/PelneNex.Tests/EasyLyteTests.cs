/*
 * Exercises the EasyLyte path: the parser on a sample printout, the configuration validator, and
 * the real MainForm turning serial chunks into HL7 sent to an MLLP peer. The form tests save a
 * configuration first, then take the form's private adapter monitor and data handler by reflection
 * and wire them to a SerialPortManager the test owns. Chunks are raised from a worker task while
 * this thread pumps the form's messages, and the saved results are read back through a repository
 * on the temporary database. The configuration is deleted after each form test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelneNex.Core.Adapters;
using PelneNex.Core.Communication;
using PelneNex.Core.Configuration;
using PelneNex.Core.Data;
using PelneNex.Core.Parsers;
using PelneNex.EasyLyte;
using PelneNex.EasyLyte.Configuration;
using Xunit;

namespace PelneNex.Tests
{
    /// <summary>
    /// xUnit runs the tests of one collection one at a time, so tests sharing this configuration
    /// file cannot overwrite each other's settings.
    /// </summary>
    [Collection("adapter_config.json")]
    public class EasyLyteTests
    {
        /// <summary>
        /// ReadAllLines drops the file's own line endings; lines starting with # are skipped and
        /// every kept line gets CRLF, so the parser always sees the same endings.
        /// </summary>
        private static readonly string Printout = string.Concat(File.ReadAllLines(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "easylyte-printout.txt")).Where(l => !l.StartsWith("#")).Select(l => l + "\r\n"));

        [Fact]
        public void Parser_reads_the_sample_printout()
        {
            var result = new EasyLyteParser().Parse(Printout);

            Assert.Equal("17", result.SpecimenId);
            Assert.Equal(new DateTime(2026, 3, 5, 10, 42, 0), result.AnalysisDateTime);
            Assert.Equal("SERUM", result.SampleType);
            // Assert.Equal compares the sequences in order, so the results must also come out in
            // Na, K, Cl order.
            Assert.Equal(new[] { "Na=143.2", "K=4.35", "Cl=118.1" }, result.Results.Select(r => $"{r.Key}={r.Value}"));
            Assert.Null(result.Uuid);
        }

        [Fact]
        public void Parser_gives_null_for_a_printout_without_results()
        {
            // A header, sample number and date with no analyte lines must give null, not an empty
            // result.
            Assert.Null(new EasyLyteParser().Parse("SEE RESULTS\r\nSAMPLE #   18\r\nMAR-5-26; 10:50\r\n"));
        }

        [Fact]
        public void Parser_keeps_the_receive_time_for_an_impossible_date()
        {
            var before = DateTime.Now;
            // Day 35 cannot be parsed as a date, so the parser's time must fall between the
            // moments taken just before and just after the call.
            var result = new EasyLyteParser().Parse("SEE RESULTS\r\nSAMPLE #   44\r\nMAR-35-26; 10:42\r\nNa   140.1\r\n");
            Assert.InRange(result.AnalysisDateTime, before, DateTime.Now);
        }

        [Fact]
        public void Validator_requires_adapter_host_port_and_equipment_id()
        {
            ValidationResult Validate(string host, int port, string equipmentId) =>
                new EasyLyteConfigValidator(new AdapterConfiguration { AdapterHost = host, AdapterPort = port, EquipmentId = equipmentId }).Validate();

            Assert.True(Validate("127.0.0.1", 2575, "EASYLYTE-1").IsValid);
            // A blank host, port zero and a null equipment id each count as a separate error,
            // three in all.
            Assert.Equal(3, Validate(" ", 0, null).Errors.Count);
            // Each of these three cases breaks exactly one rule and must give exactly one error.
            Assert.Single(Validate("127.0.0.1", 65536, "EASYLYTE-1").Errors);
            Assert.Single(Validate("127.0.0.1", 2575, "EQ-1").Errors);
            Assert.Single(Validate("127.0.0.1", 2575, "EASY LYTE").Errors);
        }

        [Fact]
        public void Printout_from_the_serial_port_is_sent_to_the_adapter_and_saved_with_its_ack()
        {
            // The peer copies the received MSH field at index 9 into MSA, so the saved ack shows
            // which message it answered: MSA|AA|17 for specimen 17.
            using (var adapter = new MllpPeer(received => $"MSH|^~\\&|Adapter|||||20260101||ACK^R01|1|P|2.5.1\rMSA|AA|{CoreTests.Hl7Field(received, "MSH", 9)}\r"))
            {
                var saved = ReceivePrintout(adapter.Port, online: true);

                Assert.Contains("OBX|1|NM|Na||143.2", adapter.Received.Single());
                Assert.Equal("17", saved.SpecimenId);
                Assert.Contains("MSA|AA|17", saved.AckResponse);
            }
        }

        [Fact]
        public void Printout_is_saved_as_not_sent_while_the_adapter_is_offline()
        {
            // Binding to port 0 gets a free port, and stopping the listener leaves that port with
            // nothing listening, so the monitor must report the adapter offline.
            var closed = new TcpListener(IPAddress.Loopback, 0);
            closed.Start();
            int port = ((IPEndPoint)closed.LocalEndpoint).Port;
            closed.Stop();

            var saved = ReceivePrintout(port, online: false);

            Assert.Equal("17", saved.SpecimenId);
            // With no adapter there is no ack, yet the built HL7 message is still stored.
            Assert.Null(saved.AckResponse);
            Assert.Contains("OBX|3|NM|Cl||118.1", saved.Hl7Message);
        }

        [Fact]
        public void Printouts_arriving_in_chunks_are_each_sent_and_saved_once()
        {
            // Each answer waits, so the last chunk arrives while a send is awaited
            using (var adapter = new MllpPeer(received => { Thread.Sleep(300); return $"MSH|^~\\&|Adapter|||||20260101||ACK^R01|1|P|2.5.1\rMSA|AA|{CoreTests.Hl7Field(received, "MSH", 9)}\r"; }))
            {
                // Sample 19 with its date line before the analyte lines, a line per chunk; then sample 17
                var chunks = "SEE RESULTS|SAMPLE #   19|SERUM|MAR-5-26; 10:50|Na   140.1 mmol/L|K      4.10 mmol/L|Cl   101.0 mmol/L"
                    .Split('|').Select(line => line + "\r\n").Concat(new[] { Printout, "\r\n" }).ToArray();

                // Two printouts are expected: sample 19 line by line, then the whole sample 17
                // file.
                var saved = ReceivePrintouts(adapter.Port, online: true, 2, chunks);

                // The order in which the results are saved is not fixed, so the ids are sorted
                // before comparing.
                Assert.Equal(new[] { "17", "19" }, saved.Select(r => r.SpecimenId).OrderBy(id => id));
                Assert.Contains("OBX|3|NM|Cl||101.0", adapter.Received.Single(m => m.Contains("|ORU^R01|19|")));
            }
        }

        /// <summary>
        /// Sends the whole sample printout as one chunk and expects exactly one saved result.
        /// </summary>
        private static AnalysisResultDto ReceivePrintout(int adapterPort, bool online) =>
            ReceivePrintouts(adapterPort, online, 1, Printout).Single();

        /// <summary>
        /// The real MainForm with the adapter at 127.0.0.1:port and its port manager started as
        /// StartSerialPortAutomatically leaves it (no serial hardware here: the manager is wired to
        /// the form's handler and its DataReceived raised with each chunk in turn from another thread,
        /// as a serial port does). This thread pumps the form's messages, as the program's loop does.
        /// Returns the results the form saved, once it has saved the expected count and a second more
        /// has shown no other.
        /// </summary>
        private static List<AnalysisResultDto> ReceivePrintouts(int adapterPort, bool online, int results, params string[] chunks)
        {
            const BindingFlags instance = BindingFlags.Instance | BindingFlags.NonPublic;
            string dbPath = CoreTests.TempPath("easylyte.db");
            // The form's relative "logs" folder then resolves beside the test binaries.
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory); // its "logs" folder
            // The form is only created after this, with this adapter address, equipment id and
            // database already saved.
            ConfigurationManager.SaveConfiguration(new AdapterConfiguration
            {
                AdapterHost = "127.0.0.1", AdapterPort = adapterPort, EquipmentId = "EASYLYTE-1", TimeoutMs = 5000, DatabasePath = dbPath
            });
            try
            {
                using (var form = new MainForm())
                using (var monitor = (AdapterMonitor)typeof(MainForm).GetField("_adapterMonitor", instance).GetValue(form))
                using (var port = new SerialPortManager())
                {
                    // The form's private handler is bound directly, because there is no serial
                    // hardware to drive the manager.
                    port.DataReceived += (EventHandler<byte[]>)Delegate.CreateDelegate(typeof(EventHandler<byte[]>), form,
                        typeof(MainForm).GetMethod("PortManager_DataReceived", instance));
                    bool checkedOnce = false;
                    // Set by the first status report, which Pump below waits for.
                    monitor.StatusChanged += (s, isOnline) => checkedOnce = true;
                    // The first check runs without this thread's context, as the timer's checks do: Mono
                    // posts its awaits to the thread of its first control, which may be another test's
                    var context = SynchronizationContext.Current;
                    SynchronizationContext.SetSynchronizationContext(null);
                    monitor.Start();
                    SynchronizationContext.SetSynchronizationContext(context);
                    Assert.True(Pump(() => checkedOnce));
                    Assert.Equal(online, monitor.IsOnline);

                    // Outside its class an event can only be subscribed to, so its backing
                    // delegate field is read and invoked directly.
                    var dataReceived = (EventHandler<byte[]>)typeof(SerialPortManager).GetField("DataReceived", instance).GetValue(port);
                    // One task raises the chunks in order, so each chunk arrives after the one
                    // before it.
                    var raised = Task.Run(() => { foreach (string chunk in chunks) dataReceived(port, Encoding.ASCII.GetBytes(chunk)); });
                    var repository = new AnalysisResultRepository(new DatabaseManager(dbPath));
                    // Task.Run keeps the async count off this thread's context; blocking on Result
                    // here would otherwise stall continuations that need this thread.
                    Assert.True(Pump(() => raised.IsCompleted && Task.Run(() => repository.GetTotalCountAsync()).Result == results));
                    var settled = Stopwatch.StartNew();
                    // One more second of pumping lets any duplicate send or save show up before
                    // the results are read.
                    Pump(() => settled.Elapsed > TimeSpan.FromSeconds(1));
                    return Task.Run(() => repository.GetAnalysisResultsAsync(1, 10)).Result;
                }
            }
            finally
            {
                // Runs even when an assertion fails, so the next test does not start from this
                // test's configuration.
                ConfigurationManager.DeleteConfiguration();
            }
        }

        /// <summary>Processes the form's messages until done, a minute at most (a loaded machine's cold start).</summary>
        private static bool Pump(Func<bool> done)
        {
            var timer = Stopwatch.StartNew();
            while (!done())
            {
                // After 60 seconds Pump returns false, so the caller's Assert.True fails instead
                // of the test hanging.
                if (timer.Elapsed > TimeSpan.FromSeconds(60))
                    return false;
                // DoEvents runs queued window messages, including continuations posted to this
                // thread's context.
                Application.DoEvents();
                Thread.Sleep(10);
            }
            return true;
        }
    }
}
