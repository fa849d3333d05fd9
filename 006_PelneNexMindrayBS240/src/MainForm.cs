/*
 * Builds the desktop main window of an analyzer gateway. It loads the configuration, or creates it
 * on first run, opens the local database, and connects a server API client, an order queue, a TCP
 * analyzer server and a workflow service, plus a tray icon and a notification poller. Orders flow
 * from the server through the queue to the analyzer server, whose callbacks mark them sent or
 * rejected. Events from worker threads are moved onto the UI thread before they touch the log, the
 * labels or the tray. InitializeComponents must run before the tray icon and poller are built, and
 * Settings tears these down and repeats that sequence.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using PelneNex.MindrayBS240.Configuration;
using PelneNex.MindrayBS240.Clients;
using PelneNex.MindrayBS240.Communication;
using PelneNex.MindrayBS240.Hl7;
using PelneNex.Core.Configuration;
using PelneNex.Core.Data;
using PelneNex.MindrayBS240.Core.Logging;
using PelneNex.Core.Logging;
using PelneNex.MindrayBS240.Data;
using PelneNex.PointcareV3.Data;
using PelneNex.MindrayBS240.Services;
using PelneNex.MindrayBC60R.Constants;
using System.Text;
using System.Threading.Tasks;
using System.IO;
using NotificationsData = PelneNex.ClientNotifications.Data;
using NotificationsServices = PelneNex.ClientNotifications.Services;
using NotificationsLogging = PelneNex.ClientNotifications.Logging;
using NotificationsTray = PelneNex.ClientNotifications.Tray;

namespace PelneNex.MindrayBS240
{
    /// <summary>
    /// Главное окно приложения Mindray BS-240
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// The name appears in the window title, every message box caption, the first line of the
        /// tray tooltip and the title of most balloons; ApplicationTrayBaseName re-exports it as a
        /// public constant.
        /// </summary>
        private const string APPLICATION_NAME = "Mindray BS-240";
        /// <summary>Версия из сборки (AssemblyVersion) — одна строка с заголовком окна.</summary>
        public static readonly string ApplicationVersion =
            System.Reflection.Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "2.2.8";
        public const string ApplicationTrayBaseName = APPLICATION_NAME;
        /// <summary>
        /// AddLog cuts the log box back to this many newest lines after each append.
        /// </summary>
        private const int MaxLogLines = 200; // Максимальное количество строк в логе
        
        /// <summary>
        /// Stays null only when loading fails, and in that case the constructor disposes the form,
        /// which is why several handlers dereference it with the null-forgiving operator.
        /// </summary>
        private MindrayBS240Configuration? _config;
        /// <summary>
        /// Created in InitializeComponents and replaced there with a new instance after each
        /// confirmed settings change.
        /// </summary>
        private ServerApiClient _serverClient;
        private MindrayBS240AnalyzerServer _analyzerServer;
        private OrderQueueManager _orderQueue;
        private MindrayBS240WorkflowService? _workflowService;
        private ErrorLogger _errorLogger;
        private AnalyzerHl7TrafficLogger? _analyzerTrafficLogger;
        private NotifyIcon? _notifyIcon;
        private bool _isClosing = false;
        /// <summary>
        /// The manager and the three repositories are assigned only when opening the database
        /// succeeds, so on a first start with a failing database they stay null.
        /// </summary>
        private MindrayBS240DatabaseManager? _databaseManager;
        private IOrderRepository? _orderRepository;
        private IAnalysisResultRepository? _analysisResultRepository;
        private MindrayBS240ResultRepository? _resultRepository;
        /// <summary>
        /// Rebuilt together in the constructor and after Settings. The repository shares
        /// _databaseManager, and the log forwards warnings and errors to whatever _errorLogger is
        /// current when it is called.
        /// </summary>
        private NotificationsData.ClientNotificationRepository? _clientNotificationRepository;
        private NotificationsServices.ClientNotificationPollingService? _notificationPolling;
        private NotificationsLogging.DelegateClientNotificationLog? _notificationLog;

        // UI элементы
        private Label lblServerStatus;
        private Label lblServerMessage;
        private Label lblAnalyzerStatus;
        private Label lblQueueInfo;
        private TextBox txtLog;
        private Button btnSettings;
        private Button btnStart;
        private Button btnStop;
        private Button btnViewDatabase;
        private Button btnNotifications;
        private Button btnRequestOrders;
        private ContextMenuStrip? _trayMenu;
        /// <summary>
        /// _trayDynamicIcon is the icon now shown in the tray. The two rendered fields record the
        /// server status and unread flag it was drawn for, so RefreshTrayIconAndNotificationsUi
        /// redraws only when one of them changes; a null rendered status means nothing has been
        /// drawn yet.
        /// </summary>
        private Icon? _trayDynamicIcon;
        private NotificationsTray.ClientNotificationTrayServerStatus? _trayIconRenderedTrayStatus;
        private bool _trayIconRenderedHasUnread;
        /// <summary>
        /// Idle colours follow the system palette; the unread pair is a pale yellow background with
        /// orange-brown text.
        /// </summary>
        private static readonly Color NotificationButtonIdleBack = SystemColors.Control;
        private static readonly Color NotificationButtonIdleFore = SystemColors.ControlText;
        private static readonly Color NotificationButtonUnreadBack = Color.FromArgb(255, 248, 210);
        private static readonly Color NotificationButtonUnreadFore = Color.FromArgb(180, 85, 0);
        /// <summary>
        /// Stays Unknown until the first server status event. UpdateServerStatusDisplay maps the
        /// workflow status onto it, and the tray icon and tooltip are drawn from it.
        /// </summary>
        private NotificationsTray.ClientNotificationTrayServerStatus _trayServerConnectionStatus =
            NotificationsTray.ClientNotificationTrayServerStatus.Unknown;

        /// <summary>
        /// The order of steps matters. The controls exist before any handler can log. On first run
        /// the configuration file is written before InitializeComponents loads it back. The tray
        /// icon is made before the notification poller, which receives it. The poller is only built
        /// here; it starts with the workflow in MainForm_Load or through the Start button.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            InitializeUI();
            
            if (!MindrayBS240ConfigurationManager.ConfigFileExists())
            {
                if (!ShowInitialSettings())
                {
                    // An Application.Exit made before the message loop would not end that loop:
                    // the form disposes itself, so Program starts none. The return is needed so
                    // that the rest of the constructor does not build services without a
                    // configuration.
                    Dispose();
                    return;
                }
            }
            
            InitializeComponents();
            // The configuration did not load (InitializeComponents showed why): the start ends as
            // above.
            if (_config == null)
            {
                Dispose();
                return;
            }
            InitializeNotifyIcon();
            _notificationLog = new NotificationsLogging.DelegateClientNotificationLog(
                m => _errorLogger?.LogWarning(m),
                (m, ex, c) => _errorLogger?.LogError(m, ex, c));
            _clientNotificationRepository = new NotificationsData.ClientNotificationRepository(
                _databaseManager!, "mindraybs240");
            // RefreshTrayIconAndNotificationsUi is handed over as a callback; because it marshals
            // itself to the UI thread, the poller may call it from any thread.
            _notificationPolling = new NotificationsServices.ClientNotificationPollingService(
                _config!,
                _serverClient.CreateNotificationTransport(),
                _clientNotificationRepository,
                _notificationLog,
                this,
                _notifyIcon,
                () => ApplicationVersion,
                AddLog,
                RefreshTrayIconAndNotificationsUi);
            // UpdateUI sets the buttons from config validity and running state. The tray refresh
            // then draws the first status icon, replacing the stock icon set in
            // InitializeNotifyIcon.
            UpdateUI();
            RefreshTrayIconAndNotificationsUi();
        }
        
        /// <summary>
        /// The controls sit at fixed pixel coordinates from InitializeUI, and the fixed border with
        /// no maximize box keeps the 800 by 600 window at that layout.
        /// </summary>
        private void InitializeComponent()
        {
            Text = $"Mindray BS-240 v{ApplicationVersion}";
            Size = new Size(800, 600);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            FormClosing += MainForm_FormClosing;
            // Under Mono, Load comes while the handle is still being made, and until then InvokeRequired
            // is false on every thread: the autostart is posted, so the threads it starts find the handle.
            Load += (s, e) => BeginInvoke(new EventHandler(MainForm_Load), s, e);
        }
        
        /// <summary>
        /// Обработчик загрузки формы - автоматически запускает рабочий процесс
        /// </summary>
        private void MainForm_Load(object? sender, EventArgs e)
        {
            // The workflow starts automatically on load only if it was created, is not already
            // running and the settings are valid (invalid ones keep the Start button disabled too).
            // An autostart failure is logged but does not block the window.
            if (_workflowService != null && !_workflowService.IsRunning && new MindrayBS240ConfigValidator(_config!).Validate().IsValid)
            {
                try
                {
                    _workflowService.Start();
                    // The notification poller starts with the workflow here, in BtnStart_Click and
                    // after Settings, and it is stopped or disposed along with the workflow.
                    _notificationPolling?.Start();
                    UpdateUI();
                    AddLog("Рабочий процесс запущен автоматически");
                }
                catch (Exception ex)
                {
                    // Logged with code MFErr001, the same code BtnStart_Click uses. No message box
                    // is shown during autostart.
                    _errorLogger?.LogError($"Ошибка автозапуска: {ex.Message}", ex, "MFErr001");
                }
            }
        }

        /// <summary>
        /// Lays the controls out top to bottom from y = 20, adding 30 pixels per status line and 10
        /// more after the queue label. The log box therefore starts at y = 150, and the button row
        /// sits at 150 + 360 = 510.
        /// </summary>
        private void InitializeUI()
        {
            int y = 20;
            int lineHeight = 30;
            
            // Статус серверной части
            lblServerStatus = new Label
            {
                Text = "Серверная часть: Не подключено",
                Location = new Point(20, y),
                Size = new Size(400, 20),
                ForeColor = Color.Gray
            };
            Controls.Add(lblServerStatus);
            y += lineHeight;
            
            // Сообщение от сервера
            lblServerMessage = new Label
            {
                Text = "",
                Location = new Point(20, y),
                Size = new Size(600, 20),
                ForeColor = Color.Orange,
                Visible = false
            };
            // Stays hidden until a server status event or a pending-orders failure gives it text.
            Controls.Add(lblServerMessage);
            y += lineHeight;
            
            // Статус анализатора
            lblAnalyzerStatus = new Label
            {
                Text = "Анализатор: Неизвестно",
                Location = new Point(20, y),
                Size = new Size(400, 20),
                ForeColor = Color.Gray
            };
            Controls.Add(lblAnalyzerStatus);
            y += lineHeight;
            
            // Информация об очереди
            lblQueueInfo = new Label
            {
                Text = "Очередь: 0 заданий",
                Location = new Point(20, y),
                Size = new Size(400, 20)
            };
            Controls.Add(lblQueueInfo);
            y += lineHeight + 10;
            
            // Журнал
            txtLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(20, y),
                Size = new Size(740, 350),
                Font = new Font("Consolas", 9F)
            };
            Controls.Add(txtLog);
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
            
            // Start, Stop and Request orders begin disabled; UpdateUI enables them once the
            // configuration and workflow state are known.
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

            // Flat style with UseVisualStyleBackColor off lets the BackColor set by
            // RefreshNotificationButtonCounts show. The button is wider than the others so the
            // caption can carry the unread count.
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
            
            btnRequestOrders = new Button
            {
                Text = "Запросить задания",
                Location = new Point(625, y),
                Size = new Size(120, 30),
                Enabled = false
            };
            btnRequestOrders.Click += BtnRequestOrders_Click;
            Controls.Add(btnRequestOrders);

        }

        private void BtnNotifications_Click(object? sender, EventArgs e)
        {
            _notificationPolling?.ShowHistory();
            // The refresh re-reads the unread count, so the button and tray show any change made
            // while the history was open.
            RefreshTrayIconAndNotificationsUi();
        }

        /// <summary>
        /// Redraws the tray icon, the tooltip and the Notifications button from the repository's
        /// unread count and _trayServerConnectionStatus. Called off the UI thread, it posts itself
        /// and returns. Without a tray icon it does nothing, and that includes leaving the button
        /// as it is.
        /// </summary>
        private void RefreshTrayIconAndNotificationsUi()
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action(RefreshTrayIconAndNotificationsUi));
                return;
            }

            if (_notifyIcon == null)
                return;

            RefreshNotificationButtonCounts();

            // A failing count query is treated as zero unread, so the icon and tooltip fall back
            // to their plain form and nothing is thrown into the caller.
            var unread = 0;
            try
            {
                if (_clientNotificationRepository != null)
                    unread = _clientNotificationRepository.CountPendingVisualUnread();
            }
            catch
            {
                unread = 0;
            }

            var hasUnread = unread > 0;
            var status = _trayServerConnectionStatus;

            // Redraws only when no icon exists yet or the server status or the has-unread flag
            // changed. Going from 2 to 3 unread keeps the icon, and only the tooltip count
            // changes.
            if (_trayDynamicIcon == null ||
                _trayIconRenderedTrayStatus != status ||
                _trayIconRenderedHasUnread != hasUnread)
            {
                try
                {
                    // The new icon is created before the old one is disposed, so the tray never
                    // points at a disposed icon. The rendered fields change only after success, so
                    // a failed render is tried again on the next call.
                    var newIcon = NotificationsTray.ClientNotificationTrayIconRenderer.CreateTrayIcon(status, hasUnread);
                    _trayDynamicIcon?.Dispose();
                    _trayDynamicIcon = newIcon;
                    _notifyIcon.Icon = _trayDynamicIcon;
                    _trayIconRenderedTrayStatus = status;
                    _trayIconRenderedHasUnread = hasUnread;
                }
                catch
                {
                    // After a failed render the previous icon stays if there is one; the stock
                    // application icon is set only when nothing was drawn before.
                    if (_trayDynamicIcon == null)
                        _notifyIcon.Icon = SystemIcons.Application;
                }
            }

            var serverLine = status switch
            {
                NotificationsTray.ClientNotificationTrayServerStatus.Online => "Сервер: онлайн",
                NotificationsTray.ClientNotificationTrayServerStatus.Offline => "Сервер: офлайн",
                _ => "Сервер: неизвестно"
            };
            // With 3 unread the tip has three lines: the name, the server line and the count. A
            // tip over 120 characters keeps its first 117 and gets an ellipsis, 118 characters in
            // all.
            var tip = unread > 0
                ? $"{APPLICATION_NAME}\n{serverLine}\nУведомлений: {unread}"
                : $"{APPLICATION_NAME}\n{serverLine}";
            if (tip.Length > 120)
                tip = tip.Substring(0, 117) + "…";
            _notifyIcon.Text = tip;
        }

        /// <summary>Кнопка «Уведомления»: число непрочитанных и выделение цветом.</summary>
        private void RefreshNotificationButtonCounts()
        {
            // Queries the count itself instead of taking it from the caller. A query failure
            // resets the button to its idle caption and colours, exactly as zero unread would.
            if (btnNotifications == null || _clientNotificationRepository == null)
                return;

            try
            {
                var unread = _clientNotificationRepository.CountPendingVisualUnread();
                if (unread > 0)
                {
                    btnNotifications.Text = $"Уведомления ({unread})";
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
                btnNotifications.Text = "Уведомления";
                btnNotifications.BackColor = NotificationButtonIdleBack;
                btnNotifications.ForeColor = NotificationButtonIdleFore;
            }
        }
        
        /// <summary>
        /// Shows the first-run dialog over a default configuration. The file is written only on OK;
        /// cancelling returns false without writing, so the next start shows this dialog again.
        /// </summary>
        private bool ShowInitialSettings()
        {
            var config = new MindrayBS240Configuration();
            using (var settingsForm = new SettingsForm(config, isFirstRun: true))
            {
                if (settingsForm.ShowDialog() == DialogResult.OK)
                {
                    var newConfig = settingsForm.GetConfiguration();
                    MindrayBS240ConfigurationManager.SaveConfiguration(newConfig);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Loads the configuration and builds every service from it. Runs from the constructor and
        /// again after each confirmed Settings dialog. Each call replaces the loggers, clients,
        /// queue, analyzer server and workflow service, and also the database objects when opening
        /// them succeeds. On a missing or unreadable configuration it returns early with _config
        /// null, which the constructor checks.
        /// </summary>
        private void InitializeComponents()
        {
            try
            {
                _config = MindrayBS240ConfigurationManager.LoadConfiguration();
            }
            catch (Exception)
            {
                // A file that cannot be read or parsed has failed to load as well.
                _config = null;
            }
            if (_config == null)
            {
                // A temporary logger with a placeholder equipment id and a 90-day retention
                // records the failure, because the configured logger needs values from the
                // configuration.
                var logger = new ErrorLogger("UNKNOWN", "logs", 90, "mindraybs240");
                logger.LogError("Ошибка загрузки конфигурации", new Exception("Конфигурация не найдена или повреждена"));
                MessageBox.Show(this, "Ошибка загрузки конфигурации", $"{APPLICATION_NAME} - Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                Application.Exit();
                return;
            }
            
            _errorLogger = new ErrorLogger(_config.EquipmentId ?? "UNKNOWN", "logs", _config.LogRetentionDays, "mindraybs240");
            // Any traffic logger from an earlier call is disposed before a new one is made from
            // the current settings; the new one is null when traffic logging is off.
            _analyzerTrafficLogger?.Dispose();
            _analyzerTrafficLogger = CreateAnalyzerTrafficLogger();
            
            try
            {
                // An empty path falls back to a file under a data folder. A relative path is
                // resolved against the application base directory rather than the working
                // directory, so "data/x.db" ends up inside the install folder.
                string dbPath = _config.DatabasePath;
                if (string.IsNullOrEmpty(dbPath))
                {
                    // Если DatabasePath не указан, используем путь по умолчанию
                    dbPath = "data/c10client.db";
                }
                if (!Path.IsPathRooted(dbPath))
                {
                    dbPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dbPath);
                }
                
                // The schema is initialized before any repository is built on the manager; all
                // three repositories share it, and the result repository wraps the analysis-result
                // one.
                _databaseManager = new MindrayBS240DatabaseManager(dbPath);
                _databaseManager.InitializeDatabase();
                _orderRepository = new OrderRepository(_databaseManager);
                _analysisResultRepository = new AnalysisResultRepository(_databaseManager);
                _resultRepository = new MindrayBS240ResultRepository(_analysisResultRepository, _databaseManager);
            }
            catch (Exception dbEx)
            {
                // A database failure is reported but does not stop startup. The window still
                // opens, and View database warns instead of opening while the repositories are
                // unset.
                var errorMsg = "Ошибка инициализации базы данных: " + dbEx.Message;
                _errorLogger.LogError(errorMsg, dbEx);
                MessageBox.Show(this, errorMsg,
                    $"{APPLICATION_NAME} - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }

            _serverClient = new ServerApiClient(_config);
            _orderQueue = new OrderQueueManager(_orderRepository, _errorLogger);
            
            // Получение заданий с сервера и получение с локального хранилища
            Func<Task<List<Models.RequestPost>>> getPendingOrders = async () =>
            {
                // Получаем с сервера
                var serverResponse = await _serverClient.GetPendingOrdersAsync();
                // This is the fetch the analyzer server calls. It asks the server, stores new
                // orders locally, and then always answers from the queue's new local orders, so
                // the analyzer still gets queued work when the server fails. A null response takes
                // neither branch and returns only the local list. A failed response goes to
                // ShowGetPendingError, which copes with being called off the UI thread.
                var serverOrders = serverResponse?.Data ?? new List<Models.RequestPost>();
                
                // Если получение завершилось с ошибкой — только сообщение
                if (serverResponse != null && !serverResponse.IsSuccess)
                {
                    // Мягкое сообщение об ошибке — подставляем текст с сервера (в т.ч. «Неизвестная ошибка»)
                    ShowGetPendingError(serverResponse.Message ?? "Неизвестная ошибка");
                }
                // Если задания с сервера получены успешно, сохраняем их в базу
                else if (serverResponse != null && serverResponse.IsSuccess && serverOrders != null && serverOrders.Count > 0)
                {
                    // Сохраняем новые задания в базу данных (если их еще нет)
                    try
                    {
                        // Orders are matched on UritId, so an order the server sends again is not
                        // queued twice. A failure stops the loop at that order, and the orders
                        // added before it stay in the queue.
                        foreach (var order in serverOrders)
                        {
                            // Проверяем, есть ли задание уже в базе
                            if (!_orderQueue.ContainsOrder(order.UritId))
                            {
                                await _orderQueue.AddOrderAsync(order);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // The error is logged and swallowed so the local list is still returned to
                        // the analyzer.
                        _errorLogger?.LogError($"Ошибка сохранения заданий при получении pending: {ex.Message}", ex);
                        // Продолжаем, даже если сохранение не удалось
                    }
                }
                
                // Получаем новые задания из локального хранилища
                var localOrders = _orderQueue.GetNewOrders();
                
                return localOrders;
            };
            
            // The analyzer server gets two order sources: the full fetch above and a local-only
            // read of new orders. The last two callbacks mark an order sent, or mark it as an
            // error with a note that the device rejected it in its DSR acknowledgement.
            _analyzerServer = new MindrayBS240AnalyzerServer(
                _config,
                getPendingOrders,
                () => _orderQueue.GetNewOrders(),
                uritId => _orderQueue.UpdateOrderStatusAsync(uritId, OrderQueueManager.STATUS_SENT),
                uritId => _orderQueue.UpdateOrderStatusAsync(uritId, OrderQueueManager.STATUS_ERROR, "Отклонено прибором (DSR ACK)"),
                _analyzerTrafficLogger
            );

            // The workflow service drives the server client, the analyzer server and the queue;
            // this form only starts and stops it and listens to its events.
            _workflowService = new MindrayBS240WorkflowService(
                _config,
                _serverClient,
                _analyzerServer,
                _orderQueue,
                _resultRepository
            );
            
            // Подключаем лог сервиса анализатора и сервера в GUI
            OmlDsrParser.Log = LogToUi;
            // OmlDsrParser.Log is static, so each call replaces the previous sink. Both sinks go
            // through LogToUi, which marshals to the UI thread, so they may log from any thread.
            _analyzerServer.OnLog = LogToUi;
            if (_analyzerTrafficLogger != null)
                AddLog($"Лог HL7 с анализатором: {_analyzerTrafficLogger.GetTodayLogFilePath()}");

            // Подключаем обработчики событий
            _analyzerServer.ConnectionAccepted += AnalyzerServer_ConnectionAccepted;
            _analyzerServer.MessageReceived += AnalyzerServer_MessageReceived;
            
            // Status and statistics events feed the journal and the queue label; the analyzer and
            // server status events feed the status labels and the tray icon.
            _workflowService.StatusChanged += WorkflowService_StatusChanged;
            _workflowService.StatisticsChanged += WorkflowService_StatisticsChanged;
            _workflowService.ErrorOccurred += WorkflowService_ErrorOccurred;
            _workflowService.ErrorOccurredWithContext += WorkflowService_ErrorOccurredWithContext;
            _workflowService.AnalyzerStatusChanged += WorkflowService_AnalyzerStatusChanged;
            _workflowService.ServerStatusChanged += WorkflowService_ServerStatusChanged;

            // Валидация конфигурации
            var validator = new MindrayBS240ConfigValidator(_config);
            var validationResult = validator.Validate();
            // Invalid settings only bring up a warning with each error on its own line after a
            // dash. The services stay built, and UpdateUI keeps Start disabled until the settings
            // pass.
            if (!validationResult.IsValid)
            {
                MessageBox.Show(
                    this,
                    $"Ошибки в конфигурации:\n- {string.Join("\n- ", validationResult.Errors)}",
                    $"{APPLICATION_NAME} - Ошибка конфигурации", 
                    MessageBoxButtons.OK, 
                    MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Creates the tray icon with a stock icon and a three-item menu: show the window, open the
        /// notification history, and exit. Exit sets _isClosing before Application.Exit so
        /// FormClosing takes the shutdown branch instead of hiding the window. Double-clicking the
        /// icon also restores the window.
        /// </summary>
        private void InitializeNotifyIcon()
        {
            _trayMenu = new ContextMenuStrip();
            _trayMenu.Items.Add("Показать", null, (s, e) => { Show(); WindowState = FormWindowState.Normal; });
            _trayMenu.Items.Add("Уведомления…", null, (s, e) => _notificationPolling?.ShowHistory());
            _trayMenu.Items.Add("Выход", null, (s, e) => { _isClosing = true; Application.Exit(); });

            _notifyIcon = new NotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = APPLICATION_NAME,
                ContextMenuStrip = _trayMenu,
                Visible = true
            };
            _notifyIcon.DoubleClick += (s, e) =>
            {
                Show();
                WindowState = FormWindowState.Normal;
            };
        }

        /// <summary>
        /// All balloons go through here. With no tray icon, as between disposal and rebuilding, the
        /// balloon is dropped silently.
        /// </summary>
        private void ShowNotifyIconInfoBalloon(int timeoutMs, string title, string body, ToolTipIcon icon)
        {
            if (_notifyIcon == null)
                return;
            _notificationPolling?.ClearNotificationBalloonClickTarget();
            _notifyIcon.ShowBalloonTip(timeoutMs, title, body, icon);
        }

        /// <summary>
        /// Validates the configuration again on every call. Start needs valid settings and a
        /// stopped workflow, while Stop and Request orders need a running one. At most one of Start
        /// and Stop is therefore on, and with invalid settings and a stopped workflow both are off.
        /// </summary>
        private void UpdateUI()
        {
            var validator = new MindrayBS240ConfigValidator(_config);
            var validationResult = validator.Validate();
            var isValid = validationResult.IsValid;
            
            btnStart.Enabled = isValid && !_workflowService!.IsRunning;
            btnStop.Enabled = _workflowService!.IsRunning;
            btnRequestOrders.Enabled = _workflowService != null && _workflowService.IsRunning;
        }

        /// <summary>
        /// Applies new settings by rebuilding rather than patching. It saves, stops the workflow if
        /// it runs, disposes the poller and the tray objects, rebuilds the services through
        /// InitializeComponents, recreates the tray and poller, and restarts if the workflow was
        /// running. Cancelling the dialog changes nothing.
        /// </summary>
        private void BtnSettings_Click(object? sender, EventArgs e)
        {
            using (var settingsForm = new SettingsForm(_config!, isFirstRun: false))
            {
                if (settingsForm.ShowDialog() == DialogResult.OK)
                {
                    var newConfig = settingsForm.GetConfiguration();
                    MindrayBS240ConfigurationManager.SaveConfiguration(newConfig);
                    _config = newConfig;
                    
                    // The running state is read from the old workflow before InitializeComponents
                    // replaces it; the restart below runs on the new instance.
                    var wasRunning = _workflowService?.IsRunning ?? false;
                    if (wasRunning)
                    {
                        _workflowService!.Stop();
                    }
                    
                    // The poller was given the current tray icon, so it is disposed before that
                    // icon and rebuilt only after the new icon exists.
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

                    // Clearing the rendered status, along with the null icon, forces the next
                    // refresh to draw a fresh icon.
                    _trayIconRenderedTrayStatus = null;

                    _trayMenu?.Dispose();
                    _trayMenu = null;
                    
                    InitializeComponents();
                    InitializeNotifyIcon();
                    _notificationLog = new NotificationsLogging.DelegateClientNotificationLog(
                        m => _errorLogger?.LogWarning(m),
                        (m, ex, c) => _errorLogger?.LogError(m, ex, c));
                    _clientNotificationRepository = new NotificationsData.ClientNotificationRepository(
                        _databaseManager!, "mindraybs240");
                    _notificationPolling = new NotificationsServices.ClientNotificationPollingService(
                        _config!,
                        _serverClient.CreateNotificationTransport(),
                        _clientNotificationRepository,
                        _notificationLog,
                        this,
                        _notifyIcon,
                        () => ApplicationVersion,
                        AddLog,
                        RefreshTrayIconAndNotificationsUi);
                    if (wasRunning)
                    {
                        _workflowService!.Start();
                        _notificationPolling?.Start();
                    }
                    
                    UpdateUI();
                    RefreshTrayIconAndNotificationsUi();
                }
            }
        }

        /// <summary>
        /// Starts the workflow and then the poller. If either throws, the error is shown and
        /// UpdateUI is skipped, so the buttons stay as they were.
        /// </summary>
        private void BtnStart_Click(object? sender, EventArgs e)
        {
            try
            {
                _workflowService!.Start();
                _notificationPolling?.Start();
                UpdateUI();
                AddLog("Рабочий процесс запущен");
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"Ошибка запуска рабочего процесса: {ex.Message}", ex, "MFErr001");
                MessageBox.Show(this, $"Ошибка запуска: {ex.Message}", $"{APPLICATION_NAME} - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Mirrors BtnStart_Click for stopping, logging failures with code MFErr002.
        /// </summary>
        private void BtnStop_Click(object? sender, EventArgs e)
        {
            try
            {
                _workflowService!.Stop();
                _notificationPolling?.Stop();
                UpdateUI();
                AddLog("Рабочий процесс остановлен");
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"Ошибка остановки рабочего процесса: {ex.Message}", ex, "MFErr002");
                MessageBox.Show(this, $"Ошибка остановки: {ex.Message}", $"{APPLICATION_NAME} - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Requests orders manually. The try covers the whole request, so failures end up in the
        /// journal, the error log and a message box. The button is disabled during the request and
        /// enabled again in finally, whatever the outcome.
        /// </summary>
        private async void BtnRequestOrders_Click(object? sender, EventArgs e)
        {
            if (_workflowService == null || !_workflowService.IsRunning)
            {
                MessageBox.Show(this, "Рабочий процесс не запущен. Запустите процесс перед запросом заданий.", 
                    "Информация", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            
            try
            {
                btnRequestOrders.Enabled = false;
                AddLog("Запрос заданий с сервера...");
                
                var response = await _workflowService.RequestOrdersAsync();
                
                // Success needs both IsSuccess and a 2xx status, so IsSuccess with status 0 still
                // counts as a failure.
                if (response != null && response.IsSuccess && response.StatusCode >= 200 && response.StatusCode < 300)
                {
                    AddLog($"Запрос заданий выполнен");
                }
                else
                {
                    // Chooses the error text. A missing response, or status 0 without a message,
                    // gives the no-response text. A 404 without a message gives «Ошибка 404», and
                    // a 500 without a message gives the server-error text with code 500. When a
                    // response exists, a non-empty server message always takes precedence.
                    var errorText = response == null 
                        ? "Нет ответа от сервера" 
                        : response.StatusCode == 0 
                            ? (!string.IsNullOrWhiteSpace(response.Message) ? response.Message : "Нет ответа от сервера")
                            : response.StatusCode >= 400 && response.StatusCode < 500
                                ? (!string.IsNullOrWhiteSpace(response.Message) ? response.Message : $"Ошибка {response.StatusCode}")
                                : (!string.IsNullOrWhiteSpace(response.Message) ? response.Message : $"Ошибка сервера (код {response?.StatusCode ?? 0})");
                    
                    // The status code appears in the log line only when one was received, that is,
                    // when it is above 0.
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
                _errorLogger?.LogError($"Ошибка при запросе заданий с сервера: {ex.Message}", ex, "MFErr003");
                AddLog($"Ошибка при запросе заданий: {ex.Message}");
                MessageBox.Show(this, $"Ошибка при запросе заданий: {ex.Message}", 
                    $"{APPLICATION_NAME} - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnRequestOrders.Enabled = true;
            }
        }

        /// <summary>
        /// The database viewer needs both repositories. It is shown as a modal dialog owned by this
        /// window and disposed when it closes.
        /// </summary>
        private void BtnViewDatabase_Click(object? sender, EventArgs e)
        {
            if (_analysisResultRepository == null)
            {
                MessageBox.Show(this, "База данных не инициализирована. Проверьте настройки.", 
                    $"{APPLICATION_NAME} - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            if (_orderRepository == null)
            {
                MessageBox.Show(this, "Репозиторий заданий не инициализирован. Проверьте настройки.", 
                    $"{APPLICATION_NAME} - Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            using (var dbForm = new DatabaseViewForm(
                _analysisResultRepository,
                _orderRepository,
                _config!,
                _orderQueue,
                _errorLogger!))
            {
                dbForm.ShowDialog(this);
            }
        }
        
        #region Обработчики событий компонентов
        
        /// <summary>
        /// Like the other handlers in this region, it re-posts itself to the UI thread when raised
        /// elsewhere, before touching any control.
        /// </summary>
        private void AnalyzerServer_ConnectionAccepted(object? sender, EventArgs e)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object?, EventArgs>(AnalyzerServer_ConnectionAccepted), sender, e);
                return;
            }
            
            AddLog("Подключение анализатора принято");
        }
        
        /// <summary>
        /// Echoes raw analyzer bytes to the journal. The bytes are decoded as UTF-8 and split on CR
        /// and LF with empty pieces dropped, so each HL7 segment, which ends in CR, gets its own
        /// indented line. Three CR-terminated segments give a byte-count line and three segment
        /// lines. A null or empty payload is ignored.
        /// </summary>
        private void AnalyzerServer_MessageReceived(object? sender, byte[] data)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<object?, byte[]>(AnalyzerServer_MessageReceived), sender, data);
                return;
            }
            
            if (data == null || data.Length == 0)
                return;
                
            try
            {
                // Простое отображение получаемых данных
                AddLog($"Получено ({data.Length} байт):");
                
                // Преобразуем данные в строку для отображения
                var rawText = Encoding.UTF8.GetString(data);
                // Разбиваем по строкам и добавляем каждую в лог
                var lines = rawText.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var line in lines)
                {
                    AddLog($"  {line}");
                }
            }
            catch (Exception ex)
            {
                AddLog($"Ошибка отображения: {ex.Message}");
            }
        }
        
        /// <summary>
        /// Workflow events use Invoke rather than BeginInvoke, so the raising thread waits until
        /// the UI has applied the change.
        /// </summary>
        private void WorkflowService_StatusChanged(object? sender, string message)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_StatusChanged(sender, message)));
                return;
            }
            
            AddLog(message);
        }

        private void WorkflowService_StatisticsChanged(object? sender, OrderQueueStatistics stats)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_StatisticsChanged(sender, stats)));
                return;
            }
            
            // Shows all five queue counters in one line.
            lblQueueInfo.Text = $"Очередь: Всего={stats.Total}, Новых={stats.New}, Отправлено={stats.Sent}, Подтверждено={stats.Acked}, Ошибок={stats.Error}";
        }

        private void WorkflowService_AnalyzerStatusChanged(object? sender, MindrayBS240WorkflowService.AnalyzerConnectionStatus status)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_AnalyzerStatusChanged(sender, status)));
                return;
            }
            
            UpdateAnalyzerStatusDisplay(status);
        }
        
        private void WorkflowService_ServerStatusChanged(object? sender, MindrayBS240WorkflowService.ServerStatusInfo statusInfo)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_ServerStatusChanged(sender, statusInfo)));
                return;
            }
            
            UpdateServerStatusDisplay(statusInfo);
        }

        /// <summary>
        /// Sets the tray status first, so the icon follows the server even when the label does not
        /// exist. A non-empty message shows in the message label and as a 5-second warning balloon
        /// on every event that carries it. An empty message hides the label, which also clears text
        /// left there by ShowGetPendingError.
        /// </summary>
        private void UpdateServerStatusDisplay(MindrayBS240WorkflowService.ServerStatusInfo statusInfo)
        {
            if (statusInfo == null)
                return;

            _trayServerConnectionStatus = statusInfo.Status switch
            {
                MindrayBS240WorkflowService.ServerConnectionStatus.Online => NotificationsTray.ClientNotificationTrayServerStatus.Online,
                MindrayBS240WorkflowService.ServerConnectionStatus.Offline => NotificationsTray.ClientNotificationTrayServerStatus.Offline,
                _ => NotificationsTray.ClientNotificationTrayServerStatus.Unknown
            };
            
            if (lblServerStatus == null)
            {
                RefreshTrayIconAndNotificationsUi();
                return;
            }
            
            Color color;
            string text;
            
            switch (statusInfo.Status)
            {
                case MindrayBS240WorkflowService.ServerConnectionStatus.Online:
                    color = Color.Green;
                    text = "Сервер: Онлайн";
                    break;
                case MindrayBS240WorkflowService.ServerConnectionStatus.Offline:
                    color = Color.Red;
                    text = "Сервер: Оффлайн";
                    break;
                default:
                    color = Color.Gray;
                    text = "Сервер: Неизвестно";
                    break;
            }
            
            lblServerStatus.Text = text;
            lblServerStatus.ForeColor = color;
            
            if (!string.IsNullOrEmpty(statusInfo.Message))
            {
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
        /// Unknown and any other value show grey text. The analyzer status only colours this label
        /// and does not affect the tray icon.
        /// </summary>
        private void UpdateAnalyzerStatusDisplay(MindrayBS240WorkflowService.AnalyzerConnectionStatus status)
        {
            if (lblAnalyzerStatus == null)
                return;
                
            Color color;
            string text;
            
            switch (status)
            {
                case MindrayBS240WorkflowService.AnalyzerConnectionStatus.Online:
                    color = Color.LimeGreen;
                    text = "Анализатор: Подключено";
                    break;
                case MindrayBS240WorkflowService.AnalyzerConnectionStatus.Offline:
                    color = Color.Red;
                    text = "Анализатор: Не подключено";
                    break;
                default:
                    color = Color.Gray;
                    text = "Анализатор: Неизвестно";
                    break;
            }
            
            lblAnalyzerStatus.Text = text;
            lblAnalyzerStatus.ForeColor = color;
        }

        private void WorkflowService_ErrorOccurred(object? sender, Exception ex)
        {
            // This is handled by ErrorOccurredWithContext
        }

        /// <summary>
        /// Проверяет, является ли ошибка ошибкой соединения с анализатором или сервером
        /// </summary>
        private bool IsConnectionError(Exception ex, string? errorCode)
        {
            // Decides whether an error gets the short connection balloon. It checks the exception
            // type first, then a cancellation caused by a timeout, then the code: any code
            // starting with SACErr or CACErr, or one of the listed exact codes, qualifies.
            // Otherwise it walks the inner exceptions with the same code, so only deeper exception
            // types can still match. For example, an InvalidOperationException wrapping a
            // SocketException returns true.
            if (ex == null)
                return false;
            
            // Проверяем тип исключения
            if (ex is System.Net.Http.HttpRequestException ||
                ex is TimeoutException ||
                ex is System.Net.Sockets.SocketException ||
                ex is System.Net.WebException ||
                ex is UnauthorizedAccessException)
            {
                return true;
            }
            
            // TaskCanceledException, вызванный таймаутом
            if (ex is System.Threading.Tasks.TaskCanceledException tce && tce.InnerException is TimeoutException)
            {
                return true;
            }
            
            // Проверяем код ошибки
            if (!string.IsNullOrEmpty(errorCode))
            {
                if (errorCode.StartsWith("SACErr"))
                {
                    return true;
                }
                if (errorCode.StartsWith("CACErr"))
                {
                    return true;
                }
                if (errorCode == "CASErr001" || errorCode == "BASErr001")
                {
                    return true;
                }
                if (errorCode == "BHPErr001")
                {
                    return true;
                }
                if (errorCode == "BWSErr001" || errorCode == "BWSErr002" || errorCode == "CWSErr002")
                {
                    return true;
                }
            }
            
            // Проверяем InnerException рекурсивно
            if (ex.InnerException != null)
            {
                return IsConnectionError(ex.InnerException, errorCode);
            }
            
            return false;
        }
        
        /// <summary>
        /// Получает текст сообщения для баллуна при ошибке соединения
        /// </summary>
        private string GetConnectionErrorBalloonText(Exception ex, string? errorCode)
        {
            // Looks one level into the inner exception when that is one of the network types, then
            // tests in a fixed order: authorization, timeout, server codes, analyzer codes, an
            // HTTP exception or SACErr code, a socket or IO exception, and finally a generic text.
            // The order settles mixed cases. A SocketException with code BWSErr001 reads as a
            // server error, because codes are tested before socket types.
            var checkEx = ex;
            if (ex != null && ex.InnerException != null && (
                ex.InnerException is System.Net.Http.HttpRequestException ||
                ex.InnerException is TimeoutException ||
                ex.InnerException is System.Net.Sockets.SocketException ||
                ex.InnerException is System.Net.WebException ||
                ex.InnerException is UnauthorizedAccessException))
            {
                checkEx = ex.InnerException;
            }
            
            if (checkEx is UnauthorizedAccessException)
            {
                return "Ошибка авторизации на сервере";
            }
            
            if (checkEx is TimeoutException ||
                (checkEx is System.Threading.Tasks.TaskCanceledException tce && tce.InnerException is TimeoutException))
            {
                return "Таймаут соединения";
            }
            
            // BWSErr001/BWSErr002/CWSErr002 - ошибки со стороны сервера
            if (!string.IsNullOrEmpty(errorCode) && (errorCode == "BWSErr001" || errorCode == "BWSErr002" || errorCode == "CWSErr002"))
            {
                return "Ошибка соединения с сервером";
            }
            
            // Коды анализатора: BASErr001, BHPErr001, CASErr001 и CACErr*
            if (!string.IsNullOrEmpty(errorCode) && IsAnalyzerTcpErrorCode(errorCode))
            {
                return "Ошибка соединения с анализатором";
            }
            
            // Исключения с кодом SAC — ошибка со стороны сервера
            if (checkEx is System.Net.Http.HttpRequestException ||
                (!string.IsNullOrEmpty(errorCode) && errorCode.StartsWith("SACErr")))
            {
                return "Ошибка соединения с сервером";
            }
            
            // Сетевые ошибки без кода сервера — ошибка со стороны анализатора
            if (checkEx is System.Net.Sockets.SocketException ||
                checkEx is System.IO.IOException)
            {
                return "Ошибка соединения с анализатором";
            }
            
            return "Ошибка соединения";
        }

        /// <summary>Коды ошибок TCP-обмена с прибором.</summary>
        private static bool IsAnalyzerTcpErrorCode(string? errorCode)
        {
            // Analyzer-side codes are BASErr001, BHPErr001, CASErr001 and any CACErr code,
            // compared ordinally. IsServerHttpErrorCode covers a separate server set, and
            // ResolveErrorLogEndpoints uses the two to pick which endpoint to log.
            if (string.IsNullOrEmpty(errorCode))
                return false;
            return errorCode == "BASErr001" || errorCode == "BHPErr001"
                || errorCode.StartsWith("CACErr", StringComparison.Ordinal)
                || errorCode == "CASErr001";
        }

        /// <summary>HTTP к серверу SoldeTix / Web API.</summary>
        private static bool IsServerHttpErrorCode(string? errorCode)
        {
            if (string.IsNullOrEmpty(errorCode))
                return false;
            return errorCode.StartsWith("SACErr", StringComparison.Ordinal)
                || errorCode == "BWSErr001" || errorCode == "BWSErr002"
                || errorCode == "CWSErr002";
        }

        /// <summary>Заполняет host/port для лога: BAS/BHP/CAC/CAS — настройки шлюза↔прибор; SAC/BWS/CWS — URL сервера.</summary>
        private void ResolveErrorLogEndpoints(
            string? errorCode,
            out string? serverHost,
            out int? serverPort,
            out string? analyzerHost,
            out int? analyzerPort)
        {
            // All outputs start null, so an unrecognized code or a missing configuration logs no
            // endpoint.
            serverHost = null;
            serverPort = null;
            analyzerHost = null;
            analyzerPort = null;
            if (_config == null)
                return;

            if (IsAnalyzerTcpErrorCode(errorCode))
            {
                // In connect mode the configured analyzer host and port are logged, with "?" for a
                // blank host and a default port constant for a port of 0 or less. Any other mode,
                // including a missing one, logs the literal host "listen" with the listen port or
                // the fixed fallback. A mode of " Connect " is trimmed and matches
                // case-insensitively.
                var mode = (_config.AnalyzerConnectionMode ?? "listen").Trim();
                if (string.Equals(mode, "connect", StringComparison.OrdinalIgnoreCase))
                {
                    analyzerHost = string.IsNullOrWhiteSpace(_config.AnalyzerHost)
                        ? "?"
                        : _config.AnalyzerHost.Trim();
                    analyzerPort = _config.AnalyzerPort > 0 ? _config.AnalyzerPort : MindrayBC60RConstants.DEFAULT_ANALYZER_PORT;
                }
                else
                {
                    analyzerHost = "listen";
                    analyzerPort = _config.MindrayBS240ListenPort > 0 ? _config.MindrayBS240ListenPort : 1080;
                }

                return;
            }

            if (!IsServerHttpErrorCode(errorCode))
                return;

            if (string.IsNullOrEmpty(_config.ServerBaseUrl))
                return;

            try
            {
                // Host and port come from the server base URL; an https URL without an explicit
                // port gets 443 from Uri itself. The 443 or 80 fallback applies only when Uri
                // reports no positive port, and an unparsable URL leaves both null.
                var uri = new Uri(_config.ServerBaseUrl);
                serverHost = uri.Host;
                serverPort = uri.Port > 0 ? uri.Port : (uri.Scheme == "https" ? 443 : 80);
            }
            catch
            {
                // оставляем null
            }
        }

        /// <summary>
        /// Handles every workflow error. It builds a code-prefixed message, shows one balloon,
        /// writes the detailed error log with code, ids, endpoints and the HL7 message from the
        /// context, and adds a journal line. The context may be null; each read uses ?. so missing
        /// fields are passed as null.
        /// </summary>
        private void WorkflowService_ErrorOccurredWithContext(object? sender, (Exception Exception, MindrayBS240WorkflowService.ErrorContext Context) args)
        {
            if (InvokeRequired)
            {
                Invoke(new Action(() => WorkflowService_ErrorOccurredWithContext(sender, args)));
                return;
            }

            var (ex, context) = args;
            
            // Формируем сообщение об ошибке
            var errorMessage = ex.Message;
            // The code is prefixed only when the message does not already contain it in brackets:
            // code BASErr001 with "Socket closed" becomes "[BASErr001] Socket closed". The
            // prefixed form appears only in the non-connection balloon; the error log and the
            // journal use the bare message.
            if (!string.IsNullOrEmpty(context?.ErrorCode))
            {
                if (!errorMessage.Contains($"[{context.ErrorCode}]"))
                {
                    errorMessage = $"[{context.ErrorCode}] {errorMessage}";
                }
            }

            // Показываем баллун в системном трее
            var balloonText = IsConnectionError(ex, context?.ErrorCode) 
                ? GetConnectionErrorBalloonText(ex, context?.ErrorCode)
                : $"Ошибка: {errorMessage}";
            ShowNotifyIconInfoBalloon(5000, APPLICATION_NAME, balloonText, ToolTipIcon.Warning);
            
            // Записываем в error логи
            var errorText = $"Ошибка: {ex.Message}";
            ResolveErrorLogEndpoints(
                context?.ErrorCode,
                out var logServerHost,
                out var logServerPort,
                out var logAnalyzerHost,
                out var logAnalyzerPort);
            _errorLogger?.LogError(
                errorText,
                ex,
                context?.ErrorCode,
                context?.Uuid,
                context?.UritId,
                serverHost: logServerHost,
                serverPort: logServerPort,
                analyzerHost: logAnalyzerHost,
                analyzerPort: logAnalyzerPort,
                hl7Message: context?.Hl7Message
            );
            
            // Записываем в лог приложения
            AddLog($"ОШИБКА: {ex.Message}");
        }

        /// <summary>Ошибка получения заданий с сервера: error-лог, строка сообщения, баллун и журнал.</summary>
        private void ShowGetPendingError(string errorMessage)
        {
            // Called from the pending-orders fetch, which can run off the UI thread, so it posts
            // itself first. It reports through four channels at once: the error log with code
            // ORMErr001 and no exception, the server message label, a warning balloon and the
            // journal.
            if (InvokeRequired)
            {
                BeginInvoke(new Action(() => ShowGetPendingError(errorMessage)));
                return;
            }

            // The host named in the text comes from the server URL; an empty or unparsable URL
            // leaves the generic word for server.
            var host = "сервер";
            if (!string.IsNullOrEmpty(_config?.ServerBaseUrl))
            {
                try
                {
                    var uri = new Uri(_config.ServerBaseUrl);
                    host = uri.Host;
                }
                catch
                {
                    // ignore
                }
            }

            var fullMessage = "Сбой при получении заданий с сервера (" + host + "): " + errorMessage;

            // Записываем в error лог с кодом ORMErr001
            _errorLogger?.LogError(fullMessage, null, "ORMErr001");

            // В GUI — строка сообщения и баллун в трее
            if (lblServerMessage != null)
            {
                lblServerMessage.Text = fullMessage;
                lblServerMessage.Visible = true;
            }
            ShowNotifyIconInfoBalloon(5000, APPLICATION_NAME, fullMessage, ToolTipIcon.Warning);
            AddLog(fullMessage);
        }

        /// <summary>Создаёт лог HL7-обмена с анализатором, если он включён в настройках.</summary>
        private AnalyzerHl7TrafficLogger? CreateAnalyzerTrafficLogger()
        {
            // Returns null when there is no configuration or traffic logging is off, which callers
            // treat as no traffic log. A missing directory defaults to logs, and a relative one is
            // resolved against the base directory, as the database path is.
            if (_config == null || !_config.EnableAnalyzerTrafficLog)
                return null;
            var dir = _config.AnalyzerTrafficLogDirectory ?? "logs";
            if (!Path.IsPathRooted(dir))
                dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dir);
            return new AnalyzerHl7TrafficLogger(_config.EquipmentId ?? "UNKNOWN", dir, _config.LogRetentionDays);
        }

        /// <summary>
        /// Thread-safe entry to AddLog for the parser and the analyzer server. Unlike the workflow
        /// handlers, it posts without waiting for the UI thread.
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
        /// Must run on the UI thread; callers on other threads reach it through LogToUi or their
        /// own marshalling. Each line is stamped with local time to the second.
        /// </summary>
        private void AddLog(string message)
        {
            if (txtLog != null)
            {
                var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                var logLine = $"[{timestamp}] {message}\r\n";
                txtLog.AppendText(logLine);
                
                // Ограничиваем размер лога
                var lines = txtLog.Lines;
                if (lines.Length > MaxLogLines)
                {
                    var startIndex = lines.Length - MaxLogLines;
                    var newLines = new string[MaxLogLines];
                    Array.Copy(lines, startIndex, newLines, 0, MaxLogLines);
                    txtLog.Lines = newLines;
                }
                
                // Прокручиваем вниз
                txtLog.SelectionStart = txtLog.Text.Length;
                // Moving the caret to the end and scrolling to it keeps the newest line visible,
                // including after the trim has replaced the text.
                txtLog.ScrollToCaret();
            }
        }

        private void MainForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            // Closing the window by the user only hides it, and processing keeps running from the
            // tray. The flag is set only by the tray "Exit" item; besides that path, a shutdown of
            // Windows, a logoff or another closer (task manager, Application.Exit) ends the program.
            if (!_isClosing && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
                ShowNotifyIconInfoBalloon(2000, APPLICATION_NAME, "Приложение продолжает работать в фоновом режиме", ToolTipIcon.Info);
            }
            else
            {
                // The workflow is stopped before the poller and tray objects are disposed. The
                // poller goes before the tray icon it was given, and the database manager is
                // disposed last, after the services that use it have stopped.
                _workflowService?.Stop();
                _notificationPolling?.Dispose();
                _notificationPolling = null;
                _notifyIcon?.Dispose();
                _notifyIcon = null;
                if (_trayDynamicIcon != null)
                {
                    _trayDynamicIcon.Dispose();
                    _trayDynamicIcon = null;
                }

                _databaseManager?.Dispose();
            }
        }
        
        #endregion
    }
}
