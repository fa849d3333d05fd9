/*
 * Runs the desktop client's main window and tray icon. It loads the configuration, or asks for one
 * on first run, then builds the database, server client, order queue, analyzer listener and
 * workflow service, and turns their events into status labels, a capped log box and tray balloons.
 * Orders reach the analyzer server through a delegate that fetches pending orders, stores the
 * unseen ones in the queue and returns the queue's new orders. The tray icon and the notifications
 * button share the unread count and the last server status, and the icon is redrawn only when
 * those change. Saving settings tears all of this down and rebuilds it in the constructor's order,
 * and a close by the user hides the window unless the tray exit item has set the closing flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelneNex.ClientNotifications.Data;
using PelneNex.ClientNotifications.Logging;
using PelneNex.ClientNotifications.Services;
using PelneNex.ClientNotifications.Tray;
using PelneNex.MindrayBS240.Clients;
using PelneNex.PointcareV3.Communication;
using PelneNex.PointcareV3.Configuration;
using PelneNex.PointcareV3.Core.Configuration;
using PelneNex.Core.Data;
using PelneNex.Core.Logging;
using PelneNex.MindrayBS240.Data;
using PelneNex.PointcareV3.Data;
using PelneNex.MindrayBS240.Hl7;
using PelneNex.PointcareV3.Hl7;
using PelneNex.MindrayBS240.Models;
using PelneNex.PointcareV3.Services;

namespace PelneNex.PointcareV3
{
    public class MainForm : Form
    {
        private const string APPLICATION_NAME = "MNCHIP Pointcare";
        /// <summary>
        /// Public, and the first line of every tray tooltip built in
        /// RefreshTrayIconAndNotificationsUi, followed by the server line and, when any exist, the
        /// unread count.
        /// </summary>
        public const string ApplicationTrayBaseName = "MNCHIP Pointcare";
        /// <summary>Версия приложения (major.minor.patch из сборки).</summary>
        private static readonly string ApplicationVersion =
            Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.1.4";
        /// <summary>
        /// Upper bound on the lines AddLog leaves in txtLog, counted as TextBox.Lines reports them.
        /// The oldest lines are dropped first.
        /// </summary>
        private const int MaxLogLines = 200;

        /// <summary>
        /// Null until InitializeComponents loads the file, and reloaded from the file after every
        /// settings save. The validators, UpdateUI and the error-context logging all read it.
        /// </summary>
        private PointcareConfiguration _config;
        /// <summary>
        /// Built from _config in InitializeComponents. It also supplies the transport for
        /// notification polling, so it must exist before the polling service is created.
        /// </summary>
        private ServerApiClient _serverClient;
        /// <summary>
        /// Takes the order-fetching delegate at construction. The form handles its connection and
        /// message events and routes its log callback to the log box.
        /// </summary>
        private PointcareAnalyzerServer _analyzerServer;
        /// <summary>
        /// Local queue over _orderRepository. The fetch delegate adds unseen orders to it by UritId
        /// and reads the new ones back from it.
        /// </summary>
        private OrderQueueManager _orderQueue;
        /// <summary>
        /// Starts and stops the workflow. Its IsRunning value drives the button states in UpdateUI
        /// and the autostart check in MainForm_Load.
        /// </summary>
        private PointcareWorkflowService _workflowService;
        /// <summary>
        /// Created only after the configuration loads, using its equipment id and retention days.
        /// Most uses are null-conditional because it is absent while loading fails.
        /// </summary>
        private ErrorLogger _errorLogger;
        /// <summary>
        /// Null between teardown and rebuild in BtnSettings_Click and after shutdown, which is why
        /// the tray helpers test it before use.
        /// </summary>
        private NotifyIcon _notifyIcon;
        /// <summary>
        /// Opened on the configured or default path. The order, result and notification
        /// repositories all share it, and FormClosing disposes it last.
        /// </summary>
        private PointcareDatabaseManager _databaseManager;
        /// <summary>
        /// Stays null when database setup throws on first start; BtnViewDatabase_Click checks for
        /// that before opening the viewer.
        /// </summary>
        private IOrderRepository _orderRepository;
        private IAnalysisResultRepository _analysisResultRepository;
        /// <summary>
        /// Wraps the analysis-result repository together with the database manager, and is handed
        /// to the workflow service.
        /// </summary>
        private PointcareResultRepository _resultRepository;

        /// <summary>
        /// Store of received notifications. The tray icon and the notifications button each query
        /// its count of pending visual unread entries.
        /// </summary>
        private ClientNotificationRepository _clientNotificationRepository;
        /// <summary>
        /// Receives the form, the tray icon and three callbacks for version, log line and UI
        /// refresh. It starts and stops with the workflow and is disposed on a settings save and at
        /// shutdown.
        /// </summary>
        private ClientNotificationPollingService _notificationPolling;
        /// <summary>
        /// Adapts warnings and errors from the notification side to _errorLogger. The lambdas read
        /// the field on every call, so they follow a logger replaced by a later
        /// InitializeComponents.
        /// </summary>
        private DelegateClientNotificationLog _notificationLog;

        // UI Controls
        private Label lblServerStatus;
        /// <summary>
        /// Hidden until the server sends a message or fetching pending orders fails.
        /// UpdateServerStatusDisplay hides it again when a status arrives without a message.
        /// </summary>
        private Label lblServerMessage;
        private Label lblAnalyzerStatus;
        private Label lblQueueInfo;
        private TextBox txtLog;
        private Button btnSettings;
        private Button btnStart;
        private Button btnStop;
        private Button btnViewDatabase;
        private Button btnNotifications;
        /// <summary>
        /// Enabled only while the workflow runs. Its click handler also disables it for the
        /// duration of one request.
        /// </summary>
        private Button btnRequestOrders;
        /// <summary>
        /// Idle and unread colour pairs for the notifications button. The unread pair is a pale
        /// yellow background with dark orange text, and RefreshNotificationButtonCounts switches
        /// between the pairs.
        /// </summary>
        private static readonly Color NotificationButtonIdleBack = SystemColors.Control;
        private static readonly Color NotificationButtonIdleFore = SystemColors.ControlText;
        private static readonly Color NotificationButtonUnreadBack = Color.FromArgb(255, 248, 210);
        private static readonly Color NotificationButtonUnreadFore = Color.FromArgb(180, 85, 0);
        /// <summary>
        /// Rebuilt together with the tray icon on every settings save, and kept in this field so it
        /// can be disposed then.
        /// </summary>
        private ContextMenuStrip _trayMenu;
        /// <summary>
        /// Last icon drawn by the tray renderer. The form owns it and disposes the previous one
        /// only after a replacement has been made.
        /// </summary>
        private Icon _trayDynamicIcon;
        /// <summary>
        /// The server status and unread flag that the current dynamic icon was drawn for; a
        /// mismatch with either one triggers a redraw. Setting this to null also forces a redraw.
        /// </summary>
        private ClientNotificationTrayServerStatus? _trayIconRenderedTrayStatus;
        private bool _trayIconRenderedHasUnread;
        /// <summary>
        /// This is set only by the tray menu's "Выход" item. While it is false, FormClosing cancels
        /// a close by the user and hides the window to the tray instead.
        /// </summary>
        private bool _isClosing = false;
        /// <summary>
        /// Latest server status in tray terms, set by UpdateServerStatusDisplay and read whenever
        /// the icon and tooltip are rebuilt. It stays Unknown until the first status event arrives.
        /// </summary>
        private ClientNotificationTrayServerStatus _trayServerConnectionStatus = ClientNotificationTrayServerStatus.Unknown;

        /// <summary>
        /// Order matters here. The notification repository and polling service take
        /// _databaseManager, _serverClient and _notifyIcon, so they are created only after
        /// InitializeComponents and InitializeNotifyIcon have run.
        /// </summary>
        public MainForm()
        {
            // Sets the window properties and hooks FormClosing and Load before the controls and
            // services are built.
            InitializeComponent();
            InitializeUI();

            // Проверяем наличие конфигурации
            if (!PointcareConfigurationManager.ConfigFileExists())
            {
                // Предлагаем выполнить начальную настройку
                if (!ShowInitialSettings())
                {
                    // An Application.Exit made before the message loop would not end that loop: the
                    // form disposes itself, so Program starts none, and the return skips component
                    // creation.
                    Dispose();
                    return;
                }
            }

            // Инициализация компонентов
            InitializeComponents();
            // The configuration did not load (InitializeComponents showed why): the start ends as
            // above.
            if (_config == null)
            {
                Dispose();
                return;
            }
            // The tray icon has to exist before the polling service, which receives it as a
            // constructor argument.
            InitializeNotifyIcon();

            _notificationLog = new DelegateClientNotificationLog(
                m => _errorLogger?.LogWarning(m),
                (m, ex, c) => _errorLogger?.LogError(m, ex, c, null));
            // The repository shares the database manager opened in InitializeComponents. It is
            // given the same "pointcare" value that the error loggers take as their last argument.
            _clientNotificationRepository = new ClientNotificationRepository(_databaseManager, "pointcare");
            // If the polling service invokes the refresh callback off the UI thread,
            // RefreshTrayIconAndNotificationsUi re-posts itself through BeginInvoke, so the
            // callback is not marshalled here.
            _notificationPolling = new ClientNotificationPollingService(
                _config,
                _serverClient.CreateNotificationTransport(),
                _clientNotificationRepository,
                _notificationLog,
                this,
                _notifyIcon,
                () => ApplicationVersion,
                msg => AddLog(msg),
                () => RefreshTrayIconAndNotificationsUi());

            // Обновляем UI
            UpdateUI();
            // Draws the first dynamic tray icon, with server status Unknown and the unread count
            // as it stands.
            RefreshTrayIconAndNotificationsUi();
        }

        /// <summary>
        /// Creates a centred, fixed-size 800×650 dialog frame with no maximize box. InitializeUI
        /// places its controls at absolute positions that assume this size.
        /// </summary>
        private void InitializeComponent()
        {
            Text = $"MNCHIP Pointcare v{ApplicationVersion}";
            Size = new Size(800, 650);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            FormClosing += MainForm_FormClosing;
            // Under Mono, Load comes while the handle is still being made, and until then InvokeRequired
            // is false on every thread: the autostart is posted, so the threads it starts find the handle.
            Load += (s, e) => BeginInvoke(new EventHandler(MainForm_Load), s, e);
        }

        /// <summary>
        /// Workflow and polling start automatically once the form loads, unless the settings are
        /// invalid (as the Start button stays disabled then). A startup failure is only logged; no
        /// dialog is shown.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Three conditions must all hold: the services exist, the workflow is not already
            // running, and a fresh validation of _config passes. The Start button's state is not
            // consulted.
            if (_workflowService != null && !_workflowService.IsRunning && new PointcareConfigValidator(_config).Validate().IsValid)
            {
                try
                {
                    // The workflow starts first and then polling. If the workflow throws, polling
                    // is not started and UpdateUI is skipped, so the buttons keep their earlier
                    // state.
                    _workflowService.Start();
                    _notificationPolling?.Start();
                    UpdateUI();
                    AddLog("Рабочий процесс запущен автоматически");
                }
                catch (Exception ex)
                {
                    // Logs under MFErr001, the same code BtnStart_Click uses for a failed start,
                    // but shows no message box.
                    _errorLogger?.LogError($"Ошибка автозапуска: {ex.Message}", ex, "MFErr001");
                }
            }
        }

        /// <summary>
        /// Lays the controls out top to bottom with a running y. The four status rows sit at 20,
        /// 50, 80 and 110, an extra 10 px gap puts the log box at 150, and the button row lands at
        /// 510.
        /// </summary>
        private void InitializeUI()
        {
            int y = 20;
            int spacing = 30;

            // Статус серверной части
            lblServerStatus = new Label
            {
                Text = "Серверная часть: Не подключено",
                Location = new Point(20, y),
                Size = new Size(400, 20),
                ForeColor = Color.Gray
            };
            Controls.Add(lblServerStatus);
            y += spacing;

            // Статус сообщения от сервера
            lblServerMessage = new Label
            {
                Text = "",
                Location = new Point(20, y),
                Size = new Size(600, 20),
                ForeColor = Color.Orange,
                Visible = false
            };
            Controls.Add(lblServerMessage);
            y += spacing;

            // Статус анализатора
            lblAnalyzerStatus = new Label
            {
                Text = "Анализатор: Неизвестно",
                Location = new Point(20, y),
                Size = new Size(400, 20),
                ForeColor = Color.Gray
            };
            Controls.Add(lblAnalyzerStatus);
            y += spacing;

            // Информация об очереди
            lblQueueInfo = new Label
            {
                Text = "Очередь: 0 заданий",
                Location = new Point(20, y),
                Size = new Size(400, 20)
            };
            Controls.Add(lblQueueInfo);
            // The extra 10 px separates the last status row, at 110, from the log box, at 150.
            y += spacing + 10;

            // Лог сообщений
            txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(20, y),
                Size = new Size(740, 350),
                Font = new Font("Consolas", 9)
            };
            Controls.Add(txtLog);
            // The log box's 350 px height plus a 10 px gap places the buttons at y = 510, below
            // the box's bottom edge at 500.
            y += 360;

            // Кнопки
            btnSettings = new Button
            {
                Text = "Настройки",
                Location = new Point(20, y),
                Size = new Size(100, 30)
            };
            btnSettings.Click += BtnSettings_Click;
            Controls.Add(btnSettings);

            // Start and Stop begin disabled, and UpdateUI later enables them from the validation
            // result and IsRunning.
            btnStart = new Button
            {
                Text = "Запустить",
                Location = new Point(130, y),
                Size = new Size(100, 30),
                Enabled = false
            };
            btnStart.Click += BtnStart_Click;
            Controls.Add(btnStart);

            btnStop = new Button
            {
                Text = "Остановить",
                Location = new Point(240, y),
                Size = new Size(100, 30),
                Enabled = false
            };
            btnStop.Click += BtnStop_Click;
            Controls.Add(btnStop);

            btnViewDatabase = new Button
            {
                Text = "Просмотр БД",
                Location = new Point(350, y),
                Size = new Size(100, 30)
            };
            btnViewDatabase.Click += BtnViewDatabase_Click;
            Controls.Add(btnViewDatabase);

            // The flat style with UseVisualStyleBackColor turned off is what lets the colours set
            // by RefreshNotificationButtonCounts show instead of the theme's colours.
            btnNotifications = new Button
            {
                Text = "Уведомления",
                Location = new Point(460, y),
                Size = new Size(155, 30),
                FlatStyle = FlatStyle.Flat,
                UseVisualStyleBackColor = false,
                BackColor = NotificationButtonIdleBack,
                ForeColor = NotificationButtonIdleFore
            };
            btnNotifications.FlatAppearance.BorderSize = 1;
            btnNotifications.FlatAppearance.BorderColor = SystemColors.ControlDark;
            btnNotifications.Click += BtnNotifications_Click;
            Controls.Add(btnNotifications);

            // The buttons run left to right at x = 20, 130, 240, 350, 460 and 625 with 10 px gaps.
            // The 155 px notifications button pushes this one to 625.
            btnRequestOrders = new Button
            {
                Text = "Запросить задания",
                Location = new Point(625, y),
                Size = new Size(135, 30),
                Enabled = false
            };
            btnRequestOrders.Click += BtnRequestOrders_Click;
            Controls.Add(btnRequestOrders);

        }

        /// <summary>
        /// Recounts as soon as ShowHistory returns, so the button and tray icon match whatever
        /// unread state the history left behind.
        /// </summary>
        private void BtnNotifications_Click(object sender, EventArgs e)
        {
            _notificationPolling?.ShowHistory();
            RefreshTrayIconAndNotificationsUi();
        }

        /// <summary>
        /// Иконка трея и текст NotifyIcon по статусу сервера и непрочитанным визуальным уведомлениям.
        /// </summary>
        private void RefreshTrayIconAndNotificationsUi()
        {
            // Calls from other threads are re-posted asynchronously, and the caller does not wait
            // for the redraw.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshTrayIconAndNotificationsUi));
                return;
            }

            // No tray icon exists between teardown and rebuild or after shutdown. In those windows
            // nothing is refreshed, not even the button.
            if (_notifyIcon == null)
                return;

            // The button runs its own count query, so each refresh reads the unread count twice.
            RefreshNotificationButtonCounts();

            var count = 0;
            // A failing count is treated as zero, which yields the plain icon and tooltip instead
            // of an exception on the UI thread.
            try
            {
                if (_clientNotificationRepository != null)
                    count = _clientNotificationRepository.CountPendingVisualUnread();
            }
            catch
            {
                count = 0;
            }

            var hasUnread = count > 0;
            var server = _trayServerConnectionStatus;

            // Redraws only when there is no icon yet or when the server status or the unread flag
            // has changed since the last drawing. The exact count affects only the tooltip: unread
            // going from 3 to 5 keeps the icon, while 0 to 1 redraws it.
            if (_trayDynamicIcon == null || _trayIconRenderedTrayStatus != server || _trayIconRenderedHasUnread != hasUnread)
            {
                try
                {
                    // The new icon is created before the old one is disposed, so the NotifyIcon
                    // never holds a disposed icon. The rendered state is recorded only after the
                    // assignment succeeds.
                    var newIcon = ClientNotificationTrayIconRenderer.CreateTrayIcon(server, hasUnread);
                    _trayDynamicIcon?.Dispose();
                    _trayDynamicIcon = newIcon;
                    _notifyIcon.Icon = _trayDynamicIcon;
                    _trayIconRenderedTrayStatus = server;
                    _trayIconRenderedHasUnread = hasUnread;
                }
                catch
                {
                    // When rendering fails and an earlier icon exists, that icon stays. Only when
                    // there is none does the stock application icon stand in. The rendered state
                    // is left unchanged, so the next refresh tries again.
                    if (_trayDynamicIcon == null)
                        _notifyIcon.Icon = SystemIcons.Application;
                }
            }

            string serverLine;
            // Maps the three tray statuses to the tooltip's server line, with any other value
            // shown as unknown.
            switch (server)
            {
                case ClientNotificationTrayServerStatus.Online:
                    serverLine = "Сервер: онлайн";
                    break;
                case ClientNotificationTrayServerStatus.Offline:
                    serverLine = "Сервер: офлайн";
                    break;
                default:
                    serverLine = "Сервер: неизвестно";
                    break;
            }

            // The tooltip is the base name, the server line and, only when unread notifications
            // exist, their count, separated by newlines.
            var baseText = count > 0
                ? $"{ApplicationTrayBaseName}\n{serverLine}\nУведомлений: {count}"
                : $"{ApplicationTrayBaseName}\n{serverLine}";
            // Text longer than 120 characters becomes its first 117 characters plus one ellipsis
            // character, 118 in all.
            if (baseText.Length > 120)
                baseText = baseText.Substring(0, 117) + "…";

            _notifyIcon.Text = baseText;
        }

        /// <summary>Кнопка уведомлений главной формы: число непрочитанных и цвета фона и текста.</summary>
        private void RefreshNotificationButtonCounts()
        {
            // Returns early when the button or the repository is missing, leaving the button as it
            // was.
            if (btnNotifications == null || _clientNotificationRepository == null)
                return;

            try
            {
                // A positive count goes into the label: 3 unread gives "Уведомления (3)" on the
                // unread colours. Zero restores the plain label and the idle colours.
                int unreadCount = _clientNotificationRepository.CountPendingVisualUnread();
                if (unreadCount > 0)
                {
                    btnNotifications.Text = $"Уведомления ({unreadCount})";
                    btnNotifications.BackColor = NotificationButtonUnreadBack;
                    btnNotifications.ForeColor = NotificationButtonUnreadFore;
                }
                else
                {
                    btnNotifications.Text = "Уведомления";
                    btnNotifications.BackColor = NotificationButtonIdleBack;
                    btnNotifications.ForeColor = NotificationButtonIdleFore;
                }
            }
            catch
            {
                // A failed query falls back to the idle look, matching the tray's treatment of a
                // failed count as zero unread.
                btnNotifications.Text = "Уведомления";
                btnNotifications.BackColor = NotificationButtonIdleBack;
                btnNotifications.ForeColor = NotificationButtonIdleFore;
            }
        }

        /// <summary>
        /// Показывает начальные настройки
        /// </summary>
        private bool ShowInitialSettings()
        {
            // Opens the settings dialog in first-run mode on a default configuration. Only OK
            // saves it and returns true; any other result writes no file, and the constructor then
            // disposes the form.
            var defaultConfig = new PointcareConfiguration();
            using (var settingsForm = new SettingsForm(defaultConfig, isFirstRun: true))
            {
                var result = settingsForm.ShowDialog();

                if (result == DialogResult.OK)
                {
                    var config = settingsForm.GetConfiguration();
                    // Saved before returning because InitializeComponents reads the configuration
                    // back from the file.
                    PointcareConfigurationManager.SaveConfiguration(config);
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// BtnSettings_Click also reruns this after a save. Each run builds new service objects and
        /// subscribes the form's handlers to the new ones.
        /// </summary>
        private void InitializeComponents()
        {
            // Загружаем конфигурацию
            try
            {
                // Reads the configuration file. A null return and an exception are handled the
                // same way below.
                _config = PointcareConfigurationManager.LoadConfiguration();
            }
            catch (Exception)
            {
                // A file that cannot be read or parsed has failed to load as well.
                _config = null;
            }

            if (_config == null)
            {
                // With no configuration there is no equipment id or retention setting, so a
                // temporary logger with "UNKNOWN" and 90 days records the failure.
                var errorLogger = new ErrorLogger("UNKNOWN", "logs", 90, "pointcare");
                errorLogger.LogError("Ошибка загрузки конфигурации", new Exception("Конфигурация не найдена или повреждена"));
                MessageBox.Show(this, "Ошибка загрузки конфигурации",
                    "MNCHIP Pointcare - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
                // Returns with _config still null. The constructor checks for that and disposes
                // the form; the existing comment there explains why the exit alone is not enough.
                Application.Exit();
                return;
            }

            // Создаем ErrorLogger
            _errorLogger = new ErrorLogger(_config.EquipmentId ?? "UNKNOWN", "logs", _config.LogRetentionDays, "pointcare");

            // Создаем DatabaseManager
            try
            {
                // An empty path falls back to data/pointcare_client.db. A relative path is
                // anchored to the application's base directory, not the working directory, so the
                // default resolves to the same file wherever the program is launched from.
                string dbPath = _config.DatabasePath;
                if (string.IsNullOrEmpty(dbPath))
                {
                    dbPath = "data/pointcare_client.db";
                }

                // Преобразуем относительный путь в абсолютный
                if (!System.IO.Path.IsPathRooted(dbPath))
                {
                    dbPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath);
                }

                // The schema is initialized before any repository is built on the manager.
                _databaseManager = new PointcareDatabaseManager(dbPath);
                _databaseManager.InitializeDatabase();

                _orderRepository = new OrderRepository(_databaseManager);
                _analysisResultRepository = new AnalysisResultRepository(_databaseManager);
                _resultRepository = new PointcareResultRepository(_analysisResultRepository, _databaseManager);
            }
            catch (Exception ex)
            {
                // A database failure is reported but is not fatal, and construction continues.
                // Fields the try block did not reach keep their earlier values: null on first
                // start, or the previous objects after a settings save.
                var errorMsg = $"Ошибка инициализации базы данных: {ex.Message}";
                _errorLogger.LogError(errorMsg, ex);
                MessageBox.Show(this, errorMsg, "MNCHIP Pointcare - Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            // Создаем ServerApiClient
            _serverClient = new ServerApiClient(_config);

            // The delegate handed to the analyzer server. It is declared here and assigned in the
            // block below.
            Func<Task<List<RequestPost>>> getAnalyzerOrders;

            // Создаем OrderQueueManager
            _orderQueue = new OrderQueueManager(_orderRepository, _errorLogger);

            {
                // Функция фильтрации и сохранения новых заданий. Запрос с сервера выполняется только через кнопку «Запросить задания».
                getAnalyzerOrders = async () =>
                {
                    // A null response gives an empty list and neither branch runs, so the delegate
                    // only returns whatever the queue already holds as new.
                    var response = await _serverClient.GetPendingOrdersAsync();
                    var orders = response?.Data ?? new List<RequestPost>();

                    // Если ответ не успешный, выводим ошибку
                    if (response != null && !response.IsSuccess)
                    {
                        // A failed response is shown and logged through ShowGetPendingError, which
                        // re-posts itself to the UI thread when called from elsewhere. The queue's
                        // new orders are still returned afterwards.
                        ShowGetPendingError(response.Message ?? "Неизвестная ошибка");
                    }
                    // Если ответ успешный, но заданий нет, это нормально, ничего не делаем
                    else if (response != null && response.IsSuccess && orders != null && orders.Count > 0)
                    {
                        // Сохраняем новые задания в локальную БД
                        try
                        {
                            // Orders already in the queue, matched by UritId, are skipped, so a
                            // fetch that repeats an order adds it only once. An exception ends the
                            // loop, but orders added before it stay in the queue.
                            foreach (var order in orders)
                            {
                                // Проверяем, не существует ли уже это задание локально
                                if (!_orderQueue.ContainsOrder(order.UritId))
                                {
                                    await _orderQueue.AddOrderAsync(order);
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            // Логируем ошибку, но не блокируем отправку
                            _errorLogger?.LogError($"Ошибка сохранения заданий при pending: {ex.Message}", ex);
                        }
                    }

                    // Отправляем только новые задания с сервера
                    return _orderQueue.GetNewOrders();
                };
            }

            // Создаем новую архитектуру: Сервер ↔ PointcareAnalyzerServer ↔ Анализатор
            _analyzerServer = new PointcareAnalyzerServer(_config, getAnalyzerOrders);

            // Создаем PointcareWorkflowService для работы с новой архитектурой
            _workflowService = new PointcareWorkflowService(
                _config,
                _serverClient,
                _analyzerServer,
                _orderQueue,
                _resultRepository);

            // Подключаем логирование для парсера и строителя DSR
            OmlDsrParser.Log = (message) => LogToUi(message);
            // Static hooks: both the parser and the builder log through this form's LogToUi, which
            // posts to the UI thread. Every run of InitializeComponents reassigns them.
            PointcareDsrBuilder.Log = (message) => LogToUi(message);

            // Подписываемся на события нового PointcareAnalyzerServer
            _analyzerServer.OnLog = (message) => LogToUi(message);
            // The connection and message handlers re-post themselves with BeginInvoke, so the
            // analyzer server's thread is not held while the UI updates.
            _analyzerServer.ConnectionAccepted += AnalyzerServer_ConnectionAccepted;
            _analyzerServer.ConnectionClosed += AnalyzerServer_ConnectionClosed;
            _analyzerServer.MessageReceived += AnalyzerServer_MessageReceived;

            // Подписываемся на события PointcareWorkflowService
            _workflowService.StatusChanged += WorkflowService_StatusChanged;
            // The workflow handlers marshal with Invoke instead, which blocks the raising thread
            // until the UI handler finishes.
            _workflowService.StatisticsChanged += WorkflowService_StatisticsChanged;
            _workflowService.ErrorOccurred += WorkflowService_ErrorOccurred;
            _workflowService.ErrorOccurredWithContext += WorkflowService_ErrorOccurredWithContext;
            _workflowService.AnalyzerStatusChanged += WorkflowService_AnalyzerStatusChanged;
            _workflowService.ServerStatusChanged += WorkflowService_ServerStatusChanged;

            // Проверяем конфигурацию
            var validator = new PointcareConfigValidator(_config);
            // An invalid configuration only produces a warning. The services stay built, but
            // UpdateUI keeps Start disabled and MainForm_Load skips the autostart.
            var result = validator.Validate();

            if (!result.IsValid)
            {
                // Errors are joined one per line behind a dash: two errors A and B give the header
                // followed by "\n- A\n- B".
                var errorMessage = "Ошибки в конфигурации:\n- " + string.Join("\n- ", result.Errors);
                MessageBox.Show(this, errorMessage, "MNCHIP Pointcare - Ошибка конфигурации",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Builds the tray menu and icon. It starts with the stock application icon, which
        /// RefreshTrayIconAndNotificationsUi later replaces with a rendered one.
        /// </summary>
        private void InitializeNotifyIcon()
        {
            _trayMenu = new ContextMenuStrip();
            // Show alone would leave a minimized window minimized, so the state is reset to Normal
            // as well.
            _trayMenu.Items.Add("Показать", null, (s, e) =>
            {
                Show();
                WindowState = FormWindowState.Normal;
            });
            // Tray shortcut to the same history view that the form's notifications button opens.
            _trayMenu.Items.Add("Уведомления…", null, (s, e) => { _notificationPolling?.ShowHistory(); });
            // This is the only path that sets _isClosing.
            _trayMenu.Items.Add("Выход", null, (s, e) =>
            {
                // Set before Application.Exit so that the FormClosing it raises runs the full
                // shutdown instead of hiding the window to the tray.
                _isClosing = true;
                Application.Exit();
            });

            _notifyIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = "MNCHIP Pointcare",
                ContextMenuStrip = _trayMenu,
                Visible = true
            };

            // Double-clicking the icon restores the window the same way as the "Показать" item.
            _notifyIcon.DoubleClick += (s, e) =>
            {
                Show();
                WindowState = FormWindowState.Normal;
            };
        }

        /// <summary>Показ информационного баллона: не перехватывать клик, связанный с историей уведомлений.</summary>
        private void ShowNotifyIconInfoBalloon(int timeoutMs, string title, string body, ToolTipIcon icon)
        {
            // Does nothing when no tray icon exists, for example during a settings rebuild or
            // after shutdown.
            if (_notifyIcon == null)
                return;
            _notificationPolling?.ClearNotificationBalloonClickTarget();
            _notifyIcon.ShowBalloonTip(timeoutMs, title, body, icon);
        }


        /// <summary>
        /// Recomputes all three button states from a fresh validation and IsRunning. Start needs a
        /// valid configuration and a stopped workflow, while Stop and Request need a running one.
        /// </summary>
        private void UpdateUI()
        {
            var validator = new PointcareConfigValidator(_config);
            var result = validator.Validate();

            btnStart.Enabled = result.IsValid && !_workflowService.IsRunning;
            btnStop.Enabled = _workflowService.IsRunning;
            btnRequestOrders.Enabled = _workflowService != null && _workflowService.IsRunning;
        }

        /// <summary>
        /// Applies saved settings by rebuilding everything. It stops a running workflow, tears down
        /// polling and the tray objects, reruns InitializeComponents and InitializeNotifyIcon,
        /// recreates the notification objects, and restarts only what was running before.
        /// </summary>
        private void BtnSettings_Click(object sender, EventArgs e)
        {
            using (var settingsForm = new SettingsForm(_config))
            {
                var result = settingsForm.ShowDialog();

                if (result == DialogResult.OK)
                {
                    var newConfig = settingsForm.GetConfiguration();
                    // Saved first because InitializeComponents reloads from the file, so the
                    // assignment to _config below is replaced by whatever loads.
                    PointcareConfigurationManager.SaveConfiguration(newConfig);

                    // Captured before Stop so that the new workflow is restarted only if the old
                    // one was running.
                    var wasRunning = _workflowService?.IsRunning == true;
                    if (wasRunning)
                    {
                        _workflowService.Stop();
                    }

                    // Polling is disposed before the tray icon it was given.
                    _notificationPolling?.Dispose();
                    _notificationPolling = null;
                    if (_notifyIcon != null)
                    {
                        _notifyIcon.Visible = false;
                        _notifyIcon.Dispose();
                        _notifyIcon = null;
                    }

                    if (_trayDynamicIcon != null)
                    {
                        _trayDynamicIcon.Dispose();
                        _trayDynamicIcon = null;
                    }

                    // Clearing the rendered status forces a redraw once the new icon exists.
                    _trayIconRenderedTrayStatus = null;
                    _trayMenu?.Dispose();
                    _trayMenu = null;

                    _config = newConfig;
                    InitializeComponents();

                    InitializeNotifyIcon();
                    _notificationLog = new DelegateClientNotificationLog(
                        m => _errorLogger?.LogWarning(m),
                        (m, ex, c) => _errorLogger?.LogError(m, ex, c, null));
                    _clientNotificationRepository = new ClientNotificationRepository(_databaseManager, "pointcare");
                    _notificationPolling = new ClientNotificationPollingService(
                        _config,
                        _serverClient.CreateNotificationTransport(),
                        _clientNotificationRepository,
                        _notificationLog,
                        this,
                        _notifyIcon,
                        () => ApplicationVersion,
                        msg => AddLog(msg),
                        () => RefreshTrayIconAndNotificationsUi());

                    // Polling restarts together with the workflow, in the same order as the Start
                    // button.
                    if (wasRunning)
                    {
                        _workflowService.Start();
                        _notificationPolling?.Start();
                    }
                    UpdateUI();
                    RefreshTrayIconAndNotificationsUi();
                }
            }
        }

        /// <summary>
        /// Uses the same start order as the autostart, but here a failure is also shown in a
        /// message box.
        /// </summary>
        private void BtnStart_Click(object sender, EventArgs e)
        {
            try
            {
                _workflowService.Start();
                _notificationPolling?.Start();
                UpdateUI();
                AddLog("Рабочий процесс запущен");
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"Ошибка запуска рабочего процесса: {ex.Message}", ex, "MFErr001");
                MessageBox.Show(this, $"Ошибка запуска: {ex.Message}", "MNCHIP Pointcare - Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Stops the workflow and then polling; a failure is logged under MFErr002 and shown in a
        /// message box.
        /// </summary>
        private void BtnStop_Click(object sender, EventArgs e)
        {
            try
            {
                _workflowService.Stop();
                _notificationPolling?.Stop();
                UpdateUI();
                AddLog("Рабочий процесс остановлен");
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"Ошибка остановки рабочего процесса: {ex.Message}", ex, "MFErr002");
                MessageBox.Show(this, $"Ошибка остановки: {ex.Message}", "MNCHIP Pointcare - Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// An async void handler: it awaits the request on the UI thread without blocking it. Every
        /// exception is caught inside, since none could reach a caller.
        /// </summary>
        private async void BtnRequestOrders_Click(object sender, EventArgs e)
        {
            // A second check besides the button's enabled state, in case the workflow stopped
            // after the button was last updated.
            if (_workflowService == null || !_workflowService.IsRunning)
            {
                MessageBox.Show(this, "Рабочий процесс не запущен. Запустите процесс перед запросом заданий.",
                    "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            try
            {
                // Disabled while the request is in flight so it cannot be sent twice. The finally
                // block re-enables it.
                btnRequestOrders.Enabled = false;
                AddLog("Запрос заданий с сервера...");
                
                var response = await _workflowService.RequestOrdersAsync();

                // Проверяем успешность по IsSuccess и коду статуса
                // Успех: код 200-299
                // Ошибка: код 0 (нет ответа), 400-499 (клиентские ошибки), 500+ (серверные ошибки)
                if (response != null && response.IsSuccess && response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    AddLog("Запрос заданий выполнен");
                }
                else
                {
                    // Определяем текст ошибки
                    string errorText;
                    // A non-blank server message always wins. Otherwise the text depends on the
                    // code: 404 gives "Ошибка 404", 503 gives "Ошибка сервера (код 503)", and 0
                    // gives "Нет ответа от сервера". A success flag with a code outside 200–299,
                    // such as 304, also lands here and takes the last branch.
                    if (response == null)
                    {
                        errorText = "Нет ответа от сервера";
                    }
                    else if (response.StatusCode == 0)
                    {
                        // Код 0 означает отсутствие ответа
                        errorText = !string.IsNullOrWhiteSpace(response.Message) 
                            ? response.Message 
                            : "Нет ответа от сервера";
                    }
                    else if (response.StatusCode >= 400 && response.StatusCode < 500)
                    {
                        // Клиентские ошибки (4xx) - выводим текст как есть
                        errorText = !string.IsNullOrWhiteSpace(response.Message) 
                            ? response.Message 
                            : $"Ошибка {response.StatusCode}";
                    }
                    else
                    {
                        // Ошибки сервера (5xx) - выводим код и текст
                        errorText = !string.IsNullOrWhiteSpace(response.Message) 
                            ? response.Message 
                            : $"Ошибка сервера (код {response?.StatusCode ?? 0})";
                    }

                    // Codes above zero appear in the log line. A null response or code 0 is logged
                    // without a code.
                    if (response != null && response.StatusCode > 0)
                    {
                        AddLog($"Ошибка при запросе заданий ({response.StatusCode}): {errorText}");
                    }
                    else
                    {
                        AddLog($"Ошибка при запросе заданий: {errorText}");
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception, unlike an unsuccessful response, is also written to the error log
                // under MFErr003 and shown in a message box.
                _errorLogger?.LogError($"Ошибка при запросе заданий с сервера: {ex.Message}", ex, "MFErr003");
                AddLog($"Ошибка при запросе заданий: {ex.Message}");
                MessageBox.Show(this, $"Ошибка при запросе заданий: {ex.Message}", 
                    "MNCHIP Pointcare - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs on every path, including after a caught exception.
                btnRequestOrders.Enabled = true;
            }
        }

        /// <summary>
        /// The viewer needs both repositories. Database setup that failed on first start leaves
        /// them null, and the user is told so here instead.
        /// </summary>
        private void BtnViewDatabase_Click(object sender, EventArgs e)
        {
            if (_analysisResultRepository == null)
            {
                MessageBox.Show(this, "База данных не инициализирована. Проверьте настройки.",
                    "MNCHIP Pointcare - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (_orderRepository == null)
            {
                MessageBox.Show(this, "Репозиторий заданий не инициализирован. Проверьте настройки.",
                    "MNCHIP Pointcare - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The viewer opens modally with this form as owner and is disposed after it closes. It
            // also receives the configuration, the queue and the logger.
            using (var dbViewForm = new DatabaseViewForm(_analysisResultRepository, _orderRepository, _config, _orderQueue, _errorLogger))
            {
                dbViewForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// Logs an accepted analyzer connection, re-posting itself to the UI thread first if
        /// needed.
        /// </summary>
        private void AnalyzerServer_ConnectionAccepted(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, EventArgs>(AnalyzerServer_ConnectionAccepted), sender, e);
                return;
            }

            AddLog("Подключение анализатора принято — задания NEW будут отправлены как DSR");
        }

        /// <summary>
        /// Logs a closed analyzer connection, marshalled the same way.
        /// </summary>
        private void AnalyzerServer_ConnectionClosed(object sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, EventArgs>(AnalyzerServer_ConnectionClosed), sender, e);
                return;
            }

            AddLog("Соединение с анализатором закрыто");
        }

        /// <summary>
        /// Writes a received message to the log box, one indented line per segment. The bytes are
        /// decoded as UTF-8 and split on both CR and LF with empty entries dropped, so "A\r\nB\r"
        /// yields two lines, A and B.
        /// </summary>
        private void AnalyzerServer_MessageReceived(object sender, byte[] data)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object, byte[]>(AnalyzerServer_MessageReceived), sender, data);
                return;
            }

            // Checked after marshalling. Null or empty data writes nothing, not even the
            // byte-count header.
            if (data == null || data.Length == 0) return;

            try
            {
                AddLog($"Получено ({data.Length} байт):");

                // Разбиваем на строки по разделителям сегментов (\r)
                string content = System.Text.Encoding.UTF8.GetString(data);
                string[] lines = content.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string line in lines)
                {
                    // Отображаем каждый сегмент с новой строки
                    AddLog($"  {line}");
                }
            }
            catch (Exception ex)
            {
                AddLog($"Ошибка отображения: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes the workflow's status text to the log box as it arrives.
        /// </summary>
        private void WorkflowService_StatusChanged(object sender, string message)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_StatusChanged(sender, message)));
                return;
            }

            AddLog(message);
        }

        private void WorkflowService_StatisticsChanged(object sender, OrderQueueStatistics stats)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_StatisticsChanged(sender, stats)));
                return;
            }

            // Shows the total and the count in each state on one line, replacing the startup text
            // "Очередь: 0 заданий".
            lblQueueInfo.Text = $"Очередь: Всего={stats.Total}, Новых={stats.New}, Отправлено={stats.Sent}, Подтверждено={stats.Acked}, Ошибок={stats.Error}";
        }

        private void WorkflowService_AnalyzerStatusChanged(object sender, PointcareWorkflowService.AnalyzerConnectionStatus status)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_AnalyzerStatusChanged(sender, status)));
                return;
            }

            UpdateAnalyzerStatusDisplay(status);
        }

        private void WorkflowService_ServerStatusChanged(object sender, PointcareWorkflowService.ServerStatusInfo statusInfo)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_ServerStatusChanged(sender, statusInfo)));
                return;
            }

            UpdateServerStatusDisplay(statusInfo);
        }

        /// <summary>
        /// Updates the tray status first, so the icon stays current even without labels. Then it
        /// sets the status label and the server message line, raises a balloon for any message, and
        /// finally refreshes the tray.
        /// </summary>
        private void UpdateServerStatusDisplay(PointcareWorkflowService.ServerStatusInfo statusInfo)
        {
            if (statusInfo == null) return;

            switch (statusInfo.Status)
            {
                case PointcareWorkflowService.ServerConnectionStatus.Online:
                    _trayServerConnectionStatus = ClientNotificationTrayServerStatus.Online;
                    break;
                case PointcareWorkflowService.ServerConnectionStatus.Offline:
                    _trayServerConnectionStatus = ClientNotificationTrayServerStatus.Offline;
                    break;
                default:
                    _trayServerConnectionStatus = ClientNotificationTrayServerStatus.Unknown;
                    break;
            }

            // Without the status label, only the tray is refreshed.
            if (lblServerStatus == null)
            {
                RefreshTrayIconAndNotificationsUi();
                return;
            }

            Color color;
            string statusText;

            switch (statusInfo.Status)
            {
                case PointcareWorkflowService.ServerConnectionStatus.Online:
                    color = Color.Green;
                    statusText = "Сервер: Онлайн";
                    break;
                case PointcareWorkflowService.ServerConnectionStatus.Offline:
                    color = Color.Red;
                    statusText = "Сервер: Оффлайн";
                    break;
                default:
                    color = Color.Gray;
                    statusText = "Сервер: Неизвестно";
                    break;
            }

            lblServerStatus.Text = statusText;
            lblServerStatus.ForeColor = color;

            // Отображаем дополнительное сообщение от сервера, если оно есть
            if (!string.IsNullOrEmpty(statusInfo.Message))
            {
                // Every status event that carries a message raises a 5-second balloon, including a
                // message identical to the previous one.
                if (lblServerMessage != null)
                {
                    lblServerMessage.Text = statusInfo.Message;
                    lblServerMessage.Visible = true;
                }
                ShowNotifyIconInfoBalloon(5000, "Сообщение от сервера", statusInfo.Message, ToolTipIcon.Warning);
            }
            else
            {
                if (lblServerMessage != null)
                {
                    lblServerMessage.Text = "";
                    lblServerMessage.Visible = false;
                }
            }

            RefreshTrayIconAndNotificationsUi();
        }

        /// <summary>
        /// Colours the analyzer label: lime green when connected, red when disconnected, and grey
        /// for Unknown and any other value.
        /// </summary>
        private void UpdateAnalyzerStatusDisplay(PointcareWorkflowService.AnalyzerConnectionStatus status)
        {
            if (lblAnalyzerStatus == null) return;

            Color color;
            string statusText;

            switch (status)
            {
                case PointcareWorkflowService.AnalyzerConnectionStatus.Online:
                    color = Color.LimeGreen;
                    statusText = "Анализатор: Подключено";
                    break;
                case PointcareWorkflowService.AnalyzerConnectionStatus.Offline:
                    color = Color.Red;
                    statusText = "Анализатор: Не подключено";
                    break;
                case PointcareWorkflowService.AnalyzerConnectionStatus.Unknown:
                default:
                    color = Color.Gray;
                    statusText = "Анализатор: Неизвестно";
                    break;
            }

            lblAnalyzerStatus.Text = statusText;
            lblAnalyzerStatus.ForeColor = color;
        }

        /// <summary>
        /// The body is empty, so this event leaves no trace in the form. The reporting of workflow
        /// errors shown here is done by WorkflowService_ErrorOccurredWithContext.
        /// </summary>
        private void WorkflowService_ErrorOccurred(object sender, Exception ex)
        {
        }
        
        /// <summary>
        /// Walks the exception chain recursively. It returns true if any exception in the chain is
        /// one of the listed network, timeout or authorization types, or a task cancellation
        /// wrapping a timeout; the error code, tested at every level, also counts. A null exception
        /// ends the walk with false.
        /// </summary>
        private bool IsConnectionError(Exception ex, string errorCode)
        {
            if (ex == null) return false;
            
            // Проверяем тип исключения - если это ошибка соединения, показываем как уведомление
            if (ex is System.Net.Http.HttpRequestException) return true;
            if (ex is System.TimeoutException) return true;
            if (ex is System.Net.Sockets.SocketException) return true;
            if (ex is System.Net.WebException) return true;
            if (ex is UnauthorizedAccessException) return true;
            // TaskCanceledException часто возникает при таймаутах
            if (ex is System.Threading.Tasks.TaskCanceledException tce && tce.InnerException is System.TimeoutException) return true;
            
            // Проверяем код ошибки - SACErr* и CACErr* относятся к проблемам соединения
            if (!string.IsNullOrEmpty(errorCode))
            {
                // Prefix and exact matches: "SACErr004" and "CWSErr002" count, but "CWSErr001"
                // does not.
                if (errorCode.StartsWith("SACErr")) return true; // Сервер недоступен
                if (errorCode.StartsWith("CACErr")) return true; // Анализатор недоступен
                if (errorCode == "CASErr001") return true; // Ошибка соединения с анализатором
                if (errorCode == "CWSErr002") return true; // Ошибка подключения к серверу
            }
            
            // Проверяем внутреннее исключение
            if (ex.InnerException != null)
                return IsConnectionError(ex.InnerException, errorCode);
            
            return false;
        }
        
        /// <summary>
        /// Picks a short balloon text. It looks one level down and uses the inner exception if that
        /// is one of the five connection types, then checks authorization, timeout, server and
        /// analyzer in that order before falling back to a generic text. Type tests come before
        /// code tests, so a SocketException with code "SACErr001" is reported as a server error.
        /// </summary>
        private string GetConnectionErrorBalloonText(Exception ex, string errorCode)
        {
            // Получаем внутреннее исключение для более точного определения типа
            var actualEx = ex;
            if (ex != null && ex.InnerException != null)
            {
                if (ex.InnerException is System.Net.Http.HttpRequestException ||
                    ex.InnerException is System.TimeoutException ||
                    ex.InnerException is System.Net.Sockets.SocketException ||
                    ex.InnerException is System.Net.WebException ||
                    ex.InnerException is UnauthorizedAccessException)
                {
                    actualEx = ex.InnerException;
                }
            }
            
            // Определяем тип ошибки соединения для краткого сообщения
            if (actualEx is UnauthorizedAccessException)
                return "Ошибка авторизации на сервере";
            
            // A TaskCanceledException counts as a timeout only when it is itself the exception
            // being tested and wraps a timeout, because the unwrapping above does not take it.
            if (actualEx is System.TimeoutException || 
                (actualEx is System.Threading.Tasks.TaskCanceledException && actualEx.InnerException is System.TimeoutException))
                return "Таймаут соединения";
            
            // errorCode == "CWSErr002" also works when the code is null, so it needs no
            // IsNullOrEmpty guard.
            if (actualEx is System.Net.Http.HttpRequestException || 
                (!string.IsNullOrEmpty(errorCode) && errorCode.StartsWith("SACErr")) ||
                errorCode == "CWSErr002")
                return "Ошибка соединения с сервером";
            
            if (actualEx is System.Net.Sockets.SocketException || 
                (!string.IsNullOrEmpty(errorCode) && (errorCode.StartsWith("CACErr") || errorCode == "CASErr001")))
                return "Ошибка соединения с анализатором";
            
            // Reached when IsConnectionError matched deeper than one level: an
            // HttpRequestException two levels down with no code ends here.
            return "Ошибка соединения";
        }

        /// <summary>
        /// Builds three outputs from one error. The balloon is short for connection errors and
        /// carries the full message otherwise; the error-log entry includes the server and analyzer
        /// endpoints; and one line goes to the log box.
        /// </summary>
        private void WorkflowService_ErrorOccurredWithContext(object sender, (Exception Exception, PointcareWorkflowService.ErrorContext Context) args)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_ErrorOccurredWithContext(sender, args)));
                return;
            }

            var (ex, context) = args;
            var message = ex.Message;
            if (context != null && !string.IsNullOrEmpty(context.ErrorCode))
            {
                // The code is prefixed only once: a message that already contains "[CODE]" is left
                // as it is. Only the balloon uses this prefixed text; the log entries use
                // ex.Message and pass the code separately.
                if (!message.Contains($"[{context.ErrorCode}]"))
                {
                    message = $"[{context.ErrorCode}] {message}";
                }
            }
            
            // Проверяем тип ошибки - если это ошибка соединения, показываем как уведомление
            bool isConnectionError = IsConnectionError(ex, context?.ErrorCode);
            
            // Формируем краткое сообщение для уведомления
            string balloonText;
            if (isConnectionError)
            {
                balloonText = GetConnectionErrorBalloonText(ex, context?.ErrorCode);
            }
            else
            {
                // Обычная ошибка - используем сообщение исключения с префиксом
                balloonText = $"Ошибка: {message}";
            }
            
            // Every error raised through this event produces a balloon, whether or not it is a
            // connection error.
            ShowNotifyIconInfoBalloon(5000, "MNCHIP Pointcare", balloonText, ToolTipIcon.Warning);

            // Формируем сообщение для лога
            var logMessage = $"Ошибка: {ex.Message}";
            
            // Извлекаем host и port из ServerBaseUrl
            string serverHost = null;
            int? serverPort = null;
            
            if (!string.IsNullOrEmpty(_config.ServerBaseUrl))
            {
                try
                {
                    var uri = new Uri(_config.ServerBaseUrl);
                    serverHost = uri.Host;
                    if (uri.Port > 0)
                    {
                        serverPort = uri.Port;
                    }
                    else
                    {
                        // Используем порт по умолчанию для схемы
                        serverPort = uri.Scheme == "https" ? 443 : 80;
                    }
                }
                catch
                {
                    // Если не удалось распарсить, оставляем null
                }
            }
            
            // Получаем порт анализатора из конфигурации
            string analyzerIp = null; // Не используется, т.к. анализатор подключается к нам
            // The listen port is logged as the analyzer port only when it is positive. No analyzer
            // IP is logged.
            int? analyzerPort = _config.PointcareListenPort > 0 
                ? _config.PointcareListenPort 
                : (int?)null;
            
            // Логируем с подробной информацией о сервере
            _errorLogger?.LogError(
                logMessage, 
                ex, 
                context?.ErrorCode,
                context?.Uuid,
                context?.UritId,
                serverHost,
                serverPort,
                analyzerIp,
                analyzerPort,
                context?.Hl7Message);
            // The log-box line uses the exception message without the code prefix.
            AddLog($"ОШИБКА: {ex.Message}");
        }

        /// <summary>
        /// Reports a failed pending-orders fetch in four places: the error log under QRFErr001, the
        /// server message label, a 5-second balloon and the log box. The server is named by the
        /// host part of ServerBaseUrl, without scheme, port or path; an empty or unparseable URL
        /// keeps the generic word "сервер".
        /// </summary>
        private void ShowGetPendingError(string errorMessage)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ShowGetPendingError(errorMessage)));
                return;
            }

            // Извлекаем hostname из ServerBaseUrl
            var serverName = "сервер";
            if (!string.IsNullOrEmpty(_config?.ServerBaseUrl))
            {
                try
                {
                    var uri = new Uri(_config.ServerBaseUrl);
                    serverName = uri.Host;
                }
                catch
                {
                    // Если не удалось распарсить, используем дефолтное значение
                }
            }

            // Формируем сообщение
            var balloonText = $"Сбой при получении заданий с сервера ({serverName}): {errorMessage}";

            // Логируем ошибку с кодом
            _errorLogger?.LogError(balloonText, null, "QRFErr001");

            // Отображаем сообщение (в label и в баллоне)
            if (lblServerMessage != null)
            {
                lblServerMessage.Text = balloonText;
                lblServerMessage.Visible = true;
            }
            
            ShowNotifyIconInfoBalloon(5000, "MNCHIP Pointcare", balloonText, ToolTipIcon.Warning);
            AddLog(balloonText);
        }

        /// <summary>
        /// Entry point to AddLog for callbacks that may run off the UI thread. The message is
        /// posted there and not awaited.
        /// </summary>
        private void LogToUi(string message)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => LogToUi(message)));
                return;
            }

            AddLog(message);
        }

        /// <summary>
        /// Each entry gets a local timestamp and a trailing CRLF. When the box then holds more than
        /// MaxLogLines lines, only the last MaxLogLines are kept, and the caret moves to the end so
        /// the newest entry is visible.
        /// </summary>
        private void AddLog(string message)
        {
            if (txtLog != null)
            {
                var logMessage = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}\r\n";
                txtLog.AppendText(logMessage);

                // Ограничиваем размер лога
                var lines = txtLog.Lines;
                if (lines.Length > MaxLogLines)
                {
                    var startIndex = lines.Length - MaxLogLines;
                    var newLines = new string[MaxLogLines];
                    Array.Copy(lines, startIndex, newLines, 0, MaxLogLines);
                    // Assigning Lines replaces the box's whole text, so this runs only when
                    // trimming is needed.
                    txtLog.Lines = newLines;
                }

                // Scrolling is re-applied after a possible trim, because replacing the text resets
                // the position.
                txtLog.SelectionStart = txtLog.Text.Length;
                txtLog.ScrollToCaret();
            }
        }

        /// <summary>
        /// Closing the window by the user only hides it to the tray. A real shutdown happens after
        /// "Выход" has set _isClosing, or when Windows shuts down, the user logs off or another
        /// closer (task manager, Application.Exit) ends the program.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Если окно закрывает пользователь не через "Выход" из трея, сворачиваем в трей
            if (!_isClosing && e.CloseReason == CloseReason.UserClosing)
            {
                // The cancelled close leaves the workflow and polling running while the window is
                // hidden.
                e.Cancel = true;
                Hide();
                // A 2-second balloon tells the user the program keeps running in the background.
                ShowNotifyIconInfoBalloon(2000, "MNCHIP Pointcare", "Приложение продолжает работать в фоновом режиме", ToolTipIcon.Info);
                return;
            }

            // Полное закрытие приложения
            _workflowService?.Stop();

            // Polling is disposed after the workflow has stopped; the tray icons follow, and the
            // database manager comes last, after the objects built on it.
            _notificationPolling?.Dispose();
            _notificationPolling = null;

            // Releasing the icon fields here leaves the tray helpers with nothing to update if any
            // call still arrives.
            _notifyIcon?.Dispose();
            _notifyIcon = null;
            _trayDynamicIcon?.Dispose();
            _trayDynamicIcon = null;

            // Закрываем соединения
            _databaseManager?.Dispose();
        }
    }
}
