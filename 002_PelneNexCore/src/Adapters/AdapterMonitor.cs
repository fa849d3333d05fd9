using System;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using PelneNex.Core.Logging;

namespace PelneNex.Core.Adapters
{
    /// <summary>
    /// Мониторинг доступности адаптера
    /// </summary>
    public class AdapterMonitor : IDisposable
    {
        /// <summary>
        /// Only read for host and port here; the values are read afresh on every check, so changes
        /// to the shared configuration take effect on the next tick.
        /// </summary>
        private readonly AdapterConfiguration _config;
        private readonly ErrorLogger _errorLogger;
        private readonly Timer _checkTimer;
        private bool _isOnline;
        private bool _isDisposed;
        private bool _isRunning;
        private const int CHECK_INTERVAL_SECONDS = 30;
        private const int CHECK_TIMEOUT_MS = 3000; // Таймаут для TCP соединения

        /// <summary>
        /// Событие изменения статуса доступности
        /// </summary>
        public event EventHandler<bool> StatusChanged;

        /// <summary>
        /// Текущий статус доступности адаптера (true = доступен, false = недоступен)
        /// </summary>
        public bool IsOnline 
        { 
            // Reads take the same lock as the setter so a value written on a timer thread is seen
            // by UI callers.
            get 
            { 
                lock (_lockObject)
                {
                    return _isOnline;
                }
            } 
            private set
            {
                // The event is raised outside the lock so a handler that reads IsOnline or calls
                // back into the monitor cannot deadlock.
                bool shouldNotify = false;
                lock (_lockObject)
                {
                    if (_isOnline != value)
                    {
                        _isOnline = value;
                        shouldNotify = true;
                    }
                }
                if (shouldNotify)
                {
                    OnStatusChanged(value);
                }
            }
        }
        
        /// <summary>
        /// Declared after the property but initialised before the constructor body runs, so the
        /// lock exists before any check starts.
        /// </summary>
        private readonly object _lockObject = new object();

        /// <summary>
        /// Конструктор
        /// </summary>
        /// <param name="config">Конфигурация адаптера</param>
        /// <param name="errorLogger">Логгер ошибок (опционально)</param>
        public AdapterMonitor(AdapterConfiguration config, ErrorLogger errorLogger = null)
        {
            _config = config ?? throw new ArgumentNullException(nameof(config));
            _errorLogger = errorLogger;
            _isOnline = false;
            _isDisposed = false;
            _isRunning = false;
            
            // Created disarmed with Timeout.Infinite for both due time and period; only Start arms
            // it.
            _checkTimer = new Timer(OnTimerElapsed, null, Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Запуск мониторинга
        /// </summary>
        public void Start()
        {
            if (_isDisposed) throw new ObjectDisposedException(nameof(AdapterMonitor));
            
            lock (_lockObject)
            {
                // A second Start while running returns here, so no extra immediate check or timer
                // rearm happens.
                if (_isRunning) return;
                _isRunning = true;
            }
            
            // Первая проверка сразу
            _ = CheckAvailabilityAsync(forceUpdate: true);
            
            // Затем периодическая проверка каждые 30 секунд
            _checkTimer.Change(TimeSpan.FromSeconds(CHECK_INTERVAL_SECONDS), TimeSpan.FromSeconds(CHECK_INTERVAL_SECONDS));
        }

        /// <summary>
        /// Остановка мониторинга
        /// </summary>
        public void Stop()
        {
            lock (_lockObject)
            {
                if (!_isRunning) return;
                _isRunning = false;
            }
            // Disarms the timer but does not cancel a check already in flight; that check can
            // still finish and raise StatusChanged.
            _checkTimer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        /// <summary>
        /// Принудительная проверка доступности
        /// </summary>
        public void CheckAvailability()
        {
            if (_isDisposed) return;
            _ = CheckAvailabilityAsync(forceUpdate: false);
        }

        private void OnTimerElapsed(object state)
        {
            // Timer callbacks run on pool threads and may overlap if a check outlasts the
            // interval; this guard drops ticks after Stop or Dispose.
            if (_isDisposed || !_isRunning) return;
            _ = CheckAvailabilityAsync(forceUpdate: false);
        }

        /// <summary>
        /// Асинхронная проверка доступности адаптера
        /// </summary>
        /// <param name="forceUpdate">Принудительное обновление статуса с вызовом события</param>
        private async Task CheckAvailabilityAsync(bool forceUpdate = false)
        {
            // Checked again because the manual path reaches here without testing _isRunning; a
            // check requested while stopped does nothing.
            if (_isDisposed || !_isRunning)
                return;

            if (string.IsNullOrEmpty(_config.AdapterHost) || _config.AdapterPort <= 0)
            {
                // Если конфигурация неполная, считаем адаптер недоступным
                if (forceUpdate)
                {
                    // On the forced first check the event fires even when the stored status is
                    // already false, so subscribers always get an initial state; the stored status
                    // follows it, as on the forced check below.
                    lock (_lockObject)
                    {
                        _isOnline = false;
                    }
                    OnStatusChanged(false);
                }
                else
                {
                    IsOnline = false;
                }
                return;
            }

            TcpClient tcpClient = null;
            bool newStatus = false;

            try
            {
                tcpClient = new TcpClient();
                
                // Таймаут для подключения
                var connectTask = tcpClient.ConnectAsync(_config.AdapterHost, _config.AdapterPort);
                // The connect is not cancelled on timeout; disposing the client in finally aborts
                // it, and its later fault is not observed.
                var timeoutTask = Task.Delay(CHECK_TIMEOUT_MS);

                var completedTask = await Task.WhenAny(connectTask, timeoutTask);

                if (completedTask == connectTask)
                {
                    // Подключение успешно завершено
                    await connectTask; // Проверяем на исключения
                    // Awaiting the finished task rethrows a refused or unreachable connection into
                    // the catch below, which reports offline.
                    newStatus = tcpClient.Connected;
                }
                else
                {
                    // Таймаут
                    newStatus = false;
                }
            }
            catch (Exception ex)
            {
                // Ошибка подключения - адаптер недоступен
                newStatus = false;
                
                // Логируем ошибку, если есть логгер
                if (_errorLogger != null)
                {
                    _errorLogger.LogError(
                        $"Ошибка при проверке доступности адаптера {_config.AdapterHost}:{_config.AdapterPort}",
                        ex,
                        null,
                        _config.AdapterHost,
                        _config.AdapterPort
                    );
                }
            }
            finally
            {
                if (tcpClient != null)
                {
                    try
                    {
                        tcpClient.Close();
                        tcpClient.Dispose();
                    }
                    catch
                    {
                        // Игнорируем ошибки при закрытии
                    }
                }
            }

            // Обновляем статус
            if (forceUpdate)
            {
                // При первой проверке всегда вызываем событие
                lock (_lockObject)
                {
                    // Written directly, bypassing the setter, so the event fires exactly once here
                    // even when the value did not change.
                    _isOnline = newStatus;
                }
                OnStatusChanged(newStatus);
            }
            else
            {
                // Обычная проверка - событие только при изменении
                IsOnline = newStatus;
            }
        }

        /// <summary>
        /// Вызов события изменения статуса
        /// </summary>
        private void OnStatusChanged(bool isOnline)
        {
            StatusChanged?.Invoke(this, isOnline);
        }

        /// <summary>
        /// Освобождение ресурсов
        /// </summary>
        public void Dispose()
        {
            if (_isDisposed)
                return;

            Stop();
            _checkTimer?.Dispose();
            _isDisposed = true;
        }
    }
}
