/*
 * Runs the integration loop between a backend server and an analyzer connected over TCP. A timer,
 * or a one-off call, polls the server client for pending orders, adds unseen ones to the order
 * queue, and then pushes new orders to the analyzer as DSR messages. Pushed orders sit in
 * _dsrAwaitingAck, guarded by _dsrAwaitingLock, until the analyzer's acknowledge or reject handler
 * moves them to sent or error; both connect and disconnect clear that set so unacknowledged orders
 * are sent again. Results from the analyzer are optionally saved to the repository, forwarded to
 * the server, and removed from the queue on success. Progress and failures surface only through
 * events, and the server and analyzer status events fire only when the value changes.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using PelneNex.MindrayBS240.Clients;
using PelneNex.PointcareV3.Communication;
using PelneNex.PointcareV3.Configuration;
using PelneNex.MindrayBS240.Hl7;
using PelneNex.PointcareV3.Hl7;
using PelneNex.MindrayBS240.Models;
using PelneNex.PointcareV3.Data;

namespace PelneNex.PointcareV3.Services
{
    /// <summary>
    /// Сервис для управления рабочим процессом интеграции Pointcare с серверной частью
    /// </summary>
    public class PointcareWorkflowService : IDisposable
    {
        /// <summary>
        /// Интервал логирования серверных ошибок (меньше интервала опроса)
        /// </summary>
        private const int ServerErrorLogIntervalMinutes = 5;

        /// <summary>
        /// Required collaborators, fixed at construction; Dispose disposes the server client and
        /// the analyzer server.
        /// </summary>
        private readonly PointcareConfiguration _config;
        private readonly ServerApiClient _serverClient;
        private readonly PointcareAnalyzerServer _analyzerServer;
        private readonly OrderQueueManager _orderQueue;
        /// <summary>
        /// Optional; when null, neither results nor raw data from parse errors are written to the
        /// database, and every other step still runs.
        /// </summary>
        private readonly PointcareResultRepository _resultRepository;

        /// <summary>Семафор: не более одной операции PushNewOrdersToAnalyzerAsync одновременно.</summary>
        private readonly SemaphoreSlim _pushLock = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Задания, для которых DSR отправлен на прибор и ожидается подтверждение (ACK).
        /// </summary>
        private readonly HashSet<long> _dsrAwaitingAck = new HashSet<long>();
        /// <summary>
        /// Guards every read and write of _dsrAwaitingAck, because the ack, reject and connection
        /// handlers run on other threads than the push loop.
        /// </summary>
        private readonly object _dsrAwaitingLock = new object();

        /// <summary>
        /// Created only by Start when the interval is positive, so it may stay null; Stop disposes
        /// it through a null-conditional call.
        /// </summary>
        private Timer _pollingTimer;
        /// <summary>
        /// Read by the timer callback and the push loop so that ticks and pushes arriving after
        /// Stop do no work.
        /// </summary>
        private bool _isRunning;

        // Отслеживание состояний для событий
        private AnalyzerConnectionStatus _lastAnalyzerStatus = AnalyzerConnectionStatus.Unknown;
        /// <summary>
        /// Last status and message reported through ServerStatusChanged; UpdateServerStatus
        /// compares against them to suppress repeated events.
        /// </summary>
        private ServerConnectionStatus _lastServerStatus = ServerConnectionStatus.Unknown;
        private string _lastServerMessage = null;
        /// <summary>
        /// Text and time of the last logged server error, used by LogServerErrorIfNeeded to
        /// throttle repeats; the MinValue start lets the first error through at once.
        /// </summary>
        private string _lastServerErrorMessage = null;
        private DateTime _lastServerErrorAtUtc = DateTime.MinValue;

        /// <summary>Статус запущен/остановлен</summary>
        public bool IsRunning => _isRunning;

        /// <summary>Событие изменения статуса</summary>
        public event EventHandler<string> StatusChanged;

        /// <summary>Событие изменения статистики очереди</summary>
        public event EventHandler<OrderQueueStatistics> StatisticsChanged;

        /// <summary>Событие ошибки (с базовым Exception)</summary>
        public event EventHandler<Exception> ErrorOccurred;

        /// <summary>Событие изменения статуса соединения с анализатором</summary>
        public event EventHandler<AnalyzerConnectionStatus> AnalyzerStatusChanged;

        /// <summary>Событие изменения статуса соединения с сервером</summary>
        public event EventHandler<ServerStatusInfo> ServerStatusChanged;

        /// <summary>Событие ошибки с расширенным контекстом (для детального анализа)</summary>
        public event EventHandler<(Exception Ex, ErrorContext Context)> ErrorOccurredWithContext;

        /// <summary>
        /// Конструктор
        /// </summary>
        public PointcareWorkflowService(
            PointcareConfiguration config,
            ServerApiClient serverClient,
            PointcareAnalyzerServer analyzerServer,
            OrderQueueManager orderQueue,
            PointcareResultRepository resultRepository = null)
        {
            // Each required dependency throws ArgumentNullException when null, so the handlers and
            // polling code never check these fields for null.
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _serverClient = serverClient ?? throw new ArgumentNullException(nameof(serverClient));
            _analyzerServer = analyzerServer ?? throw new ArgumentNullException(nameof(analyzerServer));
            _orderQueue = orderQueue ?? throw new ArgumentNullException(nameof(orderQueue));
            _resultRepository = resultRepository;

            // Подписываемся на события TCP-сервера
            _analyzerServer.ConnectionAccepted += OnAnalyzerConnectionAccepted;
            // The handlers are attached before Start opens the listener, so no connection, result
            // or ack event can arrive unobserved.
            _analyzerServer.ConnectionClosed += OnAnalyzerConnectionClosed;
            _analyzerServer.ResultReceived += OnResultReceived;
            _analyzerServer.ParseError += OnParseError;
            _analyzerServer.ErrorOccurred += OnAnalyzerServerError;
            _analyzerServer.OrderAcknowledgedByAnalyzer += OnOrderAcknowledgedByAnalyzer;
            _analyzerServer.OrderRejectedByAnalyzer += OnOrderRejectedByAnalyzer;
        }

        /// <summary>
        /// Запускает рабочий процесс
        /// </summary>
        public void Start()
        {
            // A second Start while running does nothing, so no second timer or listener is
            // created.
            if (_isRunning) return;

            _isRunning = true;

            // Запускаем TCP слушатель для анализатора
            _analyzerServer.Start();
            // The listener runs whether or not polling is enabled, so the analyzer can connect
            // even with polling off.
            OnStatusChanged($"Ожидание подключения Pointcare на порту {_config.PointcareListenPort}");

            // A zero or negative interval disables the timer, leaving only the single poll below
            // and any RequestOrdersAsync calls.
            if (_config.PollingIntervalSeconds > 0)
            {
                // Запускаем периодический опрос только если интервал > 0
                int intervalMs = _config.PollingIntervalSeconds * 1000;
                // Due time 0 makes the first tick fire at once; with an interval of 30 seconds,
                // later ticks come every 30000 ms. Together with the Task.Run poll below, two
                // polls start at launch when the timer is on.
                _pollingTimer = new Timer(OnPollingTimer, null, 0, intervalMs);
                OnStatusChanged("Опрос серверной части запущен");
            }
            else
            {
                OnStatusChanged("Периодический опрос отключён (0 сек)");
            }

            // Первый опрос выполняется сразу при старте (fire-and-forget, не блокируем UI).
            _ = Task.Run(() => PollServerAsync());
        }

        /// <summary>
        /// Останавливает рабочий процесс
        /// </summary>
        public void Stop()
        {
            // Stop on a stopped service returns at once, so Dispose can call it unconditionally.
            if (!_isRunning) return;

            // Cleared first so that timer ticks or pushes already in flight see the flag and skip
            // their work.
            _isRunning = false;

            // The timer is disposed but the field keeps the reference; a later Start replaces it.
            _pollingTimer?.Dispose();
            _analyzerServer.Stop();

            OnStatusChanged("Рабочий процесс остановлен");
            // Resets to Unknown rather than Offline; the event fires only if the previous value
            // differs.
            UpdateAnalyzerStatus(AnalyzerConnectionStatus.Unknown);
        }

        /// <summary>
        /// Обработчик таймера опроса
        /// </summary>
        private void OnPollingTimer(object state)
        {
            // Ticks can still arrive after _isRunning is cleared, and they are ignored.
            if (_isRunning)
            {
                // Each tick starts a poll without waiting for the previous one, so a poll slower
                // than the interval overlaps the next; _pushLock keeps their pushes from running
                // together.
                _ = Task.Run(() => PollServerAsync());
            }
        }

        /// <summary>
        /// Обработчик подключения анализатора (TCP)
        /// </summary>
        private void OnAnalyzerConnectionAccepted(object sender, EventArgs e)
        {
            // A session this one replaced raises no ConnectionClosed: its unacknowledged DSRs are
            // sent again here.
            lock (_dsrAwaitingLock)
                _dsrAwaitingAck.Clear();

            // The handler raises the event only on a real change, so a reconnect while already
            // Online raises nothing.
            UpdateAnalyzerStatus(AnalyzerConnectionStatus.Online);
            // The push then runs on the thread pool, so the server's event thread is not held
            // while DSRs are written.
            OnStatusChanged("Анализатор подключился (TCP)");
            // Отправляем новые задания на подключившийся прибор
            _ = Task.Run(() => PushNewOrdersToAnalyzerAsync());
        }

        /// <summary>
        /// Обработчик отключения анализатора (TCP)
        /// </summary>
        private void OnAnalyzerConnectionClosed(object sender, EventArgs e)
        {
            // Неподтверждённые DSR старого сеанса будут отправлены повторно
            lock (_dsrAwaitingLock)
                _dsrAwaitingAck.Clear();

            // Orders cleared from the awaiting set here stay in the queue and are pushed again on
            // the next connect or poll.
            UpdateAnalyzerStatus(AnalyzerConnectionStatus.Offline);
            OnStatusChanged("Анализатор отключился (TCP)");
        }

        /// <summary>
        /// Принятое прибором задание переводится в статус sent.
        /// </summary>
        private async void OnOrderAcknowledgedByAnalyzer(object sender, long uritId)
        {
            // This handler is async void, so any exception escaping it would go unobserved by the
            // caller; the catch turns it into an ErrorOccurred event instead.
            try
            {
                // The id leaves the awaiting set before the status update, so it is released even
                // if that update throws.
                lock (_dsrAwaitingLock)
                    _dsrAwaitingAck.Remove(uritId);

                // An order becomes sent only after the analyzer confirms it; writing the DSR alone
                // does not change its queue status.
                await _orderQueue.UpdateOrderStatusAsync(uritId, OrderQueueManager.STATUS_SENT, null);
                OnStatusChanged($"Задание принято прибором: uritId={uritId}");
                OnStatisticsChanged();
            }
            catch (Exception ex)
            {
                // Carries the uritId so listeners can tie the failure to a specific order.
                OnErrorOccurred(ex, new ErrorContext { ErrorCode = "PCWErr004", UritId = uritId });
            }
        }

        /// <summary>
        /// Отклонённое прибором задание переводится в окончательный error.
        /// </summary>
        private async void OnOrderRejectedByAnalyzer(object sender, long uritId)
        {
            try
            {
                lock (_dsrAwaitingLock)
                    _dsrAwaitingAck.Remove(uritId);

                // A reject is final: the order goes to error with a fixed reason text and is not
                // pushed again by this service.
                await _orderQueue.UpdateOrderStatusAsync(uritId, OrderQueueManager.STATUS_ERROR, "Analyzer MSA AE/AR");
                OnStatusChanged($"Задание отклонено прибором: uritId={uritId}");
                OnStatisticsChanged();
            }
            catch (Exception ex)
            {
                OnErrorOccurred(ex, new ErrorContext { ErrorCode = "PCWErr005", UritId = uritId });
            }
        }

        /// <summary>
        /// Отправляет новые задания (DSR) на подключённый TCP-анализатор по одному
        /// и оставляет их в ожидании подтверждения прибором.
        /// </summary>
        private async Task PushNewOrdersToAnalyzerAsync()
        {
            // Without a running service and an active session there is nowhere to send, so the
            // queue is left untouched.
            if (!_isRunning || !_analyzerServer.HasActiveConnection) return;

            // Не более одного вызова в любой момент
            if (!await _pushLock.WaitAsync(0).ConfigureAwait(false)) return;

            try
            {
                // The new orders are read and filtered under the lock, so an order already
                // awaiting ACK is not sent twice. With queue ids 5, 6, 7 and 6 awaiting, the loop
                // gets 5 and 7.
                List<RequestPost> orders;
                lock (_dsrAwaitingLock)
                {
                    orders = _orderQueue.GetNewOrders()
                        .Where(o => o != null && !_dsrAwaitingAck.Contains(o.UritId))
                        .ToList();
                }

                // The finally below still releases _pushLock on this early return.
                if (orders.Count == 0) return;

                OnStatusChanged($"Отправка DSR на прибор: {orders.Count} заданий");

                foreach (var order in orders)
                {
                    // Checked before each order, so a disconnect or Stop during the loop stops
                    // further sends without raising an error.
                    if (!_isRunning || !_analyzerServer.HasActiveConnection) break;

                    lock (_dsrAwaitingLock)
                    {
                        // Add returns false when the id is already present, and that order is
                        // skipped. Adding it before the send closes the gap in which an ACK could
                        // arrive for an id not yet recorded.
                        if (!_dsrAwaitingAck.Add(order.UritId)) continue;
                    }

                    bool written;
                    try
                    {
                        // No cancellation token is passed, so Stop does not interrupt a write in
                        // progress; the loop only checks the flags between orders.
                        written = await _analyzerServer
                                        .SendOrderDsrAsync(order, CancellationToken.None)
                                        .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        // The id is removed so the order counts as unsent and is offered again on
                        // the next push. The break avoids sending the rest into a session that
                        // just failed.
                        lock (_dsrAwaitingLock)
                            _dsrAwaitingAck.Remove(order.UritId);
                        OnErrorOccurred(ex, new ErrorContext { ErrorCode = "PCWErr006", UritId = order.UritId, Uuid = order.Uuid });
                        break;
                    }

                    // False means the write found no session. The order goes back to unsent and
                    // the loop stops, since the later orders would fail the same way.
                    if (!written)
                    {
                        lock (_dsrAwaitingLock)
                            _dsrAwaitingAck.Remove(order.UritId);
                        OnStatusChanged($"DSR не отправлен (нет сессии): uritId={order.UritId}");
                        break;
                    }

                    // The queue status stays as it was here; it changes only when the acknowledge
                    // or reject handler runs.
                    OnStatusChanged($"DSR отправлен, ждём ACK: uritId={order.UritId}");
                }

                // Statistics are refreshed only when at least one order was attempted, because an
                // empty list returned earlier.
                OnStatisticsChanged();
            }
            finally
            {
                // Released in finally, so an early return or an unexpected exception still frees
                // the lock and later pushes are not blocked.
                _pushLock.Release();
            }
        }

        /// <summary>
        /// Обновляет внутренний статус и выпускает событие только при смене
        /// </summary>
        private void UpdateAnalyzerStatus(AnalyzerConnectionStatus newStatus)
        {
            // Only an actual change raises AnalyzerStatusChanged, so listeners see transitions and
            // not every call.
            if (_lastAnalyzerStatus != newStatus)
            {
                _lastAnalyzerStatus = newStatus;
                AnalyzerStatusChanged?.Invoke(this, newStatus);
            }
        }

        /// <summary>
        /// Обновляет статус сервера на основе результата запроса
        /// </summary>
        private void UpdateServerStatus<T>(ServerResponse<T> response)
        {
            // Status code 0 means no response, so the server is Offline. A 4xx code means the
            // server answered and is Online with a message; any other code, 2xx or 5xx, is Online
            // with no message.
            ServerConnectionStatus newStatus;
            string newMessage = null;

            if (response.StatusCode == 0)
            {
                newStatus = ServerConnectionStatus.Offline;
            }
            else if (response.StatusCode >= 400 && response.StatusCode < 500)
            {
                newStatus = ServerConnectionStatus.Online;
                // With an empty Message, a 404 gives the text "Ошибка 404", which also feeds the
                // change check below.
                newMessage = !string.IsNullOrWhiteSpace(response.Message)
                    ? response.Message
                    : $"Ошибка {response.StatusCode}";
            }
            else
            {
                newStatus = ServerConnectionStatus.Online;
            }

            // Two polls both returning the same 404 message raise one event. A later 200 raises
            // another, because the message changes from the text to null.
            if (_lastServerStatus != newStatus || _lastServerMessage != newMessage)
            {
                _lastServerStatus = newStatus;
                _lastServerMessage = newMessage;
                // StatusCode is null for the no-response case, so listeners can tell an offline
                // server from an HTTP status.
                ServerStatusChanged?.Invoke(this, new ServerStatusInfo
                {
                    Status = newStatus,
                    Message = newMessage,
                    StatusCode = response.StatusCode > 0 ? (int?)response.StatusCode : null
                });
            }
        }

        /// <summary>
        /// Проверяет, является ли ошибка связанной с подключением
        /// </summary>
        private bool IsConnectionError(Exception ex, string errorCode)
        {
            if (ex == null) return false;
            
            // Проверяем типы исключений
            if (ex is System.Net.Sockets.SocketException || 
                ex is System.TimeoutException)
            {
                return true;
            }
            
            // Проверяем коды ошибок
            if (!string.IsNullOrEmpty(errorCode))
            {
                if (errorCode.StartsWith("CACErr"))
                {
                    return true;
                }
            }
            
            // Рекурсивная проверка вложенных исключений
            if (ex.InnerException != null)
            {
                return IsConnectionError(ex.InnerException, errorCode);
            }
            
            return false;
        }

        /// <summary>
        /// Логирует серверную ошибку только если нужно (не чаще интервала)
        /// </summary>
        private void LogServerErrorIfNeeded(string errorText)
        {
            // Empty or blank text is never logged and leaves the throttle state unchanged.
            if (string.IsNullOrWhiteSpace(errorText)) return;

            var now = DateTime.UtcNow;
            var isSameError = string.Equals(
                _lastServerErrorMessage,
                errorText,
                StringComparison.Ordinal);
            // With the five-minute window, the same text three minutes after the last log is
            // suppressed, the same text after six minutes is logged again, and a different text is
            // logged at once and restarts the window.
            var intervalPassed = now - _lastServerErrorAtUtc >=
                                  TimeSpan.FromMinutes(ServerErrorLogIntervalMinutes);

            if (!isSameError || intervalPassed)
            {
                _lastServerErrorMessage = errorText;
                _lastServerErrorAtUtc = now;
                OnStatusChanged($"Ошибка сервера: {errorText}");
            }
        }

        /// <summary>
        /// Запрашивает задания с сервера
        /// </summary>
        public async Task<ServerResponse<List<RequestPost>>> RequestOrdersAsync()
        {
            // Public path to the same poll the timer runs, so a caller's request also adds orders
            // to the queue and triggers a push.
            return await PollServerAsync();
        }

        /// <summary>
        /// Опрашивает серверную часть на наличие новых заданий
        /// </summary>
        private async Task<ServerResponse<List<RequestPost>>> PollServerAsync()
        {
            try
            {
                OnStatusChanged("Опрос серверной части...");
                // Exceptions from the client are handled in the catch below, so callers always get
                // a response and not an exception.
                var response = await _serverClient.GetPendingOrdersAsync();
                UpdateServerStatus(response);

                // Обработка ошибок опроса
                if (response.StatusCode >= 400 && response.StatusCode < 500)
                {
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : $"Ошибка {response.StatusCode}";
                    LogServerErrorIfNeeded(errorText);
                }
                else if (response.StatusCode >= 500)
                {
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : $"Ошибка сервера (код {response.StatusCode})";
                    LogServerErrorIfNeeded(errorText);
                }
                else if (response.StatusCode == 0)
                {
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : "Нет ответа от сервера";
                    LogServerErrorIfNeeded(errorText);
                }

                // Orders are taken only from a successful response with a non-empty list; a failed
                // poll changes nothing in the queue.
                if (response.IsSuccess && response.Data != null && response.Data.Count > 0)
                {
                    // Добавляем новые задания, не входящие в текущую очередь.
                    foreach (var order in response.Data)
                    {
                        // Orders are de-duplicated by UritId, so the same pending order returned
                        // on every poll is added only once.
                        if (!_orderQueue.ContainsOrder(order.UritId))
                        {
                            await _orderQueue.AddOrderAsync(order);
                            OnStatusChanged($"Добавлено задание: {order.Uuid}");
                        }
                    }
                }

                // Queue statistics are refreshed after every successful poll, even one that added
                // nothing.
                OnStatisticsChanged();

                // New orders go to the analyzer right after the poll; without a connection they
                // wait in the queue for the connect handler.
                if (_analyzerServer.HasActiveConnection)
                    await PushNewOrdersToAnalyzerAsync().ConfigureAwait(false);

                return response;
            }
            catch (Exception ex)
            {
                // The exception becomes a synthetic response with status 0, so UpdateServerStatus
                // marks the server Offline and the caller still gets an empty list.
                var errorResponse = new ServerResponse<List<RequestPost>>
                {
                    IsSuccess = false,
                    StatusCode = 0,
                    Data = new List<RequestPost>(),
                    Message = ex.Message
                };
                UpdateServerStatus(errorResponse);
                
                // Ошибка только логируется, НЕ отправляется на сервер
                OnErrorOccurred(ex, new ErrorContext { ErrorCode = "PCWErr001" });
                return errorResponse;
            }
        }

        /// <summary>
        /// Обработчик получения результата от анализатора
        /// </summary>
        private async void OnResultReceived(object sender, PointcareAnalyzerServer.PointcareResultReceivedEventArgs e)
        {
            // A result can arrive only over a live session, so the status is forced to Online even
            // if no connect event was seen.
            UpdateAnalyzerStatus(AnalyzerConnectionStatus.Online);

            var result = e.Result;
            try
            {
                // A missing result or UritId becomes 0, which later steps treat as unknown.
                var uritId = result?.UritId ?? 0L;
                var uuid = result?.Uuid;

                // Without a positive id, the order is looked up by uuid; a positive match is
                // written back into the result so the repository and the queue updates use it.
                if (uritId <= 0L && !string.IsNullOrWhiteSpace(uuid))
                {
                    uritId = await _orderQueue.ResolveUritIdByUuidAsync(uuid).ConfigureAwait(false);
                    if (result != null && uritId > 0L)
                        result.UritId = uritId;
                }

                // The database save happens before forwarding, and its failure is only reported,
                // so a database problem does not stop the server upload.
                if (_resultRepository != null &&
                    e.RawHl7Message != null &&
                    e.RawHl7Message.Length != 0)
                {
                    try
                    {
                        await _resultRepository.SaveObxResultAsync(
                            result,
                            _config.EquipmentId,
                            e.RawHl7Message,
                            e.AckResponse);
                    }
                    catch (Exception dbEx)
                    {
                        OnErrorOccurred(
                            dbEx,
                            new ErrorContext
                            {
                                ErrorCode = "PCWErr003",
                                UritId = uritId,
                                Uuid = uuid,
                                Hl7Message = e.RawHl7Message
                            });
                    }
                }

                OnStatusChanged(
                    $"Получены результаты: uritId={uritId}, uuid={uuid}");

                // An empty message is reported and ends processing, so no queue update or upload
                // happens; the save above was also skipped for it.
                if (e.RawHl7Message == null ||
                    e.RawHl7Message.Length == 0)
                {
                    OnErrorOccurred(
                        new InvalidOperationException("HL7 сообщение пусто"),
                        new ErrorContext
                        {
                            ErrorCode = "BHPErr001",
                            Uuid = uuid,
                            UritId = uritId
                        });
                    return;
                }

                // Only orders with a resolved positive id are marked; results with no match are
                // still forwarded.
                if (uritId > 0)
                {
                    await _orderQueue.UpdateOrderStatusAsync(
                        uritId,
                        OrderQueueManager.STATUS_RESULTS_RECEIVED,
                        null);
                }

                // The raw bytes go through MindrayBS240Hl7Parser.CopyObx4ToObx3, and the returned
                // copy is what the server receives; the original bytes stay in the error context.
                var hl7ToSend = MindrayBS240Hl7Parser.CopyObx4ToObx3(e.RawHl7Message);
                var response = await _serverClient.SendHl7MessageAsync(hl7ToSend);
                UpdateServerStatus(response);

                // On success the order is removed from the queue. On failure it stays in
                // results-received status, and PCWErr002 carries the raw message for diagnosis.
                if (response.IsSuccess)
                {
                    OnStatusChanged(
                        $"Результаты отправлены: uritId={uritId}");
                    if (uritId > 0)
                        await _orderQueue.RemoveOrderAsync(uritId);
                }
                else
                {
                    OnErrorOccurred(
                        new Exception(response.Message ?? "Ошибка отправки"),
                        new ErrorContext
                        {
                            ErrorCode = "PCWErr002",
                            Uuid = uuid,
                            UritId = uritId,
                            Hl7Message = e.RawHl7Message
                        });
                }

                // Runs after both success and failure, so counts reflect the removal or the
                // unchanged order.
                OnStatisticsChanged();
            }
            catch (Exception ex)
            {
                // The catch reads the id from result, so it shows the uuid-resolved value if it
                // had already been written back.
                OnErrorOccurred(
                    ex,
                    new ErrorContext
                    {
                        ErrorCode = "PCWErr002",
                        Uuid = result?.Uuid,
                        UritId = result?.UritId ?? 0L,
                        Hl7Message = e.RawHl7Message
                    });
            }
        }

        /// <summary>
        /// Обработчик ошибки парсинга OBX
        /// </summary>
        private async void OnParseError(object sender, PointcareAnalyzerServer.PointcareParseErrorEventArgs e)
        {
            try
            {
                // A null exception is reported with the fallback text instead of failing on the
                // message lookup.
                OnStatusChanged("Ошибка парсинга OBX: " + (e.Exception?.Message ?? "Unknown error"));
                
                // UritId and Uuid are null because nothing was parsed to identify the order.
                OnErrorOccurred(e.Exception ?? new Exception("Parse error"), new ErrorContext 
                { 
                    ErrorCode = "BHPErr001", 
                    Uuid = null, 
                    UritId = null,
                    Hl7Message = e.RawHl7Message
                });
                
                // Сохраняем сырые данные в БД, если репозиторий доступен
                if (_resultRepository != null && e.RawHl7Message != null)
                {
                    try
                    {
                        // Saved only when a repository exists and the bytes are non-null, so
                        // unparseable data is kept for later inspection.
                        await _resultRepository.SaveRawDataOnParseErrorAsync(e.RawHl7Message, _config.EquipmentId, e.Exception);
                    }
                    catch (Exception dbEx)
                    {
                        // Ошибку БД отдельно логируем, но не прерываем основной поток
                        OnErrorOccurred(dbEx, new ErrorContext 
                        { 
                            ErrorCode = "PCWErr003",
                            Hl7Message = e.RawHl7Message
                        });
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches anything else in this async void handler, such as a listener throwing
                // during the events above; e is accessed null-conditionally here.
                OnErrorOccurred(ex, new ErrorContext 
                { 
                    ErrorCode = "BHPErr001",
                    Hl7Message = e?.RawHl7Message
                });
            }
        }

        /// <summary>
        /// Генерирует событие изменения статуса
        /// </summary>
        private void OnStatusChanged(string message)
        {
            // Raised synchronously on the calling thread, which may be a timer, pool or TCP event
            // thread, so listeners must handle their own thread marshalling.
            StatusChanged?.Invoke(this, message);
        }

        /// <summary>
        /// Генерирует событие изменения статистики
        /// </summary>
        private void OnStatisticsChanged()
        {
            // Statistics are fetched on the thread pool so callers never await them;
            // StatisticsChanged is therefore raised from a pool thread.
            _ = Task.Run(async () =>
            {
                try
                {
                    var stats = await _orderQueue.GetStatisticsAsync();
                    StatisticsChanged?.Invoke(this, new OrderQueueStatistics
                    {
                        Total = stats.Total,
                        New = stats.New,
                        Sent = stats.Sent,
                        Acked = stats.Acked,
                        Error = stats.Error
                    });
                }
                catch (Exception ex)
                {
                    // A statistics failure is reported through the normal error events and does
                    // not affect the operation that requested the refresh.
                    OnErrorOccurred(ex, new ErrorContext { ErrorCode = "CWSErr005" });
                }
            });
        }

        /// <summary>
        /// Обработчик ошибки анализатор-сервера
        /// </summary>
        private void OnAnalyzerServerError(object sender, Exception ex)
        {
            // Errors from the analyzer server carry only the code; it has no order context.
            OnErrorOccurred(ex, new ErrorContext { ErrorCode = "BASErr001" });
        }

        /// <summary>
        /// Генерирует событие ошибки
        /// </summary>
        private void OnErrorOccurred(Exception ex, ErrorContext context = null)
        {
            // Both error events fire for every error; the context event gets an empty ErrorContext
            // when none is given, so listeners never receive a null context.
            ErrorOccurred?.Invoke(this, ex);
            ErrorOccurredWithContext?.Invoke(this, (ex, context ?? new ErrorContext()));
        }

        /// <summary>Disposes the service instance.</summary>
        public void Dispose()
        {
            // Stop returns early when already stopped, but the dependencies below are disposed in
            // any case.
            Stop();
            _serverClient?.Dispose();
            _analyzerServer?.Dispose();
        }

        /// <summary>Информация о статусе сервера</summary>
        public class ServerStatusInfo
        {
            /// <summary>Статус сервера</summary>
            public ServerConnectionStatus Status { get; set; }

            /// <summary>Сообщение о статусе</summary>
            public string Message { get; set; }

            /// <summary>HTTP код ответа (если применимо)</summary>
            public int? StatusCode { get; set; }
        }

        /// <summary>Расширенный контекст ошибки для диагностики</summary>
        public class ErrorContext
        {
            /// <summary>Код ошибки</summary>
            public string ErrorCode { get; set; }

            /// <summary>UUID заказа</summary>
            public string Uuid { get; set; }

            /// <summary>ID URIT задания</summary>
            public long? UritId { get; set; }

            /// <summary>HL7 сообщение</summary>
            public byte[] Hl7Message { get; set; }
        }

        /// <summary>Статус соединения с анализатором</summary>
        public enum AnalyzerConnectionStatus
        {
            /// <summary>Неизвестен</summary>
            Unknown,
            /// <summary>Онлайн</summary>
            Online,
            /// <summary>Офлайн</summary>
            Offline
        }

        /// <summary>Статус соединения с сервером</summary>
        public enum ServerConnectionStatus
        {
            /// <summary>Неизвестен</summary>
            Unknown,
            /// <summary>Онлайн</summary>
            Online,
            /// <summary>Офлайн</summary>
            Offline
        }
    }
}
