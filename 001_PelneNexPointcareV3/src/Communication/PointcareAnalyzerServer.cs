/*
 * Accepts TCP connections from the analyzer on the configured port and keeps a single active
 * session, in which a new connection closes and replaces the previous one. Each session's read
 * loop pulls MLLP frames out of a per-session byte buffer. It answers result messages with ACK^R01
 * before parsing them, and it routes MSA replies to the order they acknowledge. Orders go out
 * through SendOrderDsrAsync, which writes to the active stream, and _writeLock keeps that write
 * and the read loop's ACK from interleaving. Sent order ids wait in a FIFO queue guarded by
 * _sessionLock until an MSA resolves them, and that queue is emptied whenever the session changes.
 * No order can be sent until Start has run and the analyzer has connected.
 */
using PelneNex.PointcareV3.Configuration;
using PelneNex.PointcareV3.Constants;
using PelneNex.MindrayBS240.Hl7;
using PelneNex.PointcareV3.Hl7;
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

namespace PelneNex.PointcareV3.Communication
{
    /// <summary>
    /// TCP-сервер анализатора Pointcare.
    /// Обработка входящих соединений, буферизация MLLP-сообщений, диспетчеризация событий.
    /// </summary>
    public class PointcareAnalyzerServer : IDisposable
    {
        // ── События, видимые наружу ───────

        /// <summary>Сырые байты входящего и исходящего MLLP-трафика (для информации)</summary>
        public event EventHandler<byte[]> MessageReceived;

        /// <summary>Результат из ORU в виде структурированных данных</summary>
        public event EventHandler<PointcareResultReceivedEventArgs> ResultReceived;

        /// <summary>Ошибка парсинга ORU</summary>
        public event EventHandler<PointcareParseErrorEventArgs> ParseError;

        /// <summary>Ошибка в потоке соединения (не критическая)</summary>
        public event EventHandler<Exception> ErrorOccurred;

        /// <summary>Аппарат подтвердил приём заказа (ACK AA), передаётся URIT_ID заказа</summary>
        public event EventHandler<long> OrderAcknowledgedByAnalyzer;

        /// <summary>Аппарат отклонил заказ (AE/AR), передаётся URIT_ID заказа</summary>
        public event EventHandler<long> OrderRejectedByAnalyzer;

        /// <summary>
        /// Сырой текст входящего сообщения с сегментом MSA.
        /// </summary>
        public event EventHandler<string> AnalyzerAckReceived;

        /// <summary>Диагностический лог (строки для окна приложения)</summary>
        public Action<string> OnLog { get; set; }

        /// <summary>Состояние соединения — для отображения в окне</summary>
        public bool HasActiveConnection
        {
            // Read under _sessionLock so all three fields come from one consistent session;
            // TcpClient.Connected reports the state as of the last I/O, so true does not guarantee
            // that the next write succeeds.
            get { lock (_sessionLock) { return _activeClient != null && _activeClient.Connected && _activeStream != null; } }
        }

        // ── Внутреннее состояние ───────────────────────────────────

        private readonly PointcareConfiguration _config;
        private readonly Func<Task<List<RequestPost>>> _getPendingOrdersAsync;

        private TcpListener _listener;
        private CancellationTokenSource _cts;
        /// <summary>
        /// Makes repeated Start and Stop calls harmless, and is checked by the accept loop so that
        /// the loop exits after Stop.
        /// </summary>
        private bool _isRunning;

        // Сессия: TcpClient и NetworkStream создаются в HandleClientAsync.
        // TcpClient хранится только для закрытия транспорта (ClearSession, finally).
        // NetworkStream — единственный объект для записи в анализатор.
        // _sessionLock защищает _activeStream / _activeClient / _sessionGeneration.
        private readonly object _sessionLock = new object();
        private TcpClient _activeClient;
        private NetworkStream _activeStream;
        /// <summary>
        /// Incremented on every new connection and by ClearSession; a read loop compares it with
        /// its captured value to find out that its session was replaced.
        /// </summary>
        private int _sessionGeneration;

        // Последовательность записи в поток (отправка заказа + ответ на входящий ORU из read-loop).
        private readonly SemaphoreSlim _writeLock = new SemaphoreSlim(1, 1);

        // FIFO очередь URIT_ID заявок, ожидающих подтверждения MSA от анализатора.
        private readonly Queue<long> _awaitingAckUritIds = new Queue<long>();

        // ── Конструирование ───────────────────────────────────

        public PointcareAnalyzerServer(PointcareConfiguration config, Func<Task<List<RequestPost>>> getPendingOrdersAsync)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _getPendingOrdersAsync = getPendingOrdersAsync ?? throw new ArgumentNullException(nameof(getPendingOrdersAsync));
        }

        // ── Старт / Стоп ──────────────────────────────────────

        public void Start()
        {
            // Calls made while already running are ignored, so only one listener binds the port.
            if (_isRunning) return;

            _cts = new CancellationTokenSource();
            // IPAddress.Any binds all local interfaces; if the port is taken, _listener.Start
            // throws and _isRunning stays false.
            _listener = new TcpListener(IPAddress.Any, _config.PointcareListenPort);
            _listener.Start();
            _isRunning = true;

            LogMsg($"[PointcareServer] Слушаем порт {_config.PointcareListenPort}");

            // The accept loop runs on the thread pool and Start returns at once; exceptions inside
            // the loop are handled by the loop itself.
            _ = Task.Run(() => AcceptLoopAsync(_cts.Token));
        }

        public void Stop()
        {
            if (!_isRunning) return;

            // Cancelling first means the exceptions raised by the closing socket and listener are
            // seen as shutdown, so both loops skip ErrorOccurred for them.
            _cts?.Cancel();
            ClearSession();

            // Stopping the listener makes the pending accept fail, which ends the accept loop;
            // errors from an already stopped listener are swallowed.
            try { _listener?.Stop(); } catch { }
            _isRunning = false;

            LogMsg("[PointcareServer] Остановлен");
        }

        // ── Исходящая отправка DSR в анализатор ──────────────

        /// <summary>
        /// Отправляет заказ (DSR^Q03) в анализатор по TCP.
        /// Возвращает true, если анализатор подключён и данные записаны без ошибки.
        /// </summary>
        public async Task<bool> SendOrderDsrAsync(RequestPost order, CancellationToken ct = default)
        {
            // A null order, or a null build result below, gives false without touching the stream
            // or the ack queue.
            if (order == null) return false;

            // MSH-10: yyyyMMddHHmmss, без миллисекунд.
            string messageId = DateTime.Now.ToString("yyyyMMddHHmmss");
            // The order's UritId is the value the ack queue tracks; HandleMsaAck matches MSA-2
            // against it.
            var dsr = PointcareDsrBuilder.BuildDsr(order, messageId, order.UritId);
            if (dsr == null) return false;

            // Cancellation through ct throws here, before the try, so no release is owed; once
            // acquired, the lock keeps this write apart from an ACK^R01 written by the read loop.
            await _writeLock.WaitAsync(ct).ConfigureAwait(false);
            // Records whether the id entered the ack queue, so that the catch removes it only in
            // that case.
            bool queued = false;
            try
            {
                NetworkStream stream;
                lock (_sessionLock)
                {
                    // Returning from inside the lock and try still runs finally, which releases
                    // _writeLock, and no id has been queued yet.
                    if (_activeStream == null || _activeClient == null || !_activeClient.Connected)
                        return false;
                    // Copied to a local so that the write happens outside _sessionLock; the write
                    // always goes to the stream that was active at this moment.
                    stream = _activeStream;
                }

                LogMsg($"[PointcareServer] Отправка DSR uritId={order.UritId}, {dsr.Length} байт");
                // MessageReceived reports outgoing bytes too, raised here before they are written.
                MessageReceived?.Invoke(this, dsr);

                // Queued before the write: the analyzer's MSA can arrive before WriteAsync returns.
                lock (_sessionLock)
                {
                    _awaitingAckUritIds.Enqueue(order.UritId);
                    queued = true;
                }

                // Cancelling ct here throws into the catch, which takes the id back out of the
                // queue and returns false.
                await stream.WriteAsync(dsr, 0, dsr.Length, ct).ConfigureAwait(false);
                await stream.FlushAsync(ct).ConfigureAwait(false);

                return true;
            }
            catch (Exception ex)
            {
                // The DSR did not go out: a later MSA must not be matched to this order.
                if (queued)
                    lock (_sessionLock) { RemoveAwaitingAck(order.UritId); }
                LogMsg($"[PointcareServer] Ошибка записи DSR uritId={order.UritId}: {ex.Message}");
                // Write failures are reported through ErrorOccurred as well as through the false
                // result.
                ErrorOccurred?.Invoke(this, ex);
                return false;
            }
            finally
            {
                // Runs on every path that got past WaitAsync, including the early return when no
                // session is active.
                _writeLock.Release();
            }
        }

        // ── Accept-цикл ────────────────────────────────────────

        private async Task AcceptLoopAsync(CancellationToken ct)
        {
            // Both the token and _isRunning are checked on each pass; a stopped listener usually
            // ends the loop first, through the exception below.
            while (!ct.IsCancellationRequested && _isRunning)
            {
                try
                {
                    // AcceptTcpClientAsync takes no token, so cancellation alone does not end this
                    // await; stopping the listener does.
                    var client = await _listener.AcceptTcpClientAsync().ConfigureAwait(false);
                    LogMsg($"[PointcareServer] Входящее соединение от {client.Client.RemoteEndPoint}");

                    // Each connection gets its own handler task and the loop goes straight back to
                    // accepting, so a second connection can arrive while the first is open;
                    // HandleClientAsync then makes the newer one active.
                    _ = Task.Run(() => HandleClientAsync(client, ct), ct);
                }
                catch (ObjectDisposedException) { break; }
                catch (Exception ex)
                {
                    // Other accept errors are reported while running and the loop continues; after
                    // cancellation they are dropped.
                    if (!ct.IsCancellationRequested)
                        ErrorOccurred?.Invoke(this, ex);
                }
            }
        }

        // ── Обработка одного соединения ─────────────────────

        private async Task HandleClientAsync(TcpClient client, CancellationToken ct)
        {
            // Declared outside the try so that finally can dispose it even when GetStream throws.
            NetworkStream stream = null;
            try
            {
                stream = client.GetStream();
                // ReadHl7MessageAsync is called with -1 and sets an infinite timeout for its own
                // duration, then restores this value afterwards.
                stream.ReadTimeout = _config.AnalyzerReadTimeoutMs;

                // 1. Регистрация сессии
                int generation;
                lock (_sessionLock)
                {
                    // Closing the previous client ends its pending read; that handler then exits,
                    // and close errors are swallowed.
                    try { _activeClient?.Close(); } catch { }
                    _activeClient = client;
                    _activeStream = stream;
                    _sessionGeneration++;
                    // This handler's snapshot of the counter: the first connection gets 1, and a
                    // second one raises it to 2, so the first loop sees 1 != 2 and breaks.
                    generation = _sessionGeneration;
                    // DSRs of the replaced session await no MSA on this one.
                    _awaitingAckUritIds.Clear();
                }

                // Raised after the lock is released, so subscriber code never runs while
                // _sessionLock is held.
                ConnectionAccepted?.Invoke(this, EventArgs.Empty);

                // Bytes after a frame wait here for the next message of the same session.
                var received = new List<byte>();

                // 2. Read-loop: читаем входящие сообщения
                while (!ct.IsCancellationRequested)
                {
                    lock (_sessionLock)
                    {
                        // Checked once per message; a replaced session that is blocked in a read
                        // only reaches this check after that read returns.
                        if (generation != _sessionGeneration)
                        {
                            LogMsg($"[PointcareServer] Сессия заменена новым подключением");
                            break;
                        }
                    }

                    // -1 disables the read timeout, so the loop waits for the analyzer without
                    // limit, and every raw chunk is echoed through MessageReceived as it arrives.
                    string hl7Message = await ReadHl7MessageAsync(stream, received, -1, chunk =>
                    {
                        MessageReceived?.Invoke(this, chunk);
                    }).ConfigureAwait(false);
                    // Only a null or empty result ends the session: if the peer closes mid-frame,
                    // the unterminated bytes come back once as a message and are dispatched, and
                    // the next call then returns null.
                    if (string.IsNullOrEmpty(hl7Message))
                    {
                        LogMsg("[PointcareServer] Соединение закрыто прибором");
                        break;
                    }

                    LogMsg($"[PointcareServer] Получено ({hl7Message.Length} символов): {TruncateForLog(hl7Message)}");

                    // Both CR and LF split segments and blank entries are dropped, so CR, LF and
                    // CRLF line endings all work.
                    string[] segments = hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                    // A frame made only of line breaks is skipped without closing the session.
                    if (segments.Length == 0)
                        continue;

                    // QRF/QRY от прибора игнорируются: заказы отправляются клиентом.
                    if (ContainsSegment(segments, "QRF") || ContainsSegment(segments, "QRY"))
                    {
                        LogMsg($"[PointcareServer] QRF/QRY от прибора проигнорирован (Pointcare: push DSR с клиента)");
                        continue;
                    }
                    else if (ContainsSegment(segments, "MSA"))
                    {
                        // MSA is tested before ORU/OBX, so a message carrying both is handled only
                        // as an order acknowledgement and gets no ACK^R01.
                        HandleMsaAck(hl7Message);
                    }
                    else if (ContainsSegment(segments, "ORU") || ContainsSegment(segments, "OBX"))
                    {
                        // The ORU handler writes to this session's own stream rather than
                        // _activeStream, so its ACK goes back on the connection the result came
                        // from.
                        await HandleOruAsync(hl7Message, segments, stream).ConfigureAwait(false);
                    }
                    else
                    {
                        // Unknown messages get no reply and the session keeps reading.
                        LogMsg("[PointcareServer] Неизвестный тип сообщения — игнор");
                    }
                }
            }
            catch (Exception ex)
            {
                // After Stop, errors from the closed socket are expected and stay silent.
                if (!ct.IsCancellationRequested)
                {
                    LogMsg($"[PointcareServer] Ошибка сессии: {ex.Message}");
                    ErrorOccurred?.Invoke(this, ex);
                }
            }
            finally
            {
                bool closedActive;
                lock (_sessionLock)
                {
                    // Compared by reference: if another connection already replaced this one, the
                    // active fields and the queue belong to it and are left untouched, and no
                    // ConnectionClosed is raised.
                    closedActive = _activeClient == client;
                    if (closedActive)
                    {
                        _activeStream = null;
                        _activeClient = null;
                        // Ids still waiting for an MSA on this connection can no longer be
                        // matched.
                        _awaitingAckUritIds.Clear();
                    }
                }

                // Stream and client are closed here whether or not this session was still active,
                // and close errors are swallowed.
                try { stream?.Dispose(); } catch { }
                try { client.Close(); } catch { }

                if (closedActive)
                    ConnectionClosed?.Invoke(this, EventArgs.Empty);
            }
        }

        // ── Обработка ORU^R01 (результаты) ──────────────────────

        /// <summary>
        /// ACK^R01 отправляется до разбора ORU, даже если ORU не парсится.
        /// Если ACK записать не удалось, сообщение дальше не обрабатывается.
        /// </summary>
        private async Task HandleOruAsync(string hl7Message, string[] segments, NetworkStream stream)
        {
            try
            {
                // The incoming MSH-10 is echoed in the ACK, and "1" is used when it cannot be
                // extracted.
                string messageId = MindrayBS240Hl7Parser.ExtractMessageId(hl7Message) ?? "1";
                // The acknowledgement code is AA whatever the ORU contains.
                byte[] ack = PointcareHl7MessageBuilder.BuildAckR01(messageId, "AA");

                try
                {
                    // This wait takes no token, so once started it waits for any DSR write in
                    // progress to finish.
                    await _writeLock.WaitAsync().ConfigureAwait(false);
                    try
                    {
                        await stream.WriteAsync(ack, 0, ack.Length).ConfigureAwait(false);
                        await stream.FlushAsync().ConfigureAwait(false);
                    }
                    finally
                    {
                        _writeLock.Release();
                    }
                }
                catch (Exception ackEx)
                {
                    LogMsg($"[PointcareServer] Ошибка записи ACK^R01: {ackEx.Message}");
                    ErrorOccurred?.Invoke(this, ackEx);
                    return;
                }

                LogMsg($"[PointcareServer] Отправлен ACK^R01 AA на ORU (MSH-10={messageId})");
                // The ACK is reported through MessageReceived only after it has been written.
                MessageReceived?.Invoke(this, ack);

                ObxResult obxResult = null;
                try
                {
                    // A parse failure raises ParseError without stopping processing;
                    // ResultReceived still fires below with an empty ObxResult.
                    obxResult = MindrayBS240Hl7Parser.ParseObxMessage(segments);
                }
                catch (Exception parseEx)
                {
                    ParseError?.Invoke(this, new PointcareParseErrorEventArgs
                    {
                        RawHl7Message = Encoding.UTF8.GetBytes(hl7Message),
                        Exception = parseEx
                    });
                }

                var args = new PointcareResultReceivedEventArgs
                {
                    Result = obxResult ?? new ObxResult(),
                    RawHl7Message = Encoding.UTF8.GetBytes(hl7Message),
                    AckResponse = ack
                };

                // ResultReceived runs on the thread pool so that slow subscribers do not hold up
                // the read loop, which means two results arriving close together may reach
                // subscribers in either order; a subscriber exception goes to ErrorOccurred.
                _ = Task.Run(() =>
                {
                    try { ResultReceived?.Invoke(this, args); }
                    catch (Exception ex) { ErrorOccurred?.Invoke(this, ex); }
                });
            }
            catch (Exception ex)
            {
                LogMsg($"[PointcareServer] Ошибка обработки ORU: {ex.Message}");
                ErrorOccurred?.Invoke(this, ex);
            }
        }

        /// <summary>Закрыть активную сессию (при Stop).</summary>
        private void ClearSession()
        {
            // Bumping the generation makes the current read loop exit at its next check, and
            // closing the client ends its pending read; that handler's finally then finds
            // _activeClient null and raises no ConnectionClosed.
            lock (_sessionLock)
            {
                try { _activeClient?.Close(); } catch { }
                _activeStream = null;
                _activeClient = null;
                _sessionGeneration++;
                _awaitingAckUritIds.Clear();
            }
        }

        // ── Обработка MSA ──────────────────────────────

        /// <summary>Обработка MSA: анализатор подтвердил или отклонил заказ.</summary>
        private void HandleMsaAck(string hl7Message)
        {
            // The raw text is published for every MSA message, before any matching.
            AnalyzerAckReceived?.Invoke(this, hl7Message);

            // If nothing can be parsed, ackCode stays empty and msaUritId stays 0, which falls
            // through to the queue-order branch below.
            TryParseMsa(hl7Message, out string ackCode, out long msaUritId);
            long effectiveUritId;

            lock (_sessionLock)
            {
                // The id is matched first: with queue [5, 7] and MSA-2 = 7, 7 is removed and [5]
                // remains.
                if (msaUritId > 0 && _awaitingAckUritIds.Contains(msaUritId))
                {
                    RemoveAwaitingAck(msaUritId);
                    effectiveUritId = msaUritId;
                }
                else if (_awaitingAckUritIds.Count > 0)
                {
                    // Otherwise the oldest waiting order is taken: with queue [5, 7] and MSA-2 = 9
                    // or missing, 5 is resolved and [7] remains.
                    effectiveUritId = _awaitingAckUritIds.Dequeue();
                }
                else
                {
                    // With nothing queued, the parsed id is used as is, and 0 means no order event
                    // is raised below.
                    effectiveUritId = msaUritId;
                }
            }

            // Codes compare case-insensitively: AA raises OrderAcknowledgedByAnalyzer, AE or AR
            // raise OrderRejectedByAnalyzer, and anything else is only logged, although the
            // matched id has already left the queue in every case.
            if (string.Equals(ackCode, "AA", StringComparison.OrdinalIgnoreCase))
            {
                LogMsg($"[PointcareServer] ACK^Q03: MSA|AA uritId={effectiveUritId}");
                if (effectiveUritId > 0)
                    OrderAcknowledgedByAnalyzer?.Invoke(this, effectiveUritId);
            }
            else if (string.Equals(ackCode, "AE", StringComparison.OrdinalIgnoreCase) ||
                     string.Equals(ackCode, "AR", StringComparison.OrdinalIgnoreCase))
            {
                LogMsg($"[PointcareServer] ACK: MSA|{ackCode} uritId={effectiveUritId}");
                if (effectiveUritId > 0)
                    OrderRejectedByAnalyzer?.Invoke(this, effectiveUritId);
            }
            else
            {
                LogMsg($"[PointcareServer] ACK MSA code='{ackCode}' uritId={effectiveUritId}");
            }
        }

        /// <summary>Takes the order out of the MSA queue; the caller holds _sessionLock.</summary>
        private void RemoveAwaitingAck(long uritId)
        {
            // Queue has no removal by value, so it is rebuilt without any copy of the id while
            // keeping the order of the rest: [5, 7, 5, 9] minus 5 gives [7, 9].
            var rest = _awaitingAckUritIds.Where(id => id != uritId).ToList();
            _awaitingAckUritIds.Clear();
            foreach (var id in rest) _awaitingAckUritIds.Enqueue(id);
        }

        private static void TryParseMsa(string hl7Message, out string ackCode, out long uritId)
        {
            // These defaults stand when the message is empty or has no MSA line.
            ackCode = "";
            uritId = 0;
            if (string.IsNullOrEmpty(hl7Message)) return;

            foreach (var line in hl7Message.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                // Only the first MSA segment is read; the break below ends the scan after it.
                if (!line.StartsWith("MSA|", StringComparison.OrdinalIgnoreCase))
                    continue;
                var p = line.Split('|');
                // p[1] is MSA-1, the acknowledgement code, and p[2] is MSA-2, the control id.
                if (p.Length > 1) ackCode = p[1]?.Trim() ?? "";
                if (p.Length > 2 && !string.IsNullOrWhiteSpace(p[2]))
                {
                    string id = p[2].Trim();
                    // Decimal is tried before hex, so "12" reads as 12 and "1A" as 26; text that
                    // is neither leaves uritId at 0.
                    if (long.TryParse(id, out var dec)) uritId = dec;
                    else if (long.TryParse(id, System.Globalization.NumberStyles.HexNumber, null, out var hex)) uritId = hex;
                }
                break;
            }
        }

        // ── Чтение HL7-сообщения из потока с учётом MLLP ─────────

        /// <summary>
        /// Returns the first MLLP frame of the session's buffer, reading only when it holds none;
        /// the bytes after the frame stay in the buffer for the next call.
        /// </summary>
        private static async Task<string> ReadHl7MessageAsync(Stream stream, List<byte> buffer, int timeoutMs, Action<byte[]> onDataReceived = null)
        {
            var readBuf = new byte[4096];
            // Saved so that finally can put back the caller's timeout, whatever this call set.
            int originalTimeout = stream.ReadTimeout;

            try
            {
                // -1 means infinite, a positive value replaces the timeout, and 0 or any other
                // negative keeps the stream's current setting.
                if (timeoutMs == -1)
                    stream.ReadTimeout = -1;
                else if (timeoutMs > 0)
                    stream.ReadTimeout = timeoutMs;

                while (true)
                {
                    // Ищем конец MLLP (0x1C 0x0D)
                    var arr = buffer.ToArray();
                    int mllpEnd = -1;
                    // The whole buffer is copied and rescanned from the start after every read, so
                    // the first end marker in it wins.
                    for (int i = 0; i < arr.Length - 1; i++)
                    {
                        if (arr[i] == PointcareConstants.MLLP_END && arr[i + 1] == PointcareConstants.MLLP_CR)
                        { mllpEnd = i; break; }
                    }

                    if (mllpEnd >= 0)
                    {
                        // The start byte is dropped only when it is the very first byte: for
                        // [SB,'M','S','H',EB,CR,'X'], mllpEnd is 4 and start is 1, so "MSH" is
                        // returned and ['X'] stays buffered.
                        int start = (arr.Length > 0 && arr[0] == PointcareConstants.MLLP_START) ? 1 : 0;
                        byte[] msgBytes = new byte[mllpEnd - start];
                        Array.Copy(arr, start, msgBytes, 0, msgBytes.Length);
                        // Removes the frame together with its two end bytes, leaving any following
                        // bytes for the next call.
                        buffer.RemoveRange(0, mllpEnd + 2);
                        return Encoding.UTF8.GetString(msgBytes);
                    }

                    int n;
                    // No token is passed, so the read returns only with data, end of stream or an
                    // error; IOException is treated like a closed connection, and other exceptions
                    // reach the caller.
                    try { n = await stream.ReadAsync(readBuf, 0, readBuf.Length).ConfigureAwait(false); }
                    catch (IOException) { break; }

                    // Zero bytes means the peer closed the connection.
                    if (n <= 0) break;

                    byte[] chunk = new byte[n];
                    Array.Copy(readBuf, 0, chunk, 0, n);
                    // Chunks are reported before buffering and may hold part of a frame or several
                    // frames.
                    onDataReceived?.Invoke(chunk);

                    for (int i = 0; i < n; i++)
                        buffer.Add(readBuf[i]);
                }
            }
            finally
            {
                try { stream.ReadTimeout = originalTimeout; } catch { }
            }

            // Если соединение закрыто до конца MLLP-кадра — возвращаем накопленное как есть
            string rest = buffer.Count > 0 ? Encoding.UTF8.GetString(buffer.ToArray()) : null;
            // The buffer is emptied so the next call starts fresh, and a null result, meaning
            // nothing was buffered, tells the caller the session is over.
            buffer.Clear();
            return rest;
        }

        // ── Вспомогательные методы ──────────────────────────────

        private static bool ContainsSegment(string[] segments, string type)
            => segments.Any(s => s.StartsWith(type + "|", StringComparison.OrdinalIgnoreCase) || s.Equals(type, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Turns line breaks into '|' and cuts the text to 240 characters plus "..." so that a
        /// message fits on one log line.
        /// </summary>
        private static string TruncateForLog(string s)
        {
            if (string.IsNullOrEmpty(s)) return "";
            string oneLine = s.Replace('\r', '|').Replace('\n', '|');
            return oneLine.Length > 240 ? oneLine.Substring(0, 240) + "..." : oneLine;
        }

        /// <summary>
        /// Writes to Trace first and then to OnLog; an exception from OnLog is swallowed so that a
        /// failing subscriber does not break the caller.
        /// </summary>
        private void LogMsg(string msg)
        {
            Trace.WriteLine(msg);
            try { OnLog?.Invoke(msg); }
            catch { }
        }

        // ── События ─────────────────────────────────────────────

        public event EventHandler ConnectionAccepted;
        /// <summary>
        /// Raised only when the session that was active closes, not when a replaced or already
        /// cleared one does.
        /// </summary>
        public event EventHandler ConnectionClosed;

        // ── IDisposable ─────────────────────────────────────────

        public void Dispose()
        {
            // Stop ignores a server that is not running, so repeated Dispose calls do nothing
            // more.
            Stop();
        }

        // ── Событийные аргументы ────────────────────────────────

        public class PointcareResultReceivedEventArgs : EventArgs
        {
            /// <summary>
            /// Not null when raised: an empty ObxResult is used when parsing failed.
            /// </summary>
            public ObxResult Result { get; set; }
            public byte[] RawHl7Message { get; set; }
            /// <summary>
            /// The exact ACK^R01 bytes already written back for this ORU.
            /// </summary>
            public byte[] AckResponse { get; set; }
        }

        public class PointcareParseErrorEventArgs : EventArgs
        {
            public byte[] RawHl7Message { get; set; }
            public Exception Exception { get; set; }
        }
    }
}
