/*
 * Runs one TCP link to a Mindray BS-240 analyzer, either listening for it or dialing it as
 * AnalyzerConnectionMode says, and answers its HL7 traffic. Start launches RunTransportAsync on
 * the thread pool, which picks AcceptLoopAsync or ConnectLoopAsync, and both hand each connected
 * socket to HandleClientAsync. That session loop pulls messages through ReadHl7MessageAsync, whose
 * per-session Hl7ReadBuffer keeps leftover bytes and an unfinished read between calls, and sends
 * QRF queries, ORM worklist requests and OBX results to the order callbacks, the HL7 builders and
 * the events. Stray MSA acknowledgements are dropped, and any other message type ends the session.
 * Stop cancels the shared token and closes the outbound client and the listener; _outboundClient
 * is touched only under _outboundLock.
 */
using PelneNex.MindrayBS240.Configuration;
using PelneNex.MindrayBC60R.Constants;
using PelneNex.MindrayBS240.Core.Logging;
using PelneNex.MindrayBS240.Hl7;
using PelneNex.MindrayBS240.Models;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace PelneNex.MindrayBS240.Communication
{
    /// <summary>
    /// TCP-сервер для Mindray BS-240 (анализатор подключается к нам или мы — к нему по настройке connect).
    /// HL7: qrf.HL7 — QRF^Q02 -> QCK^Q02 + DSR^Q03(пачка); ORM^O01 (worklist) -> ORR^O02; OBX — ORU (MSH-9^R01) -> ACK^R01.
    /// MLLP при сетевом обмене.
    /// </summary>
    public class MindrayBS240AnalyzerServer : IDisposable
    {
        /// <summary>
        /// Key under which the full text of an unsupported incoming message is stored in the
        /// exception's Data before ErrorOccurred is raised, so subscribers can see what the
        /// analyzer sent.
        /// </summary>
        public const string IncomingHl7ExceptionDataKey = "IncomingHl7";

        private readonly MindrayBS240Configuration _config;
        /// <summary>
        /// Required source of NEW orders, called for each QRF query and each ORM worklist request.
        /// </summary>
        private readonly Func<Task<List<RequestPost>>> _getPendingOrdersAsync;
        /// <summary>
        /// Fallback list, used only when the QRF branch's call to _getPendingOrdersAsync throws; a
        /// null argument becomes a function returning an empty list.
        /// </summary>
        private readonly Func<List<RequestPost>> _getLocalNewOrdersForQrf;
        /// <summary>
        /// Optional callbacks that receive the UritId of an order after the analyzer's reply to its
        /// DSR; null means no notification, and exceptions they throw are routed to ErrorOccurred.
        /// </summary>
        private readonly Func<long, Task> _onDsrAcceptedByAnalyzerAsync;
        private readonly Func<long, Task> _onDsrRejectedByAnalyzerAsync;
        private readonly AnalyzerHl7TrafficLogger _trafficLogger;
        private TcpListener _listener;
        /// <summary>
        /// Socket of the current outbound session in connect mode; ConnectLoopAsync sets and clears
        /// it, and Stop closes it.
        /// </summary>
        private TcpClient _outboundClient;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Guards Start and Stop against repeated calls and is polled by both transport loops;
        /// AcceptLoopAsync also clears it when the listener cannot start.
        /// </summary>
        private bool _isRunning;
        /// <summary>Циклический номер заявки для ORM^O01→ORR^O02 при нескольких NEW (ротация по списку pending).</summary>
        private int _worklistOrmPickIndex;
        /// <summary>
        /// Serializes assignment and closing of _outboundClient between Stop and the connect loop,
        /// which run on different threads.
        /// </summary>
        private readonly object _outboundLock = new object();

        public event EventHandler ConnectionAccepted;
        /// <summary>
        /// Raised with each raw chunk exactly as read from the socket, before framing, so one event
        /// may carry part of a message or several messages.
        /// </summary>
        public event EventHandler<byte[]> MessageReceived;
        public event EventHandler<MindrayBS240ResultReceivedEventArgs> ResultReceived;
        public event EventHandler<MindrayBS240ParseErrorEventArgs> ParseError;
        public event EventHandler<Exception> ErrorOccurred;
        /// <summary>
        /// Carries the UritId of an order the analyzer took, either from an accepting DSR reply or
        /// from the order returned by BuildOrrResponses.
        /// </summary>
        public event EventHandler<long> OrderAcknowledgedByAnalyzer;
        /// <summary>
        /// Receives every log line after it is written to Trace; exceptions thrown by the handler
        /// are swallowed.
        /// </summary>
        public Action<string> OnLog { get; set; }

        public MindrayBS240AnalyzerServer(
            MindrayBS240Configuration config,
            Func<Task<List<RequestPost>>> getPendingOrdersAsync,
            Func<List<RequestPost>> getLocalNewOrdersForQrf,
            Func<long, Task> onDsrAcceptedByAnalyzerAsync = null,
            Func<long, Task> onDsrRejectedByAnalyzerAsync = null,
            AnalyzerHl7TrafficLogger trafficLogger = null)
        {
            // config and getPendingOrdersAsync are mandatory and throw ArgumentNullException when
            // null; the other arguments may be null.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _getPendingOrdersAsync = getPendingOrdersAsync ?? throw new ArgumentNullException(nameof(getPendingOrdersAsync));
            _getLocalNewOrdersForQrf = getLocalNewOrdersForQrf ?? (() => new List<RequestPost>());
            _onDsrAcceptedByAnalyzerAsync = onDsrAcceptedByAnalyzerAsync;
            _onDsrRejectedByAnalyzerAsync = onDsrRejectedByAnalyzerAsync;
            _trafficLogger = trafficLogger;
        }

        public void Start()
        {
            // Ignored while running; otherwise a fresh token source is created and the transport
            // loop starts on the thread pool without being awaited, so connection errors surface
            // only through ErrorOccurred and OnLog.
            if (_isRunning)
                return;
            _cts = new CancellationTokenSource();
            _isRunning = true;
            _ = Task.Run(() => RunTransportAsync(_cts.Token));
        }

        public void Stop()
        {
            if (!_isRunning)
                return;
            // Cancel first so the loops and any pending read wait see the token before their
            // sockets are closed beneath them.
            _cts?.Cancel();
            lock (_outboundLock)
            {
                try { _outboundClient?.Close(); } catch { }
                _outboundClient = null;
            }
            // Stopping the listener ends a pending AcceptTcpClientAsync with an exception, which
            // is how the accept loop notices the stop.
            try { _listener?.Stop(); } catch { }
            _listener = null;
            // Resetting the flag lets Start be called again with a new token source.
            _isRunning = false;
        }

        /// <summary>Сервер: ждём подключения анализатора. Клиент: исходящий TCP к анализатору и переподключения.</summary>
        private async Task RunTransportAsync(CancellationToken ct)
        {
            // A null mode means listening; only "connect", matched case-insensitively after
            // trimming, selects the outbound client.
            string mode = (_config.AnalyzerConnectionMode ?? "listen").Trim();
            if (string.Equals(mode, "connect", StringComparison.OrdinalIgnoreCase))
                await ConnectLoopAsync(ct).ConfigureAwait(false);
            else
                await AcceptLoopAsync(ct).ConfigureAwait(false);
        }

        private async Task ConnectLoopAsync(CancellationToken ct)
        {
            string host = (_config.AnalyzerHost ?? "").Trim();
            // Non-positive port and retry settings fall back to the constants.
            int port = _config.AnalyzerPort > 0 ? _config.AnalyzerPort : MindrayBC60RConstants.DEFAULT_ANALYZER_PORT;
            int retrySec = _config.AnalyzerConnectRetrySeconds > 0 ? _config.AnalyzerConnectRetrySeconds : MindrayBC60RConstants.DEFAULT_ANALYZER_CONNECT_RETRY_SECONDS;

            // Each pass opens one connection, runs one session until it ends, then waits retrySec
            // seconds before dialing again.
            while (!ct.IsCancellationRequested && _isRunning)
            {
                TcpClient client = null;
                try
                {
                    client = new TcpClient();
                    client.NoDelay = true;
                    LogMsg($"[MindrayBS240Server] Подключение к анализатору {host}:{port} (TCP client)...");
                    var connectTask = client.ConnectAsync(host, port);
                    // The connect timeout is the read timeout clamped to 5–120 s, with 30 s when
                    // unset: 0 gives 30000 ms, 1000 gives 5000 ms and 200000 gives 120000 ms.
                    int timeoutMs = Math.Max(5000, Math.Min(120000, _config.AnalyzerReadTimeoutMs > 0 ? _config.AnalyzerReadTimeoutMs : 30000));
                    var timeoutTask = Task.Delay(timeoutMs, ct);
                    // On cancellation the delay also finishes first, so a TimeoutException is
                    // reported before the loop checks the token and exits.
                    var finished = await Task.WhenAny(connectTask, timeoutTask).ConfigureAwait(false);
                    if (finished != connectTask)
                    {
                        try { client.Close(); } catch { }
                        throw new TimeoutException($"Таймаут подключения к анализатору {host}:{port} ({timeoutMs} мс)");
                    }

                    // Awaited again because WhenAny does not rethrow; this raises a failed
                    // connect, such as a refused socket, into the catch below.
                    await connectTask.ConfigureAwait(false);

                    lock (_outboundLock)
                    {
                        _outboundClient = client;
                    }

                    // Stop может обнулить _outboundClient в любой момент: сессия работает с локальной ссылкой.
                    TcpClient connected = client;
                    // After this handover the finally block no longer closes the socket;
                    // HandleClientAsync disposes it in its using block.
                    client = null; // передача владения _outboundClient
                    ConnectionAccepted?.Invoke(this, EventArgs.Empty);

                    connected.ReceiveTimeout = _config.AnalyzerReadTimeoutMs;
                    connected.SendTimeout = _config.AnalyzerReadTimeoutMs;

                    await HandleClientAsync(connected, ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
                catch (Exception ex)
                {
                    // Connect failures, timeouts and session failures are all reported, and the
                    // loop retries after the delay.
                    ErrorOccurred?.Invoke(this, ex);
                    LogMsg($"[MindrayBS240Server] Ошибка подключения к {host}:{port}: {ex.Message}");
                }
                finally
                {
                    if (client != null)
                    {
                        try { client.Close(); } catch { }
                    }

                    // Cleared after every attempt, so Stop does not keep a reference to a finished
                    // session's socket.
                    lock (_outboundLock)
                    {
                        _outboundClient = null;
                    }
                }

                if (ct.IsCancellationRequested || !_isRunning)
                    break;

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(retrySec), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            try
            {
                // Listens on all interfaces on MindrayBS240ListenPort; a start failure is
                // reported, clears _isRunning so Start can be retried, and ends the loop.
                _listener = new TcpListener(IPAddress.Any, _config.MindrayBS240ListenPort);
                _listener.Start();
                LogMsg($"[MindrayBS240Server] Ожидание анализатора на порту {_config.MindrayBS240ListenPort} (TCP server)...");
            }
            catch (Exception ex)
            {
                ErrorOccurred?.Invoke(this, ex);
                _isRunning = false;
                return;
            }

            while (!ct.IsCancellationRequested && _isRunning)
            {
                try
                {
                    var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    ConnectionAccepted?.Invoke(this, EventArgs.Empty);
                    // Each accepted socket gets its own session task, so several sessions can run
                    // at once and share _worklistOrmPickIndex and the events.
                    _ = Task.Run(() => HandleClientAsync(client, ct), ct);
                }
                catch (ObjectDisposedException)
                {
                    // ObjectDisposedException marks the listener as stopped; other accept errors
                    // are reported unless cancelled, and the loop condition then decides whether
                    // to keep accepting.
                    break;
                }
                catch (Exception ex)
                {
                    if (!ct.IsCancellationRequested)
                        ErrorOccurred?.Invoke(this, ex);
                }
            }
        }

        /// <summary>
        /// qrf.HL7: QRF (запрос заявок) → ответ QCK^Q02 + DSR^Q03 (NEW задания по одному, только если есть NEW);
        /// ORM^O01 (worklist) → ORR и заявка uritId;
        /// ORU (MSH-9 = ORU^R01) — ACK^R01 на тот же ORU. Прочие OBX без ORU — только разбор без ACK.
        /// </summary>
        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            try
            {
                // Disposing the client and stream on exit closes the connection however the
                // session ends, including the unsupported-message break and the outer catch.
                using (client)
                using (var stream = client.GetStream())
                {
                    stream.ReadTimeout = _config.AnalyzerReadTimeoutMs;
                    string remote = client.Client?.RemoteEndPoint?.ToString() ?? "?";
                    string local = client.Client?.LocalEndPoint?.ToString() ?? "?";
                    _trafficLogger?.LogSession("TCP session started  local=" + local + "  remote=" + remote);
                    LogMsg("[MindrayBS240Server] Сессия TCP: " + local + " ← " + remote);
                    if (_trafficLogger != null)
                        LogMsg("[MindrayBS240Server] HL7 traffic log: " + _trafficLogger.GetTodayLogFilePath());
                    string pendingMessage = null;
                    byte[] pendingRawFrame = null;
                    // Байты после кадра ждут здесь следующего чтения той же сессии.
                    var received = new Hl7ReadBuffer();
                    // One pass per incoming message: read a frame, split it into segments, then
                    // branch on MSA, QRF, ORM worklist, OBX, or anything else.
                    while (!ct.IsCancellationRequested)
                    {
                        string hl7Message;
                        byte[] rawFrame;
                        if (pendingMessage != null)
                        {
                            hl7Message = pendingMessage;
                            rawFrame = pendingRawFrame;
                            pendingMessage = null;
                            pendingRawFrame = null;
                        }
                        else
                        {
                            // Между сообщениями сессия ждёт без таймаута, до Stop.
                            Hl7ReadResult read = await ReadHl7MessageAsync(stream, received, Timeout.Infinite, ct, chunk =>
                            {
                                MessageReceived?.Invoke(this, chunk);
                            }).ConfigureAwait(false);
                            // An empty result means the peer closed with nothing buffered or the
                            // token was cancelled, so the session ends.
                            if (string.IsNullOrEmpty(read.Message))
                            {
                                break;
                            }

                            hl7Message = read.Message;
                            rawFrame = read.RawFrame;
                            _trafficLogger?.LogReceived(rawFrame, hl7Message);
                        }
                        // Splitting on both CR and LF with empty entries removed treats CR, LF and
                        // CRLF segment endings alike.
                        string[] segments = hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                        if (segments.Length == 0)
                            continue;

                        // Messages with an MSA segment are acknowledgements; outside the DSR
                        // exchange they get no reply and are dropped.
                        if (ContainsSegment(segments, "MSA"))
                        {
                            continue;
                        }

                        // QRF query: answer with QCK^Q02, then send one DSR^Q03 per NEW order,
                        // each followed by a wait for the analyzer's reply.
                        if (ContainsSegment(segments, "QRF"))
                        {
                            string qrfMsh7Timestamp = Bs240QrfDsrHl7.ExtractQrfMsh7Timestamp(hl7Message);
                            // Without the MSH-7 timestamp no reply is built, since both the QCK
                            // and the DSR batch take it as input.
                            if (string.IsNullOrEmpty(qrfMsh7Timestamp))
                            {
                                LogMsg("[MindrayBS240Server] QRF: не удалось извлечь MSH-7 (timestamp), ответ не отправляем.");
                                continue;
                            }

                            string qrfMsh10ControlId = Bs240QrfDsrHl7.ExtractQrfMsh10ControlId(hl7Message);
                            List<RequestPost> newOrders;
                            try
                            {
                                // A null result counts as no orders; an exception falls back to
                                // the local queue and is also reported.
                                newOrders = await _getPendingOrdersAsync().ConfigureAwait(false);
                                if (newOrders == null)
                                    newOrders = new List<RequestPost>();
                                LogMsg($"[MindrayBS240Server] QRF: GET pending, NEW count={newOrders.Count}");
                            }
                            catch (Exception ex)
                            {
                                LogMsg($"[MindrayBS240Server] QRF: GET pending failed ({ex.Message}), local queue fallback");
                                ErrorOccurred?.Invoke(this, ex);
                                newOrders = _getLocalNewOrdersForQrf() ?? new List<RequestPost>();
                            }

                            // DSR формируется только при наличии NEW-записей.
                            // Иначе только QCK^Q02 с признаком "No Record Found" (NF).
                            var dsrBatch = Bs240QrfDsrHl7.BuildDsrMllpBatch(qrfMsh7Timestamp, newOrders);
                            // An empty batch is answered only with a QCK built with false as its
                            // last argument, and the session waits for the next message.
                            if (dsrBatch.Count == 0)
                            {
                                byte[] qckNoData = Bs240QrfDsrHl7.BuildQckQ02Mllp(qrfMsh7Timestamp, qrfMsh10ControlId, false);
                                if (qckNoData.Length == 0)
                                {
                                    LogMsg("[MindrayBS240Server] QRF: не удалось сформировать QCK^Q02 (NF), ответ не отправляем.");
                                    continue;
                                }
                                await WriteToAnalyzerAsync(stream, qckNoData).ConfigureAwait(false);
                                // The log shows the timestamp as the reference when MSH-10 is
                                // absent.
                                LogMsg($"[MindrayBS240Server] QRF: отправлен QCK^Q02 (QAK NF), MSH-7={qrfMsh7Timestamp}, MSH-10 ackRef={(qrfMsh10ControlId ?? qrfMsh7Timestamp)}, заданий NEW нет");
                                continue;
                            }

                            byte[] qckBytes = Bs240QrfDsrHl7.BuildQckQ02Mllp(qrfMsh7Timestamp, qrfMsh10ControlId, true);
                            if (qckBytes.Length == 0)
                            {
                                LogMsg("[MindrayBS240Server] QRF: пустой QCK, пропуск.");
                                continue;
                            }
                            await WriteToAnalyzerAsync(stream, qckBytes).ConfigureAwait(false);
                            LogMsg($"[MindrayBS240Server] QRF: отправлен QCK^Q02, MSH-7={qrfMsh7Timestamp}, MSH-10 ackRef={(qrfMsh10ControlId ?? qrfMsh7Timestamp)}, DSR count={dsrBatch.Count}");

                            // DSRs go out one at a time, and each waits up to
                            // AnalyzerReadTimeoutMs for its reply before the next is sent; the
                            // shared session buffer keeps any bytes after the reply for the main
                            // loop.
                            foreach (var entry in dsrBatch)
                            {
                                RequestPost order = entry.Order;
                                byte[] dsrBytes = entry.MllpPayload;
                                await WriteToAnalyzerAsync(stream, dsrBytes).ConfigureAwait(false);
                                LogMsg($"[MindrayBS240Server] QRF: отправлен DSR^Q03 uritId={order.UritId}");

                                Hl7ReadResult ackRead = await ReadHl7MessageAsync(stream, received, _config.AnalyzerReadTimeoutMs, ct, chunk =>
                                {
                                    MessageReceived?.Invoke(this, chunk);
                                }).ConfigureAwait(false);
                                string ackHl7 = ackRead.Message;
                                _trafficLogger?.LogReceived(ackRead.RawFrame, ackHl7);
                                LogMsg($"[MindrayBS240Server] QRF: ответ после DSR uritId={order.UritId}, len={ackHl7?.Length ?? 0}");

                                // Cancellation is checked before the reply is judged, so a stop
                                // does not mark the order rejected.
                                if (ct.IsCancellationRequested)
                                    break; // Stop: заявку не отклоняем
                                // An empty reply (timeout or closed connection) rejects this order
                                // and ends the chain; later orders in the batch are neither sent
                                // nor reported.
                                if (string.IsNullOrEmpty(ackHl7))
                                {
                                    await NotifyDsrRejectedAsync(order.UritId, "Пустой ответ прибора после DSR").ConfigureAwait(false);
                                    break;
                                }

                                string[] ackSegments = ackHl7.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                                // A new QRF arriving in place of an acknowledgement also rejects
                                // the order and stops the chain, and that QRF itself gets no
                                // answer.
                                if (ContainsSegment(ackSegments, "QRF"))
                                {
                                    LogMsg("[MindrayBS240Server] QRF: некорректный ответ (содержит QRF), прерываем цепочку DSR.");
                                    await NotifyDsrRejectedAsync(order.UritId, "Ответ содержит QRF").ConfigureAwait(false);
                                    break;
                                }

                                // A reply TryParseDsrAck cannot read rejects the order and ends
                                // the chain, while a readable refusal rejects only this order and
                                // the loop moves on to the next DSR.
                                if (!Bs240QrfDsrHl7.TryParseDsrAck(ackHl7, out bool accepted))
                                {
                                    await NotifyDsrRejectedAsync(order.UritId, "Нет сегмента MSA в ответе прибора").ConfigureAwait(false);
                                    break;
                                }

                                if (accepted)
                                {
                                    await NotifyDsrAcceptedAsync(order.UritId).ConfigureAwait(false);
                                    OrderAcknowledgedByAnalyzer?.Invoke(this, order.UritId);
                                    LogMsg($"[MindrayBS240Server] QRF: прибор принял заявку uritId={order.UritId}");
                                }
                                else
                                {
                                    await NotifyDsrRejectedAsync(order.UritId, "Прибор отклонил DSR (MSA)").ConfigureAwait(false);
                                }
                            }

                            continue;
                        }

                        bool isOrm = MindrayBs240Protocol.IsOrmWorklistRequest(hl7Message);
                        if (isOrm)
                        {
                            // Worklist request: the pending list and the rotating index go to
                            // BuildOrrResponses, and its messages are written in order.
                            string ormControlId = MindrayBs240Protocol.GetMshField10MessageControlId(hl7Message);
                            LogMsg($"[MindrayBS240Server] ORM^O01 (worklist), MSH-10={ormControlId}");
                            List<RequestPost> orders;
                            try
                            {
                                // An exception here is reported and treated as an empty list; this
                                // branch has no local-queue fallback.
                                orders = await _getPendingOrdersAsync();
                                LogMsg($"[MindrayBS240Server] pending: {orders?.Count ?? 0}");
                            }
                            catch (Exception ex)
                            {
                                LogMsg($"[MindrayBS240Server] GetPendingOrders: {ex.Message}");
                                ErrorOccurred?.Invoke(this, ex);
                                orders = new List<RequestPost>();
                            }
                            List<RequestPost> ordersList = orders ?? new List<RequestPost>();
                            int pick = _worklistOrmPickIndex;
                            var (responses, orderAck) = MindrayBs240Protocol.BuildOrrResponses(ordersList, ormControlId, pick);
                            foreach (var buf in responses)
                                await WriteToAnalyzerAsync(stream, buf).ConfigureAwait(false);
                            // With three pending orders, successive requests pass indexes 0, 1, 2
                            // and 3, and the 3 resets the next one to 0; an empty list resets the
                            // index to 0.
                            if (ordersList.Count == 0 || pick >= ordersList.Count)
                                _worklistOrmPickIndex = 0;
                            else
                                _worklistOrmPickIndex = pick + 1;
                            // Only an order returned by BuildOrrResponses is announced.
                            if (orderAck != null)
                                OrderAcknowledgedByAnalyzer?.Invoke(this, orderAck.UritId);
                        }
                        else if (ContainsSegment(segments, "OBX"))
                        {
                            // Results: ACK^R01 is sent only when MSH-9 contains ORU; other OBX
                            // messages are parsed without any reply.
                            string mshType = MindrayBs240Protocol.GetMshMessageType(hl7Message);
                            if (mshType.IndexOf("ORU", StringComparison.OrdinalIgnoreCase) >= 0)
                            {
                                string oruMsh10 = MindrayBs240Protocol.GetMshField10MessageControlId(hl7Message);
                                // The ACK's own control ID is the local time to the millisecond, a
                                // 17-digit yyyyMMddHHmmssfff string.
                                string ackId = DateTime.Now.ToString("yyyyMMddHHmmssfff");
                                byte[] ackBytes = MindrayBs240Protocol.BuildAckR01(oruMsh10, ackId);
                                await WriteToAnalyzerAsync(stream, ackBytes).ConfigureAwait(false);
                                LogMsg("[MindrayBS240Server] ACK^R01 для ORU MSH-10=" + oruMsh10);
                            }
                            try
                            {
                                // Parsing runs on the session task; a parse exception raises
                                // ParseError and the session continues with the next message.
                                ObxResult obxResult = MindrayBS240Hl7Parser.ParseObxMessage(segments);
                                var args = new MindrayBS240ResultReceivedEventArgs
                                {
                                    Result = obxResult,
                                    RawHl7Message = Encoding.UTF8.GetBytes(hl7Message),
                                    AckResponse = null
                                };
                                // Subscribers run on the thread pool, so a slow handler does not
                                // hold up reading; their exceptions reach ErrorOccurred.
                                _ = Task.Run(() =>
                                {
                                    try { ResultReceived?.Invoke(this, args); }
                                    catch (Exception ex) { ErrorOccurred?.Invoke(this, ex); }
                                });
                            }
                            catch (Exception ex)
                            {
                                ParseError?.Invoke(this, new MindrayBS240ParseErrorEventArgs
                                {
                                    RawHl7Message = Encoding.UTF8.GetBytes(hl7Message),
                                    Exception = ex
                                });
                            }
                        }
                        else
                        {
                            // Any other message type is reported with its MSH-9 text and ends the
                            // session, which closes the connection.
                            var unsupportedEx = new InvalidOperationException($"Неподдерживаемый тип HL7: {MindrayBs240Protocol.GetMshMessageType(hl7Message)}");
                            if (!string.IsNullOrEmpty(hl7Message))
                                unsupportedEx.Data[IncomingHl7ExceptionDataKey] = hl7Message;
                            ErrorOccurred?.Invoke(this, unsupportedEx);
                            break;
                        }
                    }
                    // Logged only when the loop exits normally; an exception skips it and goes to
                    // the outer catch.
                    _trafficLogger?.LogSession("TCP session ended  remote=" + remote);
                }
            }
            catch (Exception ex)
            {
                // Stream errors end the session here; in connect mode the loop then waits and
                // reconnects.
                ErrorOccurred?.Invoke(this, ex);
            }
        }

        private async Task WriteToAnalyzerAsync(Stream stream, byte[] data)
        {
            // Null or empty payloads are skipped without writing, so a builder that returns no
            // bytes sends nothing.
            if (data == null || data.Length == 0) return;
            // Logged before writing, so the log shows the message even if the write fails.
            _trafficLogger?.LogSent(data);
            await stream.WriteAsync(data, 0, data.Length).ConfigureAwait(false);
            // Flushed after every message so each frame is on the wire before a reply is awaited.
            await stream.FlushAsync().ConfigureAwait(false);
        }

        /// <summary>
        /// Читает одно HL7-сообщение: до конца блока MLLP (0x1C 0x0D) или до конца без MLLP.
        /// Возвращает полный текст после снятия MLLP. Сначала ищет сообщение в буфере сессии и читает,
        /// только если его там нет; байты после сообщения остаются в буфере для следующего вызова.
        /// Ждёт не дольше timeoutMs (Timeout.Infinite — без ограничения) и до отмены: тогда возвращает
        /// пустой результат, а начатое чтение остаётся за буфером и продолжается при следующем вызове.
        /// </summary>
        private static async Task<Hl7ReadResult> ReadHl7MessageAsync(Stream stream, Hl7ReadBuffer received, int timeoutMs, CancellationToken ct, Action<byte[]> onDataReceived = null)
        {
            // Bytes and ReadBuf belong to the session's Hl7ReadBuffer, so every call in a session
            // sees what earlier calls left behind.
            var buffer = received.Bytes;
            byte[] readBuf = received.ReadBuf;

            // Each pass first tries to cut a whole message from the buffered bytes, and reads from
            // the stream only when none is complete.
            while (true)
            {
                byte[] arr = buffer.ToArray();

                // MLLP: конец блока 0x1C 0x0D
                int mllpEnd = -1;
                // The first end pair wins, so a buffer holding two frames yields the first now and
                // the second on the next call.
                for (int i = 0; i < arr.Length - 1; i++)
                {
                    if (arr[i] == MindrayBC60RConstants.MLLP_END && arr[i + 1] == MindrayBC60RConstants.MLLP_CR)
                    {
                        mllpEnd = i;
                        break;
                    }
                }
                if (mllpEnd >= 0)
                {
                    // Example: start byte at 0, six payload bytes, the end pair at 7 and 8, then
                    // two bytes of the next frame; frameLen is 9, those 9 bytes are removed and 2
                    // remain, and with start 1 the message is bytes 1 to 6.
                    int frameLen = mllpEnd + 2;
                    byte[] rawFrame = new byte[frameLen];
                    Array.Copy(arr, 0, rawFrame, 0, frameLen);
                    buffer.RemoveRange(0, frameLen);

                    // The start byte is stripped only when it is the buffer's first byte; anything
                    // else before the end pair stays in the message.
                    int start = (arr.Length > 0 && arr[0] == MindrayBC60RConstants.MLLP_START) ? 1 : 0;
                    var msgBytes = new byte[mllpEnd - start];
                    Array.Copy(arr, start, msgBytes, 0, msgBytes.Length);
                    msgBytes = MindrayBS240Hl7Parser.NormalizeHl7PayloadBytes(msgBytes);
                    return new Hl7ReadResult
                    {
                        Message = Encoding.UTF8.GetString(msgBytes),
                        RawFrame = rawFrame
                    };
                }

                // Плоское соединение: одно или несколько HL7-сообщений подряд (например несколько OBX). В qrf.HL7 — CRLF между строками.
                string text = Encoding.UTF8.GetString(arr);
                // Without MLLP, a blank line ends a message, and CRLF CRLF is tried before LF LF.
                int end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (end >= 0)
                {
                    // The raw frame is re-encoded from the decoded text up to and including the
                    // delimiter, while PlainMessageLength gives the exact byte count to remove;
                    // for "A\r\n\r\nB" end is 1, 5 bytes go and "B" stays buffered.
                    var frameBytes = Encoding.UTF8.GetBytes(text.Substring(0, end + 4));
                    buffer.RemoveRange(0, PlainMessageLength(arr, "\r\n\r\n"));
                    byte[] nb = MindrayBS240Hl7Parser.NormalizeHl7PayloadBytes(frameBytes);
                    return new Hl7ReadResult { Message = Encoding.UTF8.GetString(nb), RawFrame = frameBytes };
                }
                end = text.IndexOf("\n\n", StringComparison.Ordinal);
                if (end >= 0)
                {
                    var frameBytes = Encoding.UTF8.GetBytes(text.Substring(0, end + 2));
                    buffer.RemoveRange(0, PlainMessageLength(arr, "\n\n"));
                    byte[] nb = MindrayBS240Hl7Parser.NormalizeHl7PayloadBytes(frameBytes);
                    return new Hl7ReadResult { Message = Encoding.UTF8.GetString(nb), RawFrame = frameBytes };
                }

                // Асинхронное чтение не соблюдает ReadTimeout и не прерывается токеном: ждём его не дольше timeoutMs и до Stop.
                Task<int> readTask = received.PendingRead ?? stream.ReadAsync(readBuf, 0, readBuf.Length);
                // Storing the task first means that if the wait below gives up, the next call
                // awaits this same read instead of starting a second read on the stream, so no
                // bytes are lost.
                received.PendingRead = readTask;
                using (var wait = CancellationTokenSource.CreateLinkedTokenSource(ct))
                {
                    // With Timeout.Infinite the delay ends only when the linked token is
                    // cancelled; a timeout or a Stop lets the delay win, and an empty result is
                    // returned with the read still pending.
                    Task finished = await Task.WhenAny(readTask, Task.Delay(timeoutMs, wait.Token)).ConfigureAwait(false);
                    // Cancelling the linked source ends the delay once the read has won, so its
                    // timer does not linger.
                    wait.Cancel();
                    if (finished != readTask)
                        return new Hl7ReadResult();
                }
                received.PendingRead = null;

                // Zero bytes means the peer closed the connection; the loop exits and any leftover
                // buffer is returned as the final message.
                int n = await readTask.ConfigureAwait(false);
                if (n == 0)
                    break;

                var chunk = new byte[n];
                Array.Copy(readBuf, 0, chunk, 0, n);
                // The callback gets a copy because readBuf is reused by the next read.
                onDataReceived?.Invoke(chunk);

                for (int i = 0; i < n; i++)
                    buffer.Add(readBuf[i]);
            }

            // Leftover bytes without a terminator become one last message, without MLLP stripping.
            if (buffer.Count > 0)
            {
                var frameBytes = buffer.ToArray();
                buffer.Clear();
                byte[] nb = MindrayBS240Hl7Parser.NormalizeHl7PayloadBytes(frameBytes);
                return new Hl7ReadResult { Message = Encoding.UTF8.GetString(nb), RawFrame = frameBytes };
            }

            return new Hl7ReadResult();
        }

        private async Task NotifyDsrAcceptedAsync(long uritId)
        {
            // Without a callback there is nothing to do; callback failures are reported but not
            // rethrown, so the DSR chain continues.
            if (_onDsrAcceptedByAnalyzerAsync == null) return;
            try { await _onDsrAcceptedByAnalyzerAsync(uritId).ConfigureAwait(false); }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex); }
        }

        private async Task NotifyDsrRejectedAsync(long uritId, string reason)
        {
            // The rejection is logged with its reason even when no callback is set.
            LogMsg($"[MindrayBS240Server] QRF: {reason} (uritId={uritId})");
            if (_onDsrRejectedByAnalyzerAsync == null) return;
            try { await _onDsrRejectedByAnalyzerAsync(uritId).ConfigureAwait(false); }
            catch (Exception ex) { ErrorOccurred?.Invoke(this, ex); }
        }

        /// <summary>
        /// Длина сообщения без MLLP вместе с разделителем, в байтах буфера: в Latin-1 каждый байт — один символ,
        /// а ASCII-разделитель стоит на том же месте, что и в тексте UTF-8.
        /// </summary>
        private static int PlainMessageLength(byte[] arr, string delimiter)
        {
            // Latin-1 maps each byte to one char, so the index equals the byte offset; for
            // "Ж\r\n\r\n" the UTF-8 text puts the delimiter at 1 but Latin-1 puts it at 2, giving
            // 6, the true byte length.
            return Encoding.GetEncoding(28591).GetString(arr).IndexOf(delimiter, StringComparison.Ordinal) + delimiter.Length;
        }

        private static bool ContainsSegment(string[] segments, string type)
        {
            // Prefix match on any segment in the message, case-sensitive, so "OBX" also matches
            // any longer name that starts with those letters.
            return segments.Any(s => s.StartsWith(type, StringComparison.Ordinal));
        }

        private void LogMsg(string msg)
        {
            Trace.WriteLine(msg);
            try { OnLog?.Invoke(msg); }
            catch { }
        }

        public void Dispose()
        {
            // Dispose only stops the server, and Stop returns at once if it is already stopped.
            Stop();
        }

        /// <summary>
        /// Result is the parsed OBX content and RawHl7Message the UTF-8 bytes of the normalized
        /// text; this server sets AckResponse to null because the ACK is written straight to the
        /// stream.
        /// </summary>
        public class MindrayBS240ResultReceivedEventArgs : EventArgs
        {
            public ObxResult Result { get; set; }
            public byte[] RawHl7Message { get; set; }
            public byte[] AckResponse { get; set; }
        }

        public class MindrayBS240ParseErrorEventArgs : EventArgs
        {
            public byte[] RawHl7Message { get; set; }
            public Exception Exception { get; set; }
        }

        /// <summary>
        /// Both properties null means no message: a timeout, a cancellation, or a closed connection
        /// with nothing buffered.
        /// </summary>
        private sealed class Hl7ReadResult
        {
            public string Message { get; set; }
            public byte[] RawFrame { get; set; }
        }

        /// <summary>Буфер сессии: принятые, но ещё не разобранные байты и незавершённое чтение.</summary>
        private sealed class Hl7ReadBuffer
        {
            /// <summary>
            /// Bytes holds received data not yet cut into messages, ReadBuf is the 4096-byte
            /// scratch array for each stream read, and PendingRead is a read that outlived its
            /// caller's wait.
            /// </summary>
            public List<byte> Bytes { get; } = new List<byte>();
            public byte[] ReadBuf { get; } = new byte[4096];
            public Task<int> PendingRead { get; set; }
        }
    }
}
