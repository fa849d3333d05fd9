/*
 * Coordinates three flows: polling the server for pending orders, on a timer or on request, and
 * feeding them into the order queue; handling results raised by the analyzer server by storing,
 * rewriting and forwarding them to the server as HL7; and passing errors and connection state to
 * subscribers through events. The constructor subscribes to the analyzer server's events, Start
 * starts that server and the polling timer, Stop halts both, and Dispose calls Stop before
 * disposing the clients. The order queue links the flows: polling adds orders by numeric ID, and a
 * forwarded result marks its order and then removes it once the server accepts it. The last
 * analyzer status, server status and logged server error are kept in fields, so repeated identical
 * states raise no new event or log line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using PelneNex.MindrayBS240.Clients;
using PelneNex.MindrayBC60R.Constants;
using PelneNex.MindrayBS240.Communication;
using PelneNex.MindrayBS240.Configuration;
using PelneNex.MindrayBS240.Data;
using PelneNex.MindrayBS240.Hl7;
using PelneNex.MindrayBS240.Models;

namespace PelneNex.MindrayBS240.Services
{
    /// <summary>Рабочий процесс: опрос сервера, прием OBX от анализатора, отправка результатов на сервер.</summary>
    public class MindrayBS240WorkflowService : IDisposable
    {
        /// <summary>Статус подключения анализатора.</summary>
        public enum AnalyzerConnectionStatus
        {
            /// <summary>
            /// Unknown is the starting value of the last-seen status field and the value Stop
            /// resets it to, so the first Online after either one raises a change event.
            /// </summary>
            Unknown = 0,
            Online = 1,
            Offline = 2
        }

        /// <summary>Статус подключения к серверной части.</summary>
        public enum ServerConnectionStatus
        {
            /// <summary>
            /// Offline is chosen only when a response carries status code 0; every other code,
            /// including 4xx and 5xx, counts as Online.
            /// </summary>
            Unknown = 0,
            Online = 1,
            Offline = 2
        }

        private readonly MindrayBS240Configuration _config;
        private readonly ServerApiClient _serverClient;
        private readonly MindrayBS240AnalyzerServer _analyzerServer;
        private readonly OrderQueueManager _orderQueue;
        /// <summary>
        /// Optional; when null, results are forwarded without being stored, and raw messages from
        /// parse errors are not saved.
        /// </summary>
        private readonly MindrayBS240ResultRepository _resultRepository;
        /// <summary>
        /// Created in Start only for a positive polling interval, so it can stay null; Stop
        /// disposes it through a null-conditional call.
        /// </summary>
        private Timer _pollingTimer;
        /// <summary>
        /// Makes repeated Start or Stop calls do nothing, and makes timer ticks that arrive after
        /// Stop start no poll.
        /// </summary>
        private bool _isRunning;

        // Throttling для записи ошибок сервера в лог: не чаще одного раза в 5 минут для одинаковых ошибок
        private string _lastServerErrorMessage = null;
        /// <summary>
        /// Starts at MinValue, so the interval test passes for the first error that is logged.
        /// </summary>
        private DateTime _lastServerErrorAtUtc = DateTime.MinValue;
        /// <summary>
        /// With this interval, an identical message repeated three minutes after the last logged
        /// one is dropped, while one that comes five or more minutes later is logged again.
        /// </summary>
        private const int ServerErrorLogIntervalMinutes = 5;

        public bool IsRunning => _isRunning;

        /// <summary>Инфа о последней ошибке с хоста (текст и код для записи в analyzer_errors).</summary>
        public class ErrorContext
        {
            /// <summary>
            /// Short code naming the step that failed, such as BWSErr001 for a failed poll or
            /// BWSErr003 for a failed database save; the other fields are filled only when that
            /// step has the data.
            /// </summary>
            public string ErrorCode { get; set; }
            public string Uuid { get; set; }
            public long? UritId { get; set; }
            /// <summary>
            /// Raw bytes of the message involved; for analyzer server errors these are the UTF-8
            /// encoding of the text stored under the exception's IncomingHl7 data key.
            /// </summary>
            public byte[] Hl7Message { get; set; }
        }

        public event EventHandler<string> StatusChanged;
        public event EventHandler<OrderQueueStatistics> StatisticsChanged;
        /// <summary>
        /// Every error is raised twice: here with only the exception, then on
        /// ErrorOccurredWithContext with a context that is never null.
        /// </summary>
        public event EventHandler<Exception> ErrorOccurred;
        /// <summary>Ошибка с кодом и контекстом (UUID, URIT ID, HL7) для записи в analyzer_errors.</summary>
        public event EventHandler<(Exception Ex, ErrorContext Context)> ErrorOccurredWithContext;
        /// <summary>Статус подключения анализатора изменился.</summary>
        public event EventHandler<AnalyzerConnectionStatus> AnalyzerStatusChanged;
        /// <summary>Статус подключения к серверной части изменился.</summary>
        public event EventHandler<ServerStatusInfo> ServerStatusChanged;

        public class ServerStatusInfo
        {
            public ServerConnectionStatus Status { get; set; }
            /// <summary>
            /// Filled only for 4xx responses, with the response message or a fallback text that
            /// includes the code.
            /// </summary>
            public string Message { get; set; }
            /// <summary>
            /// Null when the response code is zero or negative, so an unreachable server reports no
            /// code.
            /// </summary>
            public int? StatusCode { get; set; }
        }

        /// <summary>
        /// Last values passed to subscribers; the two Update methods compare against them so that
        /// an event fires only on a change.
        /// </summary>
        private AnalyzerConnectionStatus _lastAnalyzerStatus = AnalyzerConnectionStatus.Unknown;
        private ServerConnectionStatus _lastServerStatus = ServerConnectionStatus.Unknown;
        /// <summary>
        /// Compared together with the status, so a change in the 4xx message alone also raises
        /// ServerStatusChanged.
        /// </summary>
        private string _lastServerMessage = null;

        /// <summary>
        /// Handlers are attached once here rather than in Start, so a Stop and Start cycle does not
        /// attach them twice; the repository is the only dependency allowed to be null.
        /// </summary>
        public MindrayBS240WorkflowService(
            MindrayBS240Configuration config,
            ServerApiClient serverClient,
            MindrayBS240AnalyzerServer analyzerServer,
            OrderQueueManager orderQueue,
            MindrayBS240ResultRepository resultRepository = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _serverClient = serverClient ?? throw new ArgumentNullException(nameof(serverClient));
            _analyzerServer = analyzerServer ?? throw new ArgumentNullException(nameof(analyzerServer));
            _orderQueue = orderQueue ?? throw new ArgumentNullException(nameof(orderQueue));
            _resultRepository = resultRepository;

            _analyzerServer.ConnectionAccepted += OnAnalyzerConnectionAccepted;
            _analyzerServer.ResultReceived += OnResultReceived;
            _analyzerServer.ParseError += OnParseError;
            _analyzerServer.ErrorOccurred += OnAnalyzerServerError;
        }

        /// <summary>Запустить рабочий процесс.</summary>
        public void Start()
        {
            // A repeated call while running returns here, so a second timer is never created.
            if (_isRunning)
                return;

            _isRunning = true;
            // The analyzer server is started in both modes; the mode read below only chooses which
            // status text is shown.
            _analyzerServer.Start();

            // В режиме "connect" слушатель не нужен; в режиме "listen" — поднимаем TCP-сервер
            var mode = (_config.AnalyzerConnectionMode ?? "listen").Trim();
            if (string.Equals(mode, "connect", StringComparison.OrdinalIgnoreCase))
            {
                var host = (_config.AnalyzerHost ?? "").Trim();
                // A zero or negative configured port shows the default port constant instead: port
                // 0 shows the default, while port 5000 shows 5000.
                var port = _config.AnalyzerPort > 0 ? _config.AnalyzerPort : MindrayBC60RConstants.DEFAULT_ANALYZER_PORT;
                OnStatusChanged($"Подключение к анализатору {host}:{port} (TCP client)…");
            }
            else
            {
                OnStatusChanged($"Ожидание подключения Mindray BS-240 на порту {_config.MindrayBS240ListenPort} (TCP server)");
            }

            if (_config.PollingIntervalSeconds > 0)
            {
                // Converts seconds to milliseconds, so 30 becomes 30000; the due time of 0 makes
                // the first tick fire at once.
                int intervalMs = _config.PollingIntervalSeconds * 1000;
                _pollingTimer = new Timer(OnPollingTimer, null, 0, intervalMs);
                OnStatusChanged("Опрос серверной части запущен");
            }
            else
            {
                OnStatusChanged("Периодический опрос отключён (0 сек)");
            }

            // One poll always runs at start, so orders are fetched even when periodic polling is
            // off; it is not awaited, and PollServerAsync catches its own exceptions.
            Task.Run(() => PollServerAsync());
        }

        /// <summary>Остановить рабочий процесс.</summary>
        public void Stop()
        {
            if (!_isRunning)
                return;

            // Cleared before the timer is disposed, so a tick that is already running sees false
            // and starts no poll.
            _isRunning = false;
            _pollingTimer?.Dispose();
            _analyzerServer.Stop();
            OnStatusChanged("Рабочий процесс остановлен");
            // Reset to Unknown so subscribers see the analyzer as neither online nor offline while
            // the workflow is stopped.
            UpdateAnalyzerStatus(AnalyzerConnectionStatus.Unknown);
        }

        private void OnPollingTimer(object state)
        {
            if (_isRunning)
            {
                // The poll is started on the thread pool without being awaited, so the timer
                // callback returns at once.
                Task.Run(() => PollServerAsync());
            }
        }

        private void OnAnalyzerConnectionAccepted(object sender, EventArgs e)
        {
            // Подключение принято - анализатор онлайн
            UpdateAnalyzerStatus(AnalyzerConnectionStatus.Online);
        }

        /// <summary>
        /// Raises AnalyzerStatusChanged only when the status differs from the last one, so
        /// connections and results after the first one raise nothing.
        /// </summary>
        private void UpdateAnalyzerStatus(AnalyzerConnectionStatus newStatus)
        {
            if (_lastAnalyzerStatus != newStatus)
            {
                _lastAnalyzerStatus = newStatus;
                AnalyzerStatusChanged?.Invoke(this, newStatus);
            }
        }

        /// <summary>
        /// For example, a 404 with message "Not found" gives Online with that message and code 404;
        /// a later 200 gives Online with no message, which differs and raises the event again; a
        /// code of 0 gives Offline with a null code.
        /// </summary>
        private void UpdateServerStatus<T>(ServerResponse<T> response)
        {
            ServerConnectionStatus newStatus;
            string message = null;

            // StatusCode = 0 (NoConnection) - сервер недоступен
            if (response.StatusCode == 0)
            {
                newStatus = ServerConnectionStatus.Offline;
            }
            // Ошибки на клиентской стороне (400-499) - это ошибки запроса, сервер доступен
            else if (response.StatusCode >= 400 && response.StatusCode < 500)
            {
                newStatus = ServerConnectionStatus.Online;
                message = !string.IsNullOrWhiteSpace(response.Message) ? response.Message : $"Ошибка {response.StatusCode}";
            }
            // Успешный ответ или ошибка сервера (500+) - сервер доступен
            else
            {
                newStatus = ServerConnectionStatus.Online;
            }

            if (_lastServerStatus != newStatus || _lastServerMessage != message)
            {
                _lastServerStatus = newStatus;
                _lastServerMessage = message;
                ServerStatusChanged?.Invoke(this, new ServerStatusInfo
                {
                    Status = newStatus,
                    Message = message,
                    StatusCode = response.StatusCode > 0 ? response.StatusCode : (int?)null
                });
            }
        }

        /// <summary>Проверка, является ли ошибка ошибкой подключения.</summary>
        private bool IsConnectionError(Exception ex, string errorCode)
        {
            // Walks the InnerException chain recursively: a socket or timeout exception at any
            // depth, or an error code starting with CACErr, counts as a connection error, and a
            // null exception does not.
            if (ex == null)
                return false;

            if (ex is System.Net.Sockets.SocketException || 
                ex is TimeoutException)
            {
                return true;
            }

            // Проверяем коды ошибок подключения
            if (!string.IsNullOrEmpty(errorCode) && (errorCode.StartsWith("CACErr")))
            {
                return true;
            }

            // Проверяем InnerException
            if (ex.InnerException != null)
            {
                return IsConnectionError(ex.InnerException, errorCode);
            }

            return false;
        }

        /// <summary>Запись ошибки сервера в общий лог с ограничением: не чаще одного раза в 5 минут для одинаковых ошибок.</summary>
        private void LogServerErrorIfNeeded(string errorText)
        {
            // Empty or whitespace text is ignored and leaves the throttle state unchanged.
            if (string.IsNullOrWhiteSpace(errorText))
                return;

            var now = DateTime.UtcNow;
            bool sameAsLast = string.Equals(_lastServerErrorMessage, errorText, StringComparison.Ordinal);
            bool intervalPassed = (now - _lastServerErrorAtUtc) >= TimeSpan.FromMinutes(ServerErrorLogIntervalMinutes);

            // Only an exact ordinal repeat of the last logged text within the interval is dropped;
            // a different text is logged at once and becomes the new last text, so two errors that
            // alternate are both logged every time.
            if (sameAsLast && !intervalPassed)
                return;

            _lastServerErrorMessage = errorText;
            _lastServerErrorAtUtc = now;
            OnStatusChanged("Ошибка сервера: " + errorText);
        }

        /// <summary>Запросить у сервера новые задания (тот же цикл, что при периодическом _pollingTimer).</summary>
        public async Task<ServerResponse<List<RequestPost>>> RequestOrdersAsync()
        {
            // Uses the same PollServerAsync as the timer, so a manual request updates status, logs
            // errors and enqueues orders exactly as a timed poll does, and also returns the
            // response to the caller.
            return await PollServerAsync();
        }

        private async Task<ServerResponse<List<RequestPost>>> PollServerAsync()
        {
            try
            {
                OnStatusChanged("Опрос серверной части...");

                var response = await _serverClient.GetPendingOrdersAsync();
                
                // Обновляем статус сервера
                UpdateServerStatus(response);

                // Ошибки 4xx (400 и т.д.) — не критичны, просто логируем и не показываем баннер (сервер отвечает, но запрос некорректен)
                if (response.StatusCode >= 400 && response.StatusCode < 500)
                {
                    // 4xx, 5xx and 0 all go through the same throttled log and differ only in the
                    // fallback text used when the response has no message; any other code logs
                    // nothing.
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : $"Ошибка {response.StatusCode}";
                    LogServerErrorIfNeeded(errorText);
                }
                // Ошибки 5xx — не глотаем, выводим как ошибку
                else if (response.StatusCode >= 500)
                {
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : $"Ошибка сервера (код {response.StatusCode})";
                    LogServerErrorIfNeeded(errorText);
                }
                // StatusCode 0 (сервер недоступен, таймаут) — показываем ошибку
                else if (response.StatusCode == 0)
                {
                    var errorText = !string.IsNullOrWhiteSpace(response.Message)
                        ? response.Message
                        : "Нет ответа от сервера";
                    LogServerErrorIfNeeded(errorText);
                }

                // Orders are enqueued only on success with a non-empty list; the ContainsOrder
                // check skips IDs that are already queued, so an order the server keeps returning
                // is not added again while it stays in the queue.
                if (response.IsSuccess && response.Data != null && response.Data.Count > 0)
                {
                    foreach (var order in response.Data)
                    {
                        if (!_orderQueue.ContainsOrder(order.UritId))
                        {
                            await _orderQueue.AddOrderAsync(order);
                            OnStatusChanged($"Добавлено задание: {order.Uuid}");
                        }
                    }
                }

                // The statistics refresh runs even when nothing was added, so the displayed counts
                // also follow other changes to the queue.
                OnStatisticsChanged();
                return response;
            }
            catch (Exception ex)
            {
                // An exception becomes a failed response with status 0, which makes
                // UpdateServerStatus report Offline, and callers receive an empty list rather than
                // null; it is reported as an error, not through the throttled log.
                var errorResponse = new ServerResponse<List<RequestPost>>
                {
                    IsSuccess = false,
                    StatusCode = 0,
                    Data = new List<RequestPost>(),
                    Message = ex.Message
                };
                UpdateServerStatus(errorResponse);
                OnErrorOccurred(ex, new ErrorContext { ErrorCode = "BWSErr001" });
                return errorResponse;
            }
        }

        /// <summary>
        /// Handles one parsed result: marks the analyzer online, stores the raw message if a
        /// repository exists, then rewrites the HL7 bytes, posts them to the server, and removes
        /// the queued order on success. All steps sit inside the outer try, so any failure is
        /// reported with code BWSErr002 and is not thrown to the analyzer server.
        /// </summary>
        private async void OnResultReceived(object sender, MindrayBS240AnalyzerServer.MindrayBS240ResultReceivedEventArgs e)
        {
            // Получение результата означает, что анализатор отправил данные - он онлайн
            UpdateAnalyzerStatus(AnalyzerConnectionStatus.Online);

            var result = e.Result;
            try
            {
                // Сохраняем в БД до дальнейшей обработки: конверт и результат
                if (_resultRepository != null && e.RawHl7Message != null && e.RawHl7Message.Length > 0)
                {
                    try
                    {
                        await _resultRepository.SaveObxResultAsync(result, _config.EquipmentId, e.RawHl7Message, e.AckResponse);
                    }
                    catch (Exception dbEx)
                    {
                        // A database failure is reported and processing continues, so the result
                        // is still forwarded.
                        OnErrorOccurred(dbEx, new ErrorContext { ErrorCode = "BWSErr003", UritId = ResolveQueueUritId(result), Hl7Message = e.RawHl7Message });
                    }
                }

                OnStatusChanged($"Получены результаты: id={ResolveQueueUritId(result)}, sample={result.SampleId ?? "-"}, uuid={result.Uuid ?? "-"}");

                // Checked after the save and the status line; the save also requires non-empty
                // bytes, so an empty message is never stored and is reported as BHPErr001.
                if (e.RawHl7Message == null || e.RawHl7Message.Length == 0)
                {
                    OnErrorOccurred(new InvalidOperationException("HL7 сообщение пусто"), new ErrorContext { ErrorCode = "BHPErr001", UritId = ResolveQueueUritId(result) });
                    return;
                }

                // Zero means no order matched; the queue status update and the OBR rewrite below
                // are then skipped.
                var queueUritId = ResolveQueueUritId(result);
                if (queueUritId > 0)
                    await _orderQueue.UpdateOrderStatusAsync(queueUritId, OrderQueueManager.STATUS_RESULTS_RECEIVED);

                // Each parser step takes the current payload and returns the bytes passed to the
                // next one, so the order of these calls fixes the order of the rewrites.
                var hl7ToSend = MindrayBS240Hl7Parser.NormalizeHl7PayloadBytes(e.RawHl7Message);
                hl7ToSend = MindrayBS240Hl7Parser.CopyObx4ToObx3(hl7ToSend);

                if (_config.NormalizeNegativeResults)
                {
                    var normalizedHl7 = MindrayBS240Hl7Parser.NormalizeNegativeObxValues(hl7ToSend);
                    // A reference comparison detects whether the parser returned a different
                    // array; only then is the payload replaced and a status line raised.
                    if (!ReferenceEquals(normalizedHl7, hl7ToSend))
                    {
                        hl7ToSend = normalizedHl7;
                        OnStatusChanged("Отрицательные значения результатов преобразованы в положительные");
                    }
                }

                if (queueUritId > 0)
                    hl7ToSend = MindrayBS240Hl7Parser.EnsureObrPlacerUritId(hl7ToSend, queueUritId);

                // The rewritten bytes are sent, while the error contexts below still carry the
                // original raw bytes.
                var response = await _serverClient.SendHl7MessageAsync(hl7ToSend);
                
                this.UpdateServerStatus(response);
                if (response.IsSuccess)
                {
                    OnStatusChanged($"Результаты отправлены: id={ResolveQueueUritId(result)}");
                    var resolvedUritId = ResolveQueueUritId(result);
                    // Removal needs a resolved ID; it sets the stored status to the sent-to-server
                    // value and drops the order from memory.
                    if (resolvedUritId > 0)
                        await _orderQueue.RemoveOrderAsync(resolvedUritId);
                }
                else
                {
                    // A null response message gets a fallback text, and the order keeps the
                    // results-received status set earlier.
                    OnErrorOccurred(new Exception(response.Message ?? "Ошибка отправки"), new ErrorContext { ErrorCode = "BWSErr002", UritId = ResolveQueueUritId(result), Hl7Message = e.RawHl7Message });
                }

                OnStatisticsChanged();
            }
            catch (Exception ex)
            {
                OnErrorOccurred(ex, new ErrorContext { ErrorCode = "BWSErr002", UritId = ResolveQueueUritId(result), Hl7Message = e.RawHl7Message });
            }
        }

        /// <summary>Определяет URIT ID ответа: сначала из OBX, иначе из SampleId (MSH-10), иначе по Uuid из очереди.</summary>
        private long ResolveQueueUritId(MindrayBS240.Hl7.ObxResult r)
        {
            // Precedence example: UritId 0 with SampleId " 123 " returns 123; UritId 0 with
            // SampleId "A1" and a UUID found in the queue returns that order's ID; if nothing
            // matches, 0 is returned.
            if (r == null)
                return 0;
            if (r.UritId > 0)
                return r.UritId;
            // The integer style allows a leading sign; callers treat any result that is not
            // positive as no match.
            if (!string.IsNullOrEmpty(r.SampleId) && long.TryParse(r.SampleId.Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out var byId))
                return byId;
            if (!string.IsNullOrEmpty(r.Uuid))
            {
                var byUuid = _orderQueue.GetUritIdByUuid(r.Uuid);
                if (byUuid > 0)
                    return byUuid;
            }
            return 0;
        }

        private async void OnParseError(object sender, MindrayBS240AnalyzerServer.MindrayBS240ParseErrorEventArgs e)
        {
            try
            {
                // The failure is reported before the save, so subscribers hear of it even if the
                // save then fails and is reported separately as BWSErr003.
                OnStatusChanged($"Ошибка парсинга OBX: {e.Exception?.Message ?? "Unknown error"}");

                OnErrorOccurred(e.Exception ?? new Exception("Parse error"), new ErrorContext { ErrorCode = "BHPErr001", Hl7Message = e.RawHl7Message });

                if (_resultRepository != null && e.RawHl7Message != null)
                {
                    try
                    {
                        await _resultRepository.SaveRawDataOnParseErrorAsync(e.RawHl7Message, _config.EquipmentId, e.Exception);
                    }
                    catch (Exception dbEx)
                    {
                        OnErrorOccurred(dbEx, new ErrorContext { ErrorCode = "BWSErr003", Hl7Message = e.RawHl7Message });
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches exceptions thrown by subscribers of the events raised above
                // and reports them under the parse error code.
                OnErrorOccurred(ex, new ErrorContext { ErrorCode = "BHPErr001", Hl7Message = e?.RawHl7Message });
            }
        }

        private void OnStatusChanged(string message)
        {
            StatusChanged?.Invoke(this, message);
        }

        private void OnStatisticsChanged()
        {
            // Runs on the thread pool so callers do not wait on the repository; each event gets a
            // fresh statistics object, and any failure is reported as CWSErr005 instead of being
            // thrown.
            Task.Run(async () =>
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
                    OnErrorOccurred(ex, new ErrorContext { ErrorCode = "CWSErr005" });
                }
            });
        }

        private void OnAnalyzerServerError(object sender, Exception ex)
        {
            byte[] hl7 = null;
            // Only a non-empty string under IncomingHl7 is carried; a value of any other type
            // leaves the message null.
            if (ex?.Data != null && ex.Data.Contains("IncomingHl7"))
            {
                var hl7Str = ex.Data["IncomingHl7"] as string;
                if (!string.IsNullOrEmpty(hl7Str))
                    hl7 = System.Text.Encoding.UTF8.GetBytes(hl7Str);
            }
            OnErrorOccurred(ex, new ErrorContext { ErrorCode = "BASErr001", Hl7Message = hl7 });
        }

        /// <summary>
        /// A null context is replaced with an empty one, so ErrorOccurredWithContext handlers never
        /// receive null.
        /// </summary>
        private void OnErrorOccurred(Exception ex, ErrorContext context = null)
        {
            ErrorOccurred?.Invoke(this, ex);
            ErrorOccurredWithContext?.Invoke(this, (ex, context ?? new ErrorContext()));
        }

        /// <summary>
        /// Stop runs first so the timer and analyzer server are halted before the clients are
        /// disposed; the repository and order queue are not disposed here.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _serverClient?.Dispose();
            _analyzerServer?.Dispose();
        }
    }
}
