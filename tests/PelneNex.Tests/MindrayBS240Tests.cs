/*
 * Tests the analyzer program end to end over loopback TCP and HTTP with temp databases. The
 * analyzer server answers a query with a QCK and then one DSR per pending order, waiting for each
 * DSR's ACK before sending the next and reporting acceptance or rejection through callbacks. It
 * acknowledges each result and raises an event for it. The workflow test wires the server, the
 * order queue, the HTTP client and the repositories together: an order polled from a fake lab
 * server is stored, matched by a result from the fake analyzer, then uploaded. The other tests
 * cover the HTTP client's status mapping, configuration validation, the forms and the HL7 builders
 * and parsers. Form tests run in a non-parallel collection, and Connect retries until the server
 * listens.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelneNex.Core.Data;
using PelneNex.Core.Models;
using PelneNex.MindrayBS240;
using PelneNex.MindrayBS240.Clients;
using PelneNex.MindrayBS240.Communication;
using PelneNex.MindrayBS240.Configuration;
using PelneNex.MindrayBS240.Data;
using PelneNex.MindrayBS240.Models;
using PelneNex.MindrayBS240.Services;
using Xunit;

namespace PelneNex.Tests
{
    /// <summary>
    /// Classes whose tests build the programs' forms: under Mono two threads laying out text at once
    /// can crash the process (libgdiplus), so these run alone, after the parallel ones.
    /// </summary>
    [CollectionDefinition(Name, DisableParallelization = true)]
    public class FormsCollection
    {
        /// <summary>
        /// The same string names both the collection definition and the classes that join it, so
        /// the two must stay equal.
        /// </summary>
        public const string Name = "Windows Forms";
    }

    /// <summary>
    /// The class joins that collection because its tests build SettingsForm and MainForm.
    /// </summary>
    [Collection(FormsCollection.Name)]
    public class MindrayBS240Tests
    {
        /// <summary>
        /// The server echoes this query's QRD timestamp as both MSH-7 and MSH-10 of each DSR, and
        /// the analyzer's ACKs refer back to it in MSA-2.
        /// </summary>
        private const string Query = "MSH|^~\\&|Mindray|BS-240|||20261214101500||QRY^Q02|Q1|P|2.3.1\rQRD|20261214101500|R|D|1\rQRF|BS-240|||||RCT|COR|ALL||\r";
        /// <summary>
        /// The ACK for this result must echo control id R7, and the OBR's 1001 is the order id the
        /// server reports for it.
        /// </summary>
        private const string Result = "MSH|^~\\&|Mindray|BS-240|||20261214103000||ORU^R01|R7|P|2.3.1\rOBR|1|1001|1001\rOBX|1|NM|1|ALT|45.2|U/L\r";

        /// <summary>
        /// The order's stored HL7 is a DSR whose third DSP carries the animal name the repository
        /// reads back; Uuid is made from the id.
        /// </summary>
        internal static RequestPost Order(long uritId) => new RequestPost
        {
            UritId = uritId,
            Uuid = "uuid-" + uritId,
            Hl7Message = $"MSH|^~\\&|||||LIS-{uritId}||DSR^Q03|LIS-{uritId}|P|2.3.1\rDSP|1||{uritId}|||\rDSP|3||Rex|||\rDSP|29||11^^^|||\rDSC||\r"
        };

        [Fact]
        public async Task Analyzer_server_answers_a_query_with_qck_and_a_dsr_per_order_and_a_result_with_ack()
        {
            var config = new MindrayBS240Configuration { MindrayBS240ListenPort = HttpPeer.FreePort() };
            var accepted = new BlockingQueue<long>();
            var rejected = new BlockingQueue<long>();
            var results = new BlockingQueue<long>();
            // The arguments are the pending-order supplier, an unused second source (null), and
            // the accept and reject callbacks. Each callback queues the order id so the test
            // thread can wait for it.
            using (var server = new MindrayBS240AnalyzerServer(config,
                () => Task.FromResult(new List<RequestPost> { Order(1001), Order(1002) }), null,
                id => { accepted.Add(id); return Task.CompletedTask; },
                id => { rejected.Add(id); return Task.CompletedTask; }))
            {
                server.ResultReceived += (s, e) => results.Add(e.Result.UritId);
                server.Start();
                // Connect retries because Start may return before the listener accepts
                // connections.
                using (var analyzer = await Connect(config.MindrayBS240ListenPort))
                {
                    var stream = analyzer.GetStream();
                    Mllp.Write(stream, Query);
                    string qck = Mllp.Read(stream);
                    Assert.Contains("QCK^Q02", qck);
                    // With orders pending, the QCK ends with an OK query acknowledgement.
                    Assert.EndsWith("QAK|SR|OK", qck);

                    // Only the first order's DSR is read here; the second arrives only after this
                    // one is acknowledged.
                    string dsr = Mllp.Read(stream);
                    Assert.Contains("|20261214101500||DSR^Q03|20261214101500|", dsr);
                    Assert.Contains("DSP|1||1001|||", dsr);
                    // MSA-1 AA accepts the first DSR, so the accept callback receives 1001.
                    Mllp.Write(stream, "MSH|^~\\&|A||||1||ACK^Q03|1|P|2.3.1\rMSA|AA|20261214101500|Message accepted\r");
                    Assert.Equal(1001, accepted.Take());

                    Assert.Contains("DSP|1||1002|||", Mllp.Read(stream));
                    // MSA-1 AR rejects the second, so the reject callback receives 1002.
                    Mllp.Write(stream, "MSH|^~\\&|A||||1||ACK^Q03|2|P|2.3.1\rMSA|AR|20261214101500|Unknown test\r");
                    Assert.Equal(1002, rejected.Take());

                    // The result arrives on the same connection after the query exchange has
                    // finished.
                    Mllp.Write(stream, Result);
                    string ack = Mllp.Read(stream);
                    Assert.Contains("ACK^R01", ack);
                    Assert.Contains("MSA|AA|R7", ack);
                    Assert.Equal(1001, results.Take());
                }
            }
        }

        [Fact]
        public async Task Analyzer_server_answers_each_of_two_messages_sent_in_one_write()
        {
            var config = new MindrayBS240Configuration { MindrayBS240ListenPort = HttpPeer.FreePort() };
            using (var server = new MindrayBS240AnalyzerServer(config, () => Task.FromResult(new List<RequestPost>()), null))
            {
                server.Start();
                using (var analyzer = await Connect(config.MindrayBS240ListenPort))
                {
                    // The receive timeout turns a missing second answer into a failure instead of
                    // a hang.
                    analyzer.ReceiveTimeout = 10000;
                    var stream = analyzer.GetStream();
                    // One write holds two complete frames, the second with control id R8, so the
                    // server must split at the frame boundary and answer each in order.
                    Mllp.Write(stream, Result + "\x1C\r\x0B" + Result.Replace("|R7|", "|R8|"));
                    Assert.Contains("MSA|AA|R7", Mllp.Read(stream));
                    Assert.Contains("MSA|AA|R8", Mllp.Read(stream));
                }
            }
        }

        [Fact]
        public async Task Analyzer_server_rejects_an_unanswered_dsr_after_the_read_timeout_and_closes_the_session_on_stop()
        {
            // With a 500 ms analyzer read timeout and no ACK ever sent, the DSR for 1001 must end
            // in the reject callback.
            var config = new MindrayBS240Configuration { MindrayBS240ListenPort = HttpPeer.FreePort(), AnalyzerReadTimeoutMs = 500 };
            var rejected = new BlockingQueue<long>();
            using (var server = new MindrayBS240AnalyzerServer(config,
                () => Task.FromResult(new List<RequestPost> { Order(1001) }), null, null,
                id => { rejected.Add(id); return Task.CompletedTask; }))
            {
                server.Start();
                using (var analyzer = await Connect(config.MindrayBS240ListenPort))
                {
                    analyzer.ReceiveTimeout = 10000;
                    var stream = analyzer.GetStream();
                    Mllp.Write(stream, Query);
                    Assert.Contains("QCK^Q02", Mllp.Read(stream));
                    Assert.Contains("DSR^Q03", Mllp.Read(stream));
                    Assert.Equal(1001, rejected.Take());

                    // Stop has to close the open session: ReadByte returning -1 means the remote
                    // end closed the stream, not that the read timed out.
                    server.Stop();
                    Assert.Equal(-1, stream.ReadByte());
                }
            }
        }

        [Fact]
        public async Task A_parse_error_record_keeps_the_oldest_of_100_analysis_results()
        {
            var db = new MindrayBS240DatabaseManager(CoreTests.TempPath("bs240.db"));
            db.InitializeDatabase();
            var results = new AnalysisResultRepository(db);
            // Fills the table to exactly the 100 rows that ordinary saves keep.
            for (int i = 1; i <= 100; i++)
                await results.SaveAnalysisResultAsync(CoreTests.Sample(i.ToString()), new SendResult { Success = true }, "BS240-LAB-01");

            // The raw bytes are a cut-off message, stored with the FormatException that its
            // parsing produced.
            await new MindrayBS240ResultRepository(results, db).SaveRawDataOnParseErrorAsync(
                System.Text.Encoding.UTF8.GetBytes("MSH|^~\\&|Mindray|BS-240\rOBX|1|NM"), "BS240-LAB-01", new FormatException("OBX"));
            // The count rises to 101 and row 1 survives, so this save does not evict the oldest
            // row as ordinary saves do.
            Assert.Equal("1", (await results.GetAnalysisResultByIdAsync(1))?.SpecimenId);
            Assert.Equal(101, await results.GetTotalCountAsync());
        }

        [Fact]
        public async Task Workflow_stores_polled_orders_saves_a_result_and_uploads_it()
        {
            var db = new MindrayBS240DatabaseManager(CoreTests.TempPath("bs240.db"));
            db.InitializeDatabase();
            var orders = new OrderRepository(db);
            var results = new AnalysisResultRepository(db);
            var order = Order(1001);
            // The handler receives the request line as method and path, the equipment id and the
            // body. The pending-orders GET returns the serialized order inside a result array;
            // every other request gets a "done" status.
            using (var lab = new HttpPeer((request, equipment, body) => request == "GET /api/orders/pending/"
                ? (200, "{\"status\":\"ok\",\"result\":[" + new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(order) + "]}")
                : (200, "{\"status\":\"done\"}")))
            {
                var config = new MindrayBS240Configuration { ServerBaseUrl = lab.BaseUrl, EquipmentId = "BS240-LAB-01", MindrayBS240ListenPort = HttpPeer.FreePort() };
                var queue = new OrderQueueManager(orders);
                // Both order sources read the queue's new orders, so the server serves whatever
                // the workflow has stored.
                var server = new MindrayBS240AnalyzerServer(config, () => Task.FromResult(queue.GetNewOrders()), queue.GetNewOrders);
                using (var workflow = new MindrayBS240WorkflowService(config, new ServerApiClient(config), server, queue,
                    new MindrayBS240ResultRepository(results, db)))
                {
                    workflow.Start();
                    // Polls until the workflow's order poll has stored the order with status new.
                    Wait.Until(() => orders.GetNewOrdersAsync().Result.Count == 1, "polled order stored");

                    using (var analyzer = await Connect(config.MindrayBS240ListenPort))
                    {
                        // The result's OBR names order 1001, matching the stored order.
                        Mllp.Write(analyzer.GetStream(), Result);
                        Assert.Contains("ACK^R01", Mllp.Read(analyzer.GetStream()));
                    }

                    // The order reaches "sent to server" only after the upload. The lab must have
                    // received a POST whose body is the raw HL7 with that OBR, and exactly one
                    // result with the single item 45.2 must be saved.
                    Wait.Until(() => orders.GetOrderByUritIdAsync(1001).Result.Status == "sent to server", "order sent to server");
                    Assert.Contains(lab.Requests, r => r.StartsWith("POST /api/results/ MSH|") && r.Contains("OBR|1|1001|1001"));
                    var saved = (await results.GetAnalysisResultsAsync(1, 10)).Single();
                    Assert.Equal("45.2", (await results.GetAnalysisResultItemsAsync(saved.Id)).Single().AnalyteValue);
                }
            }
        }

        [Fact]
        public async Task Server_api_client_maps_success_server_refusal_and_no_connection()
        {
            // Orders are returned only for the known equipment id; any other id gets a 404 with a
            // JSON message.
            using (var lab = new HttpPeer((request, equipment, body) => equipment == "BS240-LAB-01"
                ? (200, "{\"status\":\"ok\",\"result\":[{\"uritId\":1001,\"uuid\":\"u-1\",\"nameOfAnimal\":\"Rex\"}]}")
                : (404, "{\"message\":\"Unknown equipment\"}")))
            {
                // The camelCase JSON fields map onto RequestPost's properties.
                var known = await new ServerApiClient(new MindrayBS240Configuration { ServerBaseUrl = lab.BaseUrl, EquipmentId = "BS240-LAB-01" }).GetPendingOrdersAsync();
                Assert.True(known.IsSuccess);
                Assert.Equal("Rex", known.Data.Single().NameOfAnimal);
                Assert.Equal(1001, known.Data.Single().UritId);

                // The client does not throw on a 404: it reports the HTTP status and takes its
                // message from the JSON "message" field.
                var unknown = await new ServerApiClient(new MindrayBS240Configuration { ServerBaseUrl = lab.BaseUrl, EquipmentId = "OTHER-01" }).TestConnectionAsync();
                Assert.False(unknown.IsSuccess);
                Assert.Equal(404, unknown.StatusCode);
                Assert.Equal("Unknown equipment", unknown.Message);
            }

            // No listener is bound to the free port, so the connection fails and the client
            // reports status code 0.
            var offline = await new ServerApiClient(new MindrayBS240Configuration { ServerBaseUrl = $"http://127.0.0.1:{HttpPeer.FreePort()}" }).SendHl7MessageAsync(new byte[] { 1 });
            Assert.False(offline.IsSuccess);
            Assert.Equal(0, offline.StatusCode);
        }

        [Fact]
        public void Configuration_is_saved_loaded_and_refused_when_a_field_is_wrong()
        {
            try
            {
                var config = new MindrayBS240Configuration { ServerBaseUrl = "http://127.0.0.1:8081", EquipmentId = "BS240-LAB-01", NormalizeNegativeResults = true };
                MindrayBS240ConfigurationManager.SaveConfiguration(config);
                var loaded = MindrayBS240ConfigurationManager.LoadConfiguration();
                Assert.True(loaded.NormalizeNegativeResults);
                // Properties left unset load with their defaults, such as this relative database
                // path.
                Assert.Equal("data/mindraybs240_client.db", loaded.DatabasePath);
                Assert.True(new MindrayBS240ConfigValidator(loaded).Validate().IsValid);

                // Each of these two changes has to produce exactly one error: a space in the id
                // gives the invalid-characters message, and the connect mode gives the one
                // mentioning an IP address.
                loaded.EquipmentId = "BS240 LAB";
                loaded.AnalyzerConnectionMode = "connect";
                var errors = new MindrayBS240ConfigValidator(loaded).Validate().Errors;
                Assert.Equal(2, errors.Count);
                Assert.Contains(errors, e => e.Contains("недопустимые символы"));
                Assert.Contains(errors, e => e.Contains("IP-адрес"));
            }
            finally
            {
                // Deleting in finally keeps later tests from loading this file.
                MindrayBS240ConfigurationManager.DeleteConfiguration();
            }
        }

        [Fact]
        public void Settings_ok_with_an_invalid_field_keeps_every_edit()
        {
            var config = new MindrayBS240Configuration { EquipmentId = "BS240-LAB-01" };
            using (var form = new SettingsForm(config))
            {
                Field(form, "txtPollingInterval").Text = "10";
                Field(form, "txtEquipmentId").Text = "ABC";
                // At least one of the edits fails validation when OK is pressed.
                ClickOk(form);

                Assert.Equal("10", Field(form, "txtPollingInterval").Text);
                Assert.Equal("ABC", Field(form, "txtEquipmentId").Text);
                Assert.Equal(DialogResult.None, form.DialogResult);
                // The form stays open with both edits in place, and the configuration object is
                // left unchanged.
                Assert.Equal("BS240-LAB-01", config.EquipmentId);
            }
        }

        [Fact]
        public void A_settings_file_that_does_not_load_ends_the_start_after_its_error_box()
        {
            Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory); // its "logs" folder
            try
            {
                // Neither content loads: one is empty, and the other has an unquoted value, which
                // is not valid JSON.
                foreach (string content in new[] { "", "{\"EquipmentId\": BS240-LAB-01}" })
                {
                    File.WriteAllText(MindrayBS240ConfigurationManager.GetConfigFilePath(), content);
                    MainForm form = null;
                    // The MainForm constructor shows an error box, which the helper closes; after
                    // that the form must already be disposed.
                    AnsweringMessageBoxes(() => form = new MainForm());
                    Assert.True(form.IsDisposed); // Program starts no loop for it
                }
            }
            finally
            {
                MindrayBS240ConfigurationManager.DeleteConfiguration();
            }
        }

        /// <summary>Runs the action and answers each message box it shows (under Mono a form of System.Windows.Forms).</summary>
        internal static void AnsweringMessageBoxes(Action action)
        {
            // This timer ticks on the UI thread's message loop, which a modal message box keeps
            // running, so its ticks can close the box while the action is blocked in it.
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            {
                timer.Tick += (s, e) =>
                {
                    // Only forms whose type is in the System.Windows.Forms namespace are closed,
                    // which leaves the program's own forms open; ToList takes a copy first because
                    // closing a form changes OpenForms.
                    foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Namespace == "System.Windows.Forms").ToList())
                        box.Close();
                };
                timer.Start();
                action();
            }
        }

        /// <summary>Shows the settings form and presses its OK button, answering the message box it may show.</summary>
        internal static void ClickOk(Form form)
        {
            // PerformClick only clicks a button that can be selected, and that requires the form
            // to be shown.
            form.Show();
            var ok = (Button)form.GetType().GetField("btnOK", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);
            AnsweringMessageBoxes(ok.PerformClick);
        }

        /// <summary>
        /// Reads the form's private TextBox field of that name, throwing if the field is missing or
        /// of another type.
        /// </summary>
        internal static TextBox Field(Form form, string name) =>
            (TextBox)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(form);

        [Fact]
        public async Task Order_repository_saves_lists_new_orders_updates_status_and_counts()
        {
            var db = new MindrayBS240DatabaseManager(CoreTests.TempPath("orders.db"));
            db.InitializeDatabase();
            var repository = new OrderRepository(db);
            var first = Order(1001);
            // Only this order gets an explicit test list; the others have theirs read from their
            // HL7, which for this DSR gives GLU.
            first.ResearchRequest = new List<string> { "ALT", "GLU" };
            await repository.SaveOrderAsync(first);
            await repository.SaveOrderAsync(Order(1002));
            await repository.SaveOrderAsync(Order(1003));

            var fresh = await repository.GetNewOrdersAsync();
            // New orders come back in the order they were saved.
            Assert.Equal(new long[] { 1001, 1002, 1003 }, fresh.Select(o => o.UritId));
            Assert.Equal(new[] { "ALT", "GLU" }, fresh[0].ResearchRequest);
            Assert.Equal("Rex", fresh[1].NameOfAnimal);
            Assert.Equal(new[] { "GLU" }, fresh[1].ResearchRequest);

            await repository.UpdateOrderStatusAsync(1001, "analyzing");
            await repository.UpdateOrderStatusAsync(1002, "sent to server");
            // The "error" status also carries a message.
            await repository.UpdateOrderStatusAsync(1003, "error", "rejected");
            // Saving 1003 again neither makes it new again nor adds a row, since the total below
            // stays 3.
            await repository.SaveOrderAsync(Order(1003));
            Assert.Empty(await repository.GetNewOrdersAsync());
            // Of these statuses, only "analyzing" counts as an active queue order.
            Assert.Equal(new long[] { 1001 }, (await repository.GetActiveQueueOrdersAsync()).Select(o => o.UritId));

            var stats = await repository.GetStatisticsAsync();
            // The two statuses other than error count once each under Sent and Acked.
            Assert.Equal((3, 0, 1, 1, 1), (stats.Total, stats.New, stats.Sent, stats.Acked, stats.Error));
            await repository.DeleteOrderAsync(1003);
            Assert.Equal(2, await repository.GetTotalOrdersCountAsync());
        }

        internal static async Task<TcpClient> Connect(int port)
        {
            // Failures 0 to 49 wait 100 ms and retry, so about five seconds in all; the 51st
            // failure fails the filter and is thrown to the test.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    var client = new TcpClient();
                    await client.ConnectAsync("127.0.0.1", port);
                    return client;
                }
                catch (SocketException) when (attempt < 50)
                {
                    await Task.Delay(100);
                }
            }
        }

        [Fact]
        public void Orr_reads_a_day_first_local_request_date_and_escapes_an_ampersand()
        {
            var culture = System.Globalization.CultureInfo.CurrentCulture;
            // Under ru-RU the date string reads day first, so its first field is the day and its
            // second the month.
            System.Globalization.CultureInfo.CurrentCulture = new System.Globalization.CultureInfo("ru-RU");
            try
            {
                // Only the frames are used; the second element of the tuple is discarded.
                var (frames, _) = PelneNex.MindrayBS240.Hl7.MindrayBs240Protocol.BuildOrrResponses(new List<RequestPost> { new RequestPost
                    { UritId = 1002, RequestDate = "01.02.2026 09:30:00", NameOfAnimal = "Rex", NameOfOwner = "Smith & Sons" } }, "5", 0);
                string orr = System.Text.Encoding.UTF8.GetString(frames[0]);
                // The parsed local date appears as yyyyMMddHHmmss, with the second field of the
                // input in the month position.
                Assert.Contains("|00001^Automated Count^99MRC||20260201093000|", orr);
                // The animal and owner names are joined as components, and the ampersand is
                // escaped as \T\.
                Assert.Contains("||Rex^Smith \\T\\ Sons||", orr);
            }
            finally
            {
                // Restores the culture so later tests are unaffected.
                System.Globalization.CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void Oml_builder_escapes_names_leaves_absent_age_and_weight_empty_and_labels_the_container_by_order()
        {
            // The name contains a field separator and the owner an ampersand, and neither age nor
            // weight is set.
            string oml = System.Text.Encoding.UTF8.GetString(PelneNex.MindrayBS240.Hl7.MindrayBS240Hl7MessageBuilder.BuildOmlO33(
                new RequestPost { UritId = 1002, NameOfAnimal = "Rex|Jr", NameOfOwner = "Smith & Sons" }));
            // The pipe inside the name is escaped as \F\ so it cannot split the field.
            Assert.Contains("||Rex\\F\\Jr^^^^^^L||", oml);
            Assert.Contains("|Smith \\T\\ Sons|", oml);
            Assert.Contains("SAC|||3EA\r", oml);
            // The missing age and weight give OBX segments with an empty value and their units
            // still present.
            Assert.Contains("OBX|1|NM|^Age|||Months|", oml);
            Assert.Contains("OBX|2|NM|^Weight|||kg|", oml);
        }

        [Fact]
        public void Oml_parser_takes_the_test_code_of_every_obr()
        {
            // Both OBRs name order 1002, and each carries a test code as the first component of
            // OBR-4.
            var order = new RequestPost { UritId = 1002, Hl7Message = "MSH|^~\\&||LAB|||20261214101500||OML^O33^OML_O33|1002|P|2.5.1\r" +
                "OBR|1||1002|ALT^Alanine aminotransferase^LN\rOBR|2||1002|GLU^Glucose^LN\r" };
            PelneNex.MindrayBS240.Hl7.OmlDsrParser.EnrichFromHl7Message(order);
            // Every OBR contributes its test code, in the order they appear.
            Assert.Equal(new[] { "ALT", "GLU" }, order.ResearchRequest);
        }
    }
}
