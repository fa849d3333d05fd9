using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelneNex.ClientNotifications.Api;
using PelneNex.ClientNotifications.Configuration;
using PelneNex.ClientNotifications.Data;
using PelneNex.ClientNotifications.Logging;
using PelneNex.ClientNotifications.Models;

namespace PelneNex.ClientNotifications.Services
{
    /// <summary>
    /// Опрос уведомлений сервера: сохранение новых, баллон трея, история и подтверждение открытия.
    /// It is built and driven on the UI thread: the timer is a Windows Forms timer and every await
    /// resumes on that thread, so the NotifyIcon, uiLog and refreshUi are only touched there.
    /// </summary>
    public sealed class ClientNotificationPollingService : IDisposable
    {
        private const string NotificationsTitle = "Уведомления";

        private readonly IClientNotificationAppConfiguration _config;
        private readonly IClientNotificationTransport _transport;
        private readonly ClientNotificationRepository _repository;
        private readonly IClientNotificationLog _log;
        private readonly Control _owner;
        private readonly NotifyIcon _notifyIcon;
        private readonly Func<string> _clientVersion;
        private readonly Action<string> _uiLog;
        private readonly Action _refreshUi;
        private readonly Timer _timer = new Timer();

        /// <summary>
        /// The notice of the last balloon this service showed; a click on the balloon opens it.
        /// </summary>
        private ClientNotificationDto _balloonTarget;
        private bool _polling;
        private bool _disposed;

        public ClientNotificationPollingService(
            IClientNotificationAppConfiguration config,
            IClientNotificationTransport transport,
            ClientNotificationRepository repository,
            IClientNotificationLog log,
            Control owner,
            NotifyIcon notifyIcon,
            Func<string> clientVersion,
            Action<string> uiLog,
            Action refreshUi)
        {
            _config = config;
            _transport = transport;
            _repository = repository;
            _log = log;
            _owner = owner;
            _notifyIcon = notifyIcon;
            _clientVersion = clientVersion;
            _uiLog = uiLog;
            _refreshUi = refreshUi;
            _timer.Tick += (s, e) => _ = PollAsync();
            _notifyIcon.BalloonTipClicked += NotifyIcon_BalloonTipClicked;
        }

        /// <summary>
        /// Does nothing while notifications are disabled. Otherwise polls at once, then every
        /// NotificationsPollingIntervalSeconds (a value outside 15-3600 means 60, as in the settings).
        /// </summary>
        public void Start()
        {
            if (_disposed || !_config.NotificationsEnabled)
                return;

            int seconds = _config.NotificationsPollingIntervalSeconds;
            if (seconds < 15 || seconds > 3600)
                seconds = 60;
            _timer.Interval = seconds * 1000;
            _timer.Start();
            _ = PollAsync();
        }

        public void Stop()
        {
            _timer.Stop();
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            _timer.Dispose();
            _notifyIcon.BalloonTipClicked -= NotifyIcon_BalloonTipClicked;
        }

        /// <summary>
        /// A balloon shown by someone else must not open the last notice when clicked.
        /// </summary>
        public void ClearNotificationBalloonClickTarget()
        {
            _balloonTarget = null;
        }

        /// <summary>
        /// Modal list of stored notices (unread ones marked "●"); a double click opens one.
        /// </summary>
        public void ShowHistory()
        {
            List<(ClientNotificationDto Notice, DateTime ReceivedAt, bool IsRead)> history;
            try
            {
                history = _repository.GetHistory();
            }
            catch (Exception ex)
            {
                _log.LogError($"Ошибка чтения истории уведомлений: {ex.Message}", ex, "CNPErr004");
                return;
            }

            using (var form = new Form
            {
                Text = NotificationsTitle,
                Size = new Size(520, 360),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                ShowInTaskbar = false
            })
            {
                var list = new ListBox { Dock = DockStyle.Fill };
                foreach (var entry in history)
                    list.Items.Add(HistoryLine(entry.Notice, entry.ReceivedAt, entry.IsRead));
                list.DoubleClick += (s, e) =>
                {
                    int i = list.SelectedIndex;
                    if (i < 0)
                        return;
                    list.Items[i] = HistoryLine(history[i].Notice, history[i].ReceivedAt, true);
                    OpenNotice(form, history[i].Notice);
                };
                form.Controls.Add(list);
                form.ShowDialog(_owner);
            }
        }

        private static string HistoryLine(ClientNotificationDto notice, DateTime receivedAt, bool isRead)
        {
            return $"{(isRead ? "   " : "● ")}{receivedAt:yyyy-MM-dd HH:mm}  {notice.Title}";
        }

        private void NotifyIcon_BalloonTipClicked(object sender, EventArgs e)
        {
            var notice = _balloonTarget;
            _balloonTarget = null;
            if (notice != null)
                OpenNotice(_owner, notice);
        }

        /// <summary>
        /// Marks the notice read, starts its "opened" acknowledgement and shows it in a message box.
        /// </summary>
        private void OpenNotice(IWin32Window parent, ClientNotificationDto notice)
        {
            try
            {
                if (_repository.MarkOpened(notice.Id))
                    _ = SendOpenedAcksAsync();
            }
            catch (Exception ex)
            {
                _log.LogError($"Ошибка отметки уведомления {notice.Id}: {ex.Message}", ex, "CNPErr003");
            }

            _refreshUi();
            MessageBox.Show(parent, notice.Body ?? "", notice.Title ?? NotificationsTitle);
        }

        /// <summary>
        /// One poll: acknowledgements still owed go first, then new notices are stored and each
        /// gets a balloon. Failures are logged; a poll already running makes this one a no-op.
        /// </summary>
        private async Task PollAsync()
        {
            if (_polling)
                return;
            _polling = true;
            try
            {
                await SendOpenedAcksAsync();
                var result = await _transport.GetPendingNotificationsAsync();
                if (!result.IsSuccess)
                {
                    _log.LogWarning($"Опрос уведомлений не удался ({result.StatusCode}): {result.Message}");
                    return;
                }

                // After Dispose the NotifyIcon may be gone; the next service stores these notices.
                if (_disposed)
                    return;

                bool anyNew = false;
                foreach (var notice in result.Data)
                {
                    if (!_repository.SaveIfNew(notice))
                        continue;
                    anyNew = true;
                    _balloonTarget = notice;
                    _notifyIcon.ShowBalloonTip(
                        notice.DisplayDurationSeconds > 0 ? notice.DisplayDurationSeconds * 1000 : 10000,
                        notice.Title ?? NotificationsTitle,
                        string.IsNullOrEmpty(notice.Body) ? " " : notice.Body,
                        BalloonIcon(notice.Severity));
                    _uiLog($"Новое уведомление: {notice.Title}");
                }

                if (anyNew)
                    _refreshUi();
            }
            catch (Exception ex)
            {
                _log.LogError($"Ошибка опроса уведомлений: {ex.Message}", ex, "CNPErr001");
            }
            finally
            {
                _polling = false;
            }
        }

        /// <summary>
        /// Posts "opened" for every opened notice not yet acknowledged; one that fails stays owed
        /// and is sent again on the next poll.
        /// </summary>
        private async Task SendOpenedAcksAsync()
        {
            try
            {
                foreach (long id in _repository.GetUnsentOpenedAcks())
                {
                    var result = await _transport.PostNotificationOpenedAsync(id, _clientVersion());
                    if (result.IsSuccess)
                        _repository.MarkOpenedAckSent(id);
                    else
                        _log.LogWarning($"Подтверждение уведомления {id} не отправлено ({result.StatusCode}): {result.Message}");
                }
            }
            catch (Exception ex)
            {
                _log.LogError($"Ошибка подтверждения уведомлений: {ex.Message}", ex, "CNPErr002");
            }
        }

        private static ToolTipIcon BalloonIcon(string severity)
        {
            switch ((severity ?? "").ToLowerInvariant())
            {
                case "error":
                case "critical":
                    return ToolTipIcon.Error;
                case "warning":
                    return ToolTipIcon.Warning;
                default:
                    return ToolTipIcon.Info;
            }
        }
    }
}
