/*
 * Drives the Pointcare side end to end from the analyzer's seat. Each socket test opens a raw TCP
 * connection to the listen port, reads the MLLP-framed DSR messages the program pushes and writes
 * HL7 answers back. It then polls the order and result repositories until the expected status or
 * record appears. Rig wires the workflow, a temporary database and a loopback lab HTTP peer, and
 * returns only once the polled orders are stored, so a test can connect right away. Two further
 * tests drive the settings and main forms directly, which is why the class joins the shared forms
 * collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using PelneNex.Core.Adapters;
using PelneNex.Core.Data;
using PelneNex.Core.Models;
using PelneNex.MindrayBS240.Clients;
using PelneNex.MindrayBS240.Data;
using PelneNex.MindrayBS240.Hl7;
using PelneNex.MindrayBS240.Models;
using PelneNex.PointcareV3;
using PelneNex.PointcareV3.Communication;
using PelneNex.PointcareV3.Configuration;
using PelneNex.PointcareV3.Data;
using PelneNex.PointcareV3.Hl7;
using PelneNex.PointcareV3.Services;
using Xunit;

namespace PelneNex.Tests
{
    [Collection(FormsCollection.Name)]
    public class PointcareTests
    {
        [Fact]
        public async Task On_connect_pending_orders_are_pushed_as_dsr_and_the_analyzers_msa_sets_their_status()
        {
            // Two pending orders are expected to arrive as two separate DSR frames, 1001 first, so
            // each Mllp.Read takes exactly one of them.
            using (var rig = new Rig(1001, 1002))
            using (var analyzer = await MindrayBS240Tests.Connect(rig.Config.PointcareListenPort))
            {
                var stream = analyzer.GetStream();
                string first = Mllp.Read(stream);
                Assert.Contains("DSR^Q03", first);
                // The DSP segment carries the order's id, which is how each frame is matched to
                // its order here.
                Assert.Contains("DSP|1||1001|||", first);
                Assert.Contains("DSP|1||1002|||", Mllp.Read(stream));
                // Both answers in one write: each frame of a read is handled.
                Mllp.Write(stream, $"MSH|^~\\&|PC||||1||ACK^Q03|1|P|2.3.1\rMSA|AA|{CoreTests.Hl7Field(first, "MSH", 9)}\r\x1C\r\x0B"
                    + "MSH|^~\\&|PC||||1||ACK^Q03|2|P|2.3.1\rMSA|AE|0\r");
                // Status changes happen on the server's own threads, so the test polls with a ten
                // second limit instead of asserting at once.
                Wait.Until(() => rig.Orders.GetOrderByUritIdAsync(1001).Result.Status == "analyzing", "1001 analyzing");
                Wait.Until(() => rig.Orders.GetOrderByUritIdAsync(1002).Result.Status == "error", "1002 error");
            }
        }

        [Fact]
        public async Task A_result_is_acknowledged_saved_and_uploaded()
        {
            using (var rig = new Rig(1001))
            using (var analyzer = await MindrayBS240Tests.Connect(rig.Config.PointcareListenPort))
            {
                var stream = analyzer.GetStream();
                // Consumes the DSR for order 1001 so that the next frame read on this connection
                // is the acknowledgement.
                Mllp.Read(stream);
                // The ORU has control id ORU5 and OBR fields naming order 1001. Its single OBX is
                // a numeric Albumin value of 31.5 g/L.
                Mllp.Write(stream, "MSH|^~\\&|Pointcare||||20261214110000||ORU^R01|ORU5|P|2.3.1\rOBR|1|1001|1001\rOBX|1|NM|ALB^Albumin||31.5|g/L\r");
                string ack = Mllp.Read(stream);
                Assert.Contains("ACK^R01", ack);
                // Segments are split on carriage returns, so index 1 is the MSA that follows the
                // MSH, and it must echo ORU5.
                Assert.Equal("MSA|AA|ORU5", ack.Split('\r')[1]);

                Wait.Until(() => rig.Orders.GetOrderByUritIdAsync(1001).Result.Status == "sent to server", "order sent to server");
                // HttpPeer records the method, path and body joined by spaces, so this matches an
                // upload whose body is the HL7 result message.
                Assert.Contains(rig.Lab.Requests, r => r.StartsWith("POST /api/results/ MSH|") && r.Contains("OBX|1|NM|ALB^Albumin||31.5"));
                // Single fails the test unless exactly one result row was stored.
                var saved = (await rig.Results.GetAnalysisResultsAsync(1, 10)).Single();
                // The stored analyte code is the OBX observation text Albumin, not the identifier
                // ALB.
                Assert.Equal("Albumin", (await rig.Results.GetAnalysisResultItemsAsync(saved.Id)).Single().AnalyteCode);
            }
        }

        [Fact]
        public async Task A_reconnecting_analyzer_gets_the_unanswered_dsr_again()
        {
            using (var rig = new Rig(1001))
            using (var replaced = await MindrayBS240Tests.Connect(rig.Config.PointcareListenPort))
            {
                Assert.Contains("DSP|1||1001|||", Mllp.Read(replaced.GetStream()));
                // A second connection replaces the first while the DSR for 1001 is still
                // unanswered, and that DSR must be sent again on the new connection.
                using (var analyzer = await MindrayBS240Tests.Connect(rig.Config.PointcareListenPort))
                {
                    // ReceiveTimeout is in milliseconds, so the read waits up to ten seconds for
                    // the resent DSR before failing.
                    analyzer.ReceiveTimeout = 10000;
                    string dsr = Mllp.Read(analyzer.GetStream());
                    Assert.Contains("DSP|1||1001|||", dsr);
                    Mllp.Write(analyzer.GetStream(), $"MSH|^~\\&|PC||||1||ACK^Q03|1|P|2.3.1\rMSA|AA|{CoreTests.Hl7Field(dsr, "MSH", 9)}\r");
                    Wait.Until(() => rig.Orders.GetOrderByUritIdAsync(1001).Result.Status == "analyzing", "1001 analyzing");
                }
            }
        }

        [Fact]
        public async Task An_msa_on_a_new_connection_answers_its_own_dsr_not_one_left_on_the_replaced_connection()
        {
            // Uses a bare server with no workflow or lab peer. Its order source returns an empty
            // list, so the test itself decides which DSRs are sent.
            var config = new PointcareConfiguration { PointcareListenPort = HttpPeer.FreePort() };
            // These queues let the test thread wait for events raised on the server's threads.
            var sessions = new BlockingQueue<bool>();
            var accepted = new BlockingQueue<long>();
            using (var server = new PointcareAnalyzerServer(config, () => Task.FromResult(new List<RequestPost>())))
            {
                server.ConnectionAccepted += (s, e) => sessions.Add(true);
                server.OrderAcknowledgedByAnalyzer += (s, id) => accepted.Add(id);
                server.Start();
                using (var replaced = await MindrayBS240Tests.Connect(config.PointcareListenPort))
                {
                    // Waits until the first connection is accepted, so the DSR for 1001 goes out
                    // while that connection is current.
                    sessions.Take();
                    Assert.True(await server.SendOrderDsrAsync(new RequestPost { UritId = 1001, Uuid = "u-1001" }));
                    using (var analyzer = await MindrayBS240Tests.Connect(config.PointcareListenPort))
                    {
                        // Same wait for the replacing connection before the DSR for 1002 is sent.
                        sessions.Take();
                        Assert.True(await server.SendOrderDsrAsync(new RequestPost { UritId = 1002, Uuid = "u-1002" }));
                        string dsr = Mllp.Read(analyzer.GetStream());
                        Mllp.Write(analyzer.GetStream(), $"MSH|^~\\&|PC||||1||ACK^Q03|1|P|2.3.1\rMSA|AA|{CoreTests.Hl7Field(dsr, "MSH", 9)}\r");
                        // Order 1002 must be reported first. If the MSA were matched to the DSR
                        // left on the replaced connection, 1001 would arrive instead.
                        Assert.Equal(1002, accepted.Take());
                    }
                }
            }
        }

        [Fact]
        public void Dsr_and_ack_builders_produce_what_the_analyzer_side_parses()
        {
            // The Cyrillic names check that UTF-8 text survives the round trip from builder to
            // parser.
            var order = new RequestPost { UritId = 1001, Uuid = "u-1", NameOfAnimal = "Барсик", NameOfOwner = "Иван Петров", ResearchRequest = new List<string> { "ALB", "GLU" } };
            string dsr = Encoding.UTF8.GetString(PointcareDsrBuilder.BuildDsr(order, "20261214110000", 1001));
            // The frame starts with the MLLP start byte, and the timestamp is also used as the
            // message control id after DSR^Q03.
            Assert.StartsWith("\x0B" + "MSH|^~\\&|LIS||||20261214110000||DSR^Q03|20261214110000|", dsr);
            Assert.EndsWith("DSC||\r\x1C\r", dsr);

            // The whole framed text, framing bytes included, is handed to the analyzer-side
            // parser.
            var parsed = new RequestPost { Hl7Message = dsr };
            OmlDsrParser.EnrichFromHl7Message(parsed);
            Assert.Equal("Барсик", parsed.NameOfAnimal);
            Assert.Equal("Иван Петров", parsed.NameOfOwner);
            Assert.Equal(new[] { "ALB", "GLU" }, parsed.ResearchRequest);
            // A zero third argument makes the builder return null rather than a message.
            Assert.Null(PointcareDsrBuilder.BuildDsr(order, "20261214110000", 0));

            // Cross-checks the builder against the MindrayBS240 client's parser: an AE ack for
            // ORU5 must read back as Error with the same control id.
            var ack = RemoteAdapterClient.ParseAckResponse(Encoding.UTF8.GetString(PointcareHl7MessageBuilder.BuildAckR01("ORU5", "AE")));
            Assert.Equal(AckStatus.Error, ack.Status);
            Assert.Equal("ORU5", ack.AckControlId);
        }

        [Fact]
        public void Settings_ok_with_an_invalid_field_keeps_every_edit()
        {
            var config = new PointcareConfiguration { EquipmentId = "POINTCARE-01" };
            using (var form = new SettingsForm(config))
            {
                // Pressing OK with an invalid field must leave the dialog open, show both typed
                // values unchanged and leave the configuration untouched.
                MindrayBS240Tests.Field(form, "txtPollingInterval").Text = "10";
                MindrayBS240Tests.Field(form, "txtEquipmentId").Text = "ABC";
                MindrayBS240Tests.ClickOk(form);

                Assert.Equal("10", MindrayBS240Tests.Field(form, "txtPollingInterval").Text);
                Assert.Equal("ABC", MindrayBS240Tests.Field(form, "txtEquipmentId").Text);
                Assert.Equal(DialogResult.None, form.DialogResult);
                Assert.Equal("POINTCARE-01", config.EquipmentId);
            }
        }

        [Fact]
        public void Windows_shutdown_closes_the_main_form_instead_of_hiding_it_in_the_tray()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory); // its "logs" folder
            // MainForm takes no arguments, so a configuration with free ports and a temporary
            // database is saved first. The finally block deletes it again so later tests do not
            // load it.
            PointcareConfigurationManager.SaveConfiguration(new PointcareConfiguration
            {
                ServerBaseUrl = $"http://127.0.0.1:{HttpPeer.FreePort()}", EquipmentId = "POINTCARE-01",
                PointcareListenPort = HttpPeer.FreePort(), DatabasePath = CoreTests.TempPath("pointcare.db")
            });
            try
            {
                using (var form = new MainForm())
                {
                    var shutdown = new FormClosingEventArgs(CloseReason.WindowsShutDown, false);
                    // The closing handler is private and is invoked by reflection with a Windows
                    // shutdown reason. Cancel staying false means the form is let to close instead
                    // of going to the tray.
                    typeof(MainForm).GetMethod("MainForm_FormClosing", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(form, new object[] { form, shutdown });
                    Assert.False(shutdown.Cancel);
                }
            }
            finally
            {
                PointcareConfigurationManager.DeleteConfiguration();
            }
        }

        /// <summary>
        /// The program's parts joined as MainForm joins them, on a temporary database, with a loopback
        /// lab server that lists the given orders and accepts results.
        /// </summary>
        private sealed class Rig : IDisposable
        {
            public readonly PointcareConfiguration Config;
            public readonly OrderRepository Orders;
            public readonly AnalysisResultRepository Results;
            public readonly HttpPeer Lab;
            private readonly PointcareWorkflowService _workflow;

            /// <summary>
            /// Builds and starts the workflow, then blocks until every pending order the lab lists
            /// is stored as new. This ensures a connecting test sees their DSRs.
            /// </summary>
            public Rig(params long[] pending)
            {
                var db = new PointcareDatabaseManager(CoreTests.TempPath("pointcare.db"));
                db.InitializeDatabase();
                Orders = new OrderRepository(db);
                Results = new AnalysisResultRepository(db);
                // The serialized orders become the result array the lab peer returns for the
                // pending-orders request.
                string orders = new JavaScriptSerializer().Serialize(pending.Select(id => new RequestPost { UritId = id, Uuid = "u-" + id, NameOfAnimal = "Rex" }));
                // Any other request, such as a result upload, gets a done status.
                Lab = new HttpPeer((request, equipment, body) => request == "GET /api/orders/pending/"
                    ? (200, "{\"result\":" + orders + "}")
                    : (200, "{\"status\":\"done\"}"));
                Config = new PointcareConfiguration { ServerBaseUrl = Lab.BaseUrl, EquipmentId = "POINTCARE-01", PointcareListenPort = HttpPeer.FreePort() };

                var client = new ServerApiClient(Config);
                var queue = new OrderQueueManager(Orders);
                // The server's order source is the queue's list of new orders, which the workflow
                // fills from polling.
                var server = new PointcareAnalyzerServer(Config, () => Task.FromResult(queue.GetNewOrders()));
                _workflow = new PointcareWorkflowService(Config, client, server, queue, new PointcareResultRepository(Results, db));
                _workflow.Start();
                Wait.Until(() => Orders.GetNewOrdersAsync().Result.Count == pending.Length, "polled orders stored");
            }

            public void Dispose()
            {
                _workflow.Dispose();
                Lab.Dispose();
            }
        }
    }
}
