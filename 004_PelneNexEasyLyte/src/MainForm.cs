using System;
using System.Collections.Generic;
using System.Data.SqlTypes;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using PelneNex.Core.Adapters;
using PelneNex.Core.Communication;
using PelneNex.Core.Configuration;
using PelneNex.Core.Data;
using PelneNex.Core.Logging;
using PelneNex.Core.Models;
using PelneNex.Core.Parsers;
using PelneNex.EasyLyte.Configuration;

namespace PelneNex.EasyLyte
{
    /// <summary>
    /// Main form for EasyLyte client application
    /// </summary>
    public class MainForm : Form
    {
        private const string ANALYZER_NAME = "Easy Lite";
        private const string ADAPTER_NAME = "ЕНОТ";
        private const int NOTIFICATION_DURATION_MS = 5000; // Notification display duration in milliseconds

        private List<PortInfo> _availablePorts = new List<PortInfo>();
        private List<PortInfo> _suitablePorts = new List<PortInfo>();
        private SerialPortManager _portManager;
        private TextBox txtOutput;
        private TextBox txtParsedResults;
        private Label lblStatus;
        private Label lblParsedResults;
        private Label lblAdapterStatus;
        private Label lblAdapterIndicator;
        private NotifyIcon _notifyIcon;
        private bool _isClosing = false;
        private Icon _iconOnline;
        private Icon _iconOffline;
        private Icon _iconUnknown;
        private bool _wasOnline = false; // Track previous online status for notifications
        
        private IEasyLyteParser _parser;
        private IRemoteAdapterClient _adapterClient;
        private AdapterConfiguration _adapterConfig;
        private ErrorLogger _errorLogger;
        private StringBuilder _textBuffer = new StringBuilder();
        private AdapterMonitor _adapterMonitor;
        private DatabaseManager _databaseManager;
        private IAnalysisResultRepository _analysisResultRepository;
        private const int MAX_BUFFER_SIZE = 50 * 1024; // 50KB - safety limit to prevent memory overflow
        private ComboBox cmbPorts;
        private Button btnRefresh;
        private Label lblBaudRate;
        private ComboBox cmbBaudRate;
        private Button btnSettings;

        /// <summary>
        /// Order matters: the UI has to exist before the first-run settings dialog, and the config
        /// has to be saved before InitializeComponents loads it. The tray icons must load before
        /// the NotifyIcon uses them.
        /// </summary>
        public MainForm()
        {
            // Initialize UI components first (needed for ShowInitialSettings)
            InitializeUI();
            
            // Load configuration and check if it exists
            bool configExists = ConfigurationManager.ConfigFileExists();
            
            // If configuration doesn't exist, show settings form immediately
            if (!configExists)
            {
                // Show settings form first to get configuration
                bool settingsSaved = ShowInitialSettings();
                
                // Application.Exit does not stop the constructor on its own, so return skips the
                // rest of initialization.
                if (!settingsSaved)
                {
                    // User cancelled settings on first run - close application
                    Application.Exit();
                    return;
                }
                // Configuration saved successfully, continue with initialization
            }
            
            // Initialize core components (will load from saved config)
            InitializeComponents();
            
            // RefreshPorts runs with its change handlers detached, so it does not start the port.
            // StartSerialPortAutomatically does that below.
            RefreshPorts();
            
            // Initialize tray icon
            LoadTrayIcons();
            // Set initial form icon
            this.Icon = _iconUnknown ?? SystemIcons.Application;
            InitializeNotifyIcon();
            
            // Start serial port automatically if configuration is valid
            StartSerialPortAutomatically();
            
            // Check configuration on startup - hide if valid (after port is started)
            CheckConfigurationAndStart();
        }

        /// <summary>
        /// Show settings form on first run when configuration doesn't exist
        /// </summary>
        /// <returns>True if settings were saved, false if cancelled</returns>
        private bool ShowInitialSettings()
        {
            // Create empty configuration for first run
            var emptyConfig = new AdapterConfiguration();
            
            // Show settings form in first-run mode
            using (var settingsForm = new SettingsForm(emptyConfig, isFirstRun: true, _analysisResultRepository))
            {
                var result = settingsForm.ShowDialog();
                
                if (result == DialogResult.OK)
                {
                    // Get configuration from form
                    var configuration = settingsForm.GetConfiguration();
                    
                    // Save configuration
                    ConfigurationManager.SaveConfiguration(configuration);
                    
                    // Store configuration and initialize components (will be done later in constructor)
                    return true;
                }
                else
                {
                    // User cancelled on first run - this shouldn't happen but handle it
                    return false;
                }
            }
        }

        /// <summary>
        /// Database setup failures are logged and leave _analysisResultRepository null. Callers
        /// check for null and skip saving.
        /// </summary>
        private void InitializeComponents()
        {
            _parser = new EasyLyteParser();
            
            // Load adapter configuration
            _adapterConfig = ConfigurationManager.LoadConfiguration();
            
            // If Exit is called here, the constructor still goes on and uses the null config. The
            // return only leaves this method.
            if (_adapterConfig == null)
            {
                MessageBox.Show(
                    "Ошибка загрузки конфигурации. Приложение будет закрыто.",
                    "Ошибка",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error
                );
                Application.Exit();
                return;
            }
            
            _adapterClient = new RemoteAdapterClient(_adapterConfig);
            
            // Initialize error logger - use EquipmentId as equipment ID
            _errorLogger = new ErrorLogger(_adapterConfig.EquipmentId ?? "UNKNOWN", "logs", _adapterConfig.LogRetentionDays, "easylyte");
            
            // Initialize adapter monitor
            _adapterMonitor = new AdapterMonitor(_adapterConfig, _errorLogger); 
            _adapterMonitor.StatusChanged += AdapterMonitor_StatusChanged;
            
            // Initialize database logging if enabled
            if (_adapterConfig.EnableDatabaseLogging)
            {
                try
                {
                    string dbPath = _adapterConfig.DatabasePath;
                    if (string.IsNullOrEmpty(dbPath))
                    {
                        // A relative path, including this default, is resolved against the
                        // executable's folder rather than the working directory.
                        dbPath = "data/easylyte.db";
                    }
                    
                    // If path is relative, make it relative to application directory
                    if (!Path.IsPathRooted(dbPath))
                    {
                        string appDir = AppDomain.CurrentDomain.BaseDirectory;
                        dbPath = Path.Combine(appDir, dbPath);
                    }
                    
                    _databaseManager = new DatabaseManager(dbPath);
                    _databaseManager.InitializeDatabase();
                    _analysisResultRepository = new AnalysisResultRepository(_databaseManager);
                }
                catch (Exception ex)
                {
                    // Log error but don't fail - database is optional
                    _errorLogger?.LogError($"Failed to initialize database: {ex.Message}");
                }
            }
        }

        /// <summary>
        /// Automatically start serial port listening if configuration is valid
        /// </summary>
        private void StartSerialPortAutomatically()
        {
            // Check if configuration is valid
            var validator = new EasyLyteConfigValidator(_adapterConfig);
            var validationResult = validator.Validate();
            
            if (!validationResult.IsValid)
            {
                // Configuration is invalid, don't auto-start
                return;
            }
            
            // Check if COM port is set
            if (string.IsNullOrEmpty(_adapterConfig.ComPort))
            {
                return;
            }
            
            try
            {
                // Check if port is available
                _availablePorts = PortInfo.GetAvailablePorts();
                // The name is matched without regard to case against the ports present right now.
                // A missing port is logged, not shown.
                var portExists = _availablePorts.Any(p => p.PortName.Equals(_adapterConfig.ComPort, StringComparison.OrdinalIgnoreCase));
                
                if (!portExists)
                {
                    _errorLogger.LogError($"COM-порт {_adapterConfig.ComPort} не найден при автозапуске. Проверьте настройки.");
                    return;
                }
                
                // Start serial port with saved configuration
                _portManager = new SerialPortManager();
                _portManager.DataReceived += PortManager_DataReceived;
                _portManager.ErrorOccurred += PortManager_ErrorOccurred;
                _portManager.Start(
                    _adapterConfig.ComPort,
                    _adapterConfig.BaudRate
                );
                
                // Start adapter monitor if configured
                if (_adapterMonitor != null)
                {
                    // Reset so the first offline report after a start does not raise the
                    // "connection lost" balloon.
                    _wasOnline = false; // Reset status tracking
                    _adapterMonitor.Start();
                    // Update labels immediately on startup
                    UpdateAdapterStatusDisplay("checking");
                    UpdateNotifyIconStatus("checking");
                    // Perform initial immediate check
                    _adapterMonitor.CheckAvailability();
                }
                
                // Only update UI if form is visible
                if (this.Visible)
                {
                    txtOutput.Clear();
                    txtOutput.AppendText($"=== Started listening on {_adapterConfig.ComPort} ===\r\n");
                    txtOutput.AppendText($"Data will be saved to database\r\n\r\n");
                    lblStatus.Text = $"Listening on {_adapterConfig.ComPort} at {_adapterConfig.BaudRate} baud";
                }
            }
            catch (Exception ex)
            {
                _errorLogger.LogError($"Ошибка при автозапуске COM-порта {_adapterConfig.ComPort}: {ex.Message}", ex);
            }
        }

        private void LoadTrayIcons()
        {
            try
            {
                var assembly = Assembly.GetExecutingAssembly();
                var resourceNamespace = "PelneNex.EasyLyte.Resources";
                
                // Load online icon
                using (var stream = assembly.GetManifestResourceStream($"{resourceNamespace}.icon_online.ico"))
                {
                    if (stream != null)
                    {
                        _iconOnline = new Icon(stream);
                    }
                }
                
                // Load offline icon
                using (var stream = assembly.GetManifestResourceStream($"{resourceNamespace}.icon_offline.ico"))
                {
                    if (stream != null)
                    {
                        _iconOffline = new Icon(stream);
                    }
                }
                
                // Load unknown icon
                using (var stream = assembly.GetManifestResourceStream($"{resourceNamespace}.icon_unknown.ico"))
                {
                    if (stream != null)
                    {
                        _iconUnknown = new Icon(stream);
                    }
                }
            }
            catch (Exception)
            {
                // Ignore errors - icons are optional
            }
        }

        private void InitializeNotifyIcon()
        {
            // Use unknown icon as default (will be updated when status changes)
            var defaultIcon = _iconUnknown ?? SystemIcons.Application;
            
            _notifyIcon = new NotifyIcon
            {
                Icon = defaultIcon,
                Text = "PelneNex - EasyLyte",
                Visible = true
            };

            var contextMenu = new ContextMenuStrip();
            var exitMenuItem = new ToolStripMenuItem("Выход");
            exitMenuItem.Click += ExitMenuItem_Click;
            contextMenu.Items.Add(exitMenuItem);

            _notifyIcon.ContextMenuStrip = contextMenu;
            _notifyIcon.DoubleClick += NotifyIcon_DoubleClick;
        }

        private void CheckConfigurationAndStart()
        {
            // Check if configuration is valid
            var validator = new EasyLyteConfigValidator(_adapterConfig);
            var validationResult = validator.Validate();
            
            // A valid config starts the app hidden in the tray. An invalid one leaves the window
            // open so it can be fixed.
            if (validationResult.IsValid)
            {
                // Configuration is valid - hide window to tray
                WindowState = FormWindowState.Minimized;
                this.Hide();
            }
            else
            {
                // Configuration is invalid - show window
                Show();
                WindowState = FormWindowState.Normal;
            }
        }

        private void NotifyIcon_DoubleClick(object sender, EventArgs e)
        {
            // Show window on double-click
            ShowForm();
        }

        private void ExitMenuItem_Click(object sender, EventArgs e)
        {
            // Close application
            _isClosing = true;
            Application.Exit();
        }

        private void ShowForm()
        {
            // Show window and activate it
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        private void UpdateNotifyIconStatus(string status)
        {
            if (_notifyIcon == null)
                return;

            Icon iconToUse;
            string statusText;

            // The status strings must match the ones used by UpdateAdapterStatusDisplay. Any other
            // value falls to unknown.
            switch (status.ToLower())
            {
                case "online":
                    iconToUse = _iconOnline ?? SystemIcons.Application;
                    statusText = "Адаптер онлайн";
                    break;
                case "offline":
                    iconToUse = _iconOffline ?? SystemIcons.Application;
                    statusText = "Адаптер офлайн";
                    break;
                case "checking":
                    iconToUse = _iconUnknown ?? SystemIcons.Application;
                    statusText = "Проверка адаптера...";
                    break;
                default:
                    iconToUse = _iconUnknown ?? SystemIcons.Application;
                    statusText = "Статус неизвестен";
                    break;
            }

            // Update tray icon
            if (_notifyIcon.Icon != iconToUse)
            {
                _notifyIcon.Icon = iconToUse;
            }

            // Update tray tooltip
            _notifyIcon.Text = $"PelneNex - EasyLyte\n{statusText}";
        }

        private void InitializeUI()
        {
            this.Text = "PelneNex - EasyLyte";
            Size = new Size(800, 450);
            StartPosition = FormStartPosition.CenterScreen;

            // Menu
            CreateMenu();

            int menuOffset = 30; // Offset for menu

            // COM Port selection
            cmbPorts = new ComboBox { Location = new Point(20, 20 + menuOffset), Size = new Size(400, 25), DropDownStyle = ComboBoxStyle.DropDownList, Enabled = true };
            cmbPorts.SelectedIndexChanged += CmbPorts_SelectedIndexChanged;
            this.Controls.Add(cmbPorts);

            btnRefresh = new Button { Text = "Refresh", Location = new Point(430, 20 + menuOffset), Size = new Size(80, 25) };
            btnRefresh.Click += BtnRefresh_Click;
            this.Controls.Add(btnRefresh);

            // Adapter status indicator and label
            // Colored square (10x10) - positioned after Refresh button
            lblAdapterIndicator = new Label
            {
                Text = "",
                Location = new Point(520, 20 + menuOffset + 7), // Roughly centered vertically with the combo box
                Size = new Size(10, 10),
                BackColor = Color.Gray,
                BorderStyle = BorderStyle.FixedSingle
            };
            this.Controls.Add(lblAdapterIndicator);
            lblAdapterIndicator.BringToFront(); // Ensure it's visible

            // Adapter status text label - positioned after indicator
            lblAdapterStatus = new Label
            {
                Text = "Адаптер",
                Location = new Point(535, 20 + menuOffset),
                Size = new Size(150, 25),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
                BackColor = Color.Transparent
            };
            this.Controls.Add(lblAdapterStatus);
            
            // Initialize with unknown status
            UpdateAdapterStatusDisplay("unknown");

            // Baud Rate selection
            lblBaudRate = new Label { Text = "Baud Rate:", Location = new Point(20, 60 + menuOffset), AutoSize = true };
            cmbBaudRate = new ComboBox { Location = new Point(100, 58 + menuOffset), Size = new Size(100, 25), DropDownStyle = ComboBoxStyle.DropDown, Enabled = true };
            // Add standard baud rates
            cmbBaudRate.Items.AddRange(SerialPortConstants.StandardBaudRates.Cast<object>().ToArray());
            cmbBaudRate.SelectedIndexChanged += CmbBaudRate_SelectedIndexChanged;
            this.Controls.Add(lblBaudRate);
            this.Controls.Add(cmbBaudRate);

            btnSettings = new Button { Text = "Settings", Location = new Point(20, 100 + menuOffset), Size = new Size(100, 35) };
            btnSettings.Click += BtnSettings_Click;
            this.Controls.Add(btnSettings);

            // Raw data output
            var lblRawData = new Label { Text = "Raw Data:", Location = new Point(20, 150 + menuOffset), AutoSize = true };
            this.Controls.Add(lblRawData);

            txtOutput = new TextBox
            {
                Location = new Point(20, 170 + menuOffset),
                Size = new Size(360, 200),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Font = new Font("Consolas", 9)
            };
            this.Controls.Add(txtOutput);

            // Parsed results output
            lblParsedResults = new Label { Text = "Parsed Results:", Location = new Point(400, 150 + menuOffset), AutoSize = true };
            this.Controls.Add(lblParsedResults);

            txtParsedResults = new TextBox
            {
                Location = new Point(400, 170 + menuOffset),
                Size = new Size(370, 200),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true,
                Font = new Font("Consolas", 9),
                BackColor = Color.LightYellow
            };
            this.Controls.Add(txtParsedResults);


            lblStatus = new Label { Text = "Ready", Location = new Point(20, 380 + menuOffset), Size = new Size(750, 20), AutoSize = false };
            this.Controls.Add(lblStatus);
        }

        private void CreateMenu()
        {
            MenuStrip menuStrip = new MenuStrip();
            
            // Data menu
            ToolStripMenuItem dataMenu = new ToolStripMenuItem("Данные");
            ToolStripMenuItem viewDatabaseItem = new ToolStripMenuItem("Просмотр базы данных");
            viewDatabaseItem.Click += ViewDatabaseItem_Click;
            dataMenu.DropDownItems.Add(viewDatabaseItem);
            menuStrip.Items.Add(dataMenu);

            // Help menu
            ToolStripMenuItem helpMenu = new ToolStripMenuItem("Справка (&H)");
            ToolStripMenuItem aboutItem = new ToolStripMenuItem("О программе (&A)");
            aboutItem.Click += AboutItem_Click;
            helpMenu.DropDownItems.Add(aboutItem);
            menuStrip.Items.Add(helpMenu);

            MainMenuStrip = menuStrip;
            this.Controls.Add(menuStrip);
        }

        private void ViewDatabaseItem_Click(object sender, EventArgs e)
        {
            if (_analysisResultRepository == null)
            {
                MessageBox.Show(
                    "База данных не инициализирована. Проверьте настройки.",
                    "Ошибка",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning
                );
                return;
            }

            using (var viewForm = new DatabaseViewForm(_analysisResultRepository, _adapterConfig))
            {
                viewForm.ShowDialog(this);
            }
        }

        private void AboutItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show(
                "PelneNex - EasyLyte\n\n" +
                "Версия: 1.0.0\n" +
                "Клиент для анализатора EasyLyte\n\n" +
                "Copyright © 2025",
                "О программе",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information
            );
        }

        /// <summary>
        /// _suitablePorts and the combo items stay in the same order, because SelectedIndex is used
        /// to index _suitablePorts.
        /// </summary>
        private void RefreshPorts()
        {
            _availablePorts = PortInfo.GetAvailablePorts();
            cmbPorts.Items.Clear();

            // Filter ports that start with "COM"
            _suitablePorts = _availablePorts.Where(p => p.PortName.ToUpper().StartsWith("COM")).ToList();
            
            foreach (var port in _suitablePorts)
            {
                cmbPorts.Items.Add(port.ToString());
            }

            // Temporarily disconnect event handlers to avoid triggering restart
            cmbPorts.SelectedIndexChanged -= CmbPorts_SelectedIndexChanged;
            cmbBaudRate.SelectedIndexChanged -= CmbBaudRate_SelectedIndexChanged;

            // Priority: use saved value from configuration, otherwise select first suitable
            if (_adapterConfig != null && !string.IsNullOrEmpty(_adapterConfig.ComPort))
            {
                // Find port by COM name from configuration
                var savedPortIndex = _suitablePorts.FindIndex(p => 
                    p.PortName.Equals(_adapterConfig.ComPort, StringComparison.OrdinalIgnoreCase));
                
                if (savedPortIndex >= 0)
                {
                    cmbPorts.SelectedIndex = savedPortIndex;
                }
                else if (cmbPorts.Items.Count > 0)
                {
                    // If saved port not found, select first available
                    cmbPorts.SelectedIndex = 0;
                }
            }
            else if (cmbPorts.Items.Count > 0)
            {
                cmbPorts.SelectedIndex = 0;
            }

            // Load saved baud rate or use default (1200)
            if (_adapterConfig != null && _adapterConfig.BaudRate > 0)
            {
                // First, select the baud rate from configuration
                cmbBaudRate.SelectedItem = _adapterConfig.BaudRate;
                
                // If baud rate not in list, add it
                if (cmbBaudRate.SelectedItem == null)
                {
                    cmbBaudRate.Items.Add(_adapterConfig.BaudRate);
                    cmbBaudRate.SelectedItem = _adapterConfig.BaudRate;
                }
            }
            else
            {
                // Default to 1200 if no saved value
                if (_adapterConfig != null)
                {
                    // This writes into the in-memory config only; it is not saved here.
                    _adapterConfig.BaudRate = 1200;
                }
                cmbBaudRate.SelectedItem = 1200;
            }

            // Reconnect event handlers
            cmbPorts.SelectedIndexChanged += CmbPorts_SelectedIndexChanged;
            cmbBaudRate.SelectedIndexChanged += CmbBaudRate_SelectedIndexChanged;
            
        }

        private void BtnRefresh_Click(object sender, EventArgs e)
        {
            RefreshPorts();
        }

        private void CmbPorts_SelectedIndexChanged(object sender, EventArgs e)
        {
            RestartSerialPortIfNeeded();
        }

        private void CmbBaudRate_SelectedIndexChanged(object sender, EventArgs e)
        {
            RestartSerialPortIfNeeded();
        }

        /// <summary>
        /// Restart serial port if configuration changed and port is already running
        /// </summary>
        private void RestartSerialPortIfNeeded()
        {
            // The running port is compared with the saved config. Only a real change saves the
            // config and restarts the port.
            if (cmbPorts.SelectedIndex < 0 || cmbBaudRate.SelectedItem == null)
                return;

            if (_portManager == null)
            {
                // Port is not running, start it from the current selection
                StartSerialPortFromUI();
                return;
            }

            // Port is running, get new settings
            var selectedPort = _suitablePorts[cmbPorts.SelectedIndex];
            // The cast assumes a boxed int item. Text typed into the DropDown box does not change
            // SelectedItem.
            int newBaudRate = (int)cmbBaudRate.SelectedItem;

            // Check if configuration actually changed
            bool portChanged = !_adapterConfig.ComPort.Equals(selectedPort.PortName, StringComparison.OrdinalIgnoreCase);
            bool baudRateChanged = _adapterConfig.BaudRate != newBaudRate;

            if (portChanged || baudRateChanged)
            {
                // Update adapter configuration
                _adapterConfig.ComPort = selectedPort.PortName;
                _adapterConfig.BaudRate = newBaudRate;
                
                // Save configuration immediately
                try
                {
                    ConfigurationManager.SaveConfiguration(_adapterConfig);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(
                        $"Ошибка сохранения настроек: {ex.Message}",
                        "Ошибка",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                    // If the save fails, the in-memory config has already changed while the old
                    // port keeps running.
                    return;
                }

                // Stop current port
                _portManager.Stop();
                _portManager.Dispose();
                _portManager = null;

                // Start new port
                StartSerialPortFromUI();
            }
        }

        /// <summary>
        /// Start serial port from UI selection (used when port is manually selected)
        /// </summary>
        private void StartSerialPortFromUI()
        {
            if (cmbPorts.SelectedIndex < 0 || cmbBaudRate.SelectedItem == null)
                return;

            try
            {
                var selectedPort = _suitablePorts[cmbPorts.SelectedIndex];
                int baudRate = (int)cmbBaudRate.SelectedItem;

                // Update adapter configuration
                _adapterConfig.ComPort = selectedPort.PortName;
                _adapterConfig.BaudRate = baudRate;

                // Start serial port
                _portManager = new SerialPortManager();
                _portManager.DataReceived += PortManager_DataReceived;
                _portManager.ErrorOccurred += PortManager_ErrorOccurred;
                _portManager.Start(
                    selectedPort.PortName,
                    baudRate
                );

                // Start adapter monitor if configured
                if (_adapterMonitor != null)
                {
                    _wasOnline = false; // Reset status tracking
                    _adapterMonitor.Start();
                    // Update labels immediately
                    UpdateAdapterStatusDisplay("checking");
                    UpdateNotifyIconStatus("checking");
                    // Perform initial immediate check
                    _adapterMonitor.CheckAvailability();
                }

                // Only update UI if form is visible
                if (this.Visible)
                {
                    txtOutput.Clear();
                    txtOutput.AppendText($"=== Started listening on {selectedPort.PortName} ===\r\n");
                    txtOutput.AppendText($"Data will be saved to database\r\n\r\n");
                    lblStatus.Text = $"Listening on {selectedPort.PortName} at {baudRate} baud";
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Serial data arrives off the UI thread. Invoke blocks the sender until the UI has
        /// appended the chunk, and the buffer is only touched on the UI thread.
        /// </summary>
        private void PortManager_DataReceived(object sender, byte[] data)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<object, byte[]>(PortManager_DataReceived), sender, data);
                return;
            }

            try
            {
                // Decoded as ASCII, so bytes above 0x7F become '?' in both the display and the
                // parse buffer.
                string text = System.Text.Encoding.ASCII.GetString(data);
                txtOutput.AppendText(text);
                txtOutput.SelectionStart = txtOutput.Text.Length;
                txtOutput.ScrollToCaret();

                _textBuffer.Append(text);

                // Safety check: prevent buffer overflow
                if (_textBuffer.Length > MAX_BUFFER_SIZE)
                {
                    // Log warning and clear buffer to prevent memory issues
                    txtParsedResults.AppendText($"\r\n=== WARNING: Buffer overflow ({_textBuffer.Length} bytes), clearing buffer ===\r\n");
                    _textBuffer.Clear();
                    lblStatus.Text = "Warning: Buffer overflow, data may be lost";
                }

                // Called after every chunk. It returns early until a start marker and a date have
                // both been seen.
                ProcessReceivedData();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка отображения: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// async void: callers do not wait for it, and a second call can start while an earlier one
        /// is still awaiting the send or the database save. Each call takes its message out of the
        /// buffer before its first await, so the second one sees only what follows it.
        /// </summary>
        private async void ProcessReceivedData()
        {
            try
            {
                // The buffer is copied once. Data appended while awaiting below is picked up by
                // the recursive call or by the next DataReceived.
                string bufferText = _textBuffer.ToString();

                // Extract only the first complete message if multiple messages are in buffer
                string messageToParse = ExtractFirstCompleteMessage(bufferText);
                if (string.IsNullOrEmpty(messageToParse))
                {
                    return; // No complete message yet
                }

                // Taken out of the buffer now, so a call started during the awaits below does not
                // parse, send and save the same message again.
                RemoveProcessedMessage(messageToParse);

                var result = _parser.Parse(messageToParse);

                // A parse that yields no analytes is not sent or saved. The message has already
                // been removed from the buffer, so it is not retried.
                if (result != null && result.Results.Count > 0)
                {
                    // Display parsed result
                    DisplayParsedResult(result, messageToParse);

                    // Check adapter availability before sending
                    if (_adapterMonitor != null && !_adapterMonitor.IsOnline)
                    {
                        txtParsedResults.AppendText($"\r\n=== ⚠ Adapter is offline - skipping send ===\r\n");
                        txtParsedResults.AppendText($"Results will be sent when adapter becomes available.\r\n");
                        lblStatus.Text = $"⚠ Adapter offline - results not sent";
                        
                        // Log warning
                        _errorLogger.LogError(
                            $"Adapter is offline - results not sent. Specimen ID: {result.SpecimenId ?? "N/A"}, " +
                            $"Adapter: {_adapterConfig.AdapterHost ?? "N/A"}:{_adapterConfig.AdapterPort}");
                        
                        // Save to database even if offline (mark as failed/error)
                        if (_analysisResultRepository != null)
                        {
                            try
                            {
                                var offlineSendResult = new SendResult 
                                { 
                                    Success = false, 
                                    Status = AckStatus.Error,
                                    Message = "Adapter is offline",
                                    RawAck = null
                                };
                                // The HL7 text is built here only so it can be stored with the
                                // result; nothing is sent in this branch.
                                byte[] offlineHl7Message = Hl7MessageBuilder.BuildHl7Message(result, result.SpecimenId, _adapterConfig.EquipmentId);
                                string offlineHl7Text = Encoding.UTF8.GetString(offlineHl7Message);
                                await _analysisResultRepository.SaveAnalysisResultAsync(
                                    result, 
                                    offlineSendResult,  // Mark as failed
                                    _adapterConfig.EquipmentId,
                                    messageToParse, 
                                    offlineHl7Text,  // Include HL7 message for display
                                    null
                                );
                            }
                            catch (Exception dbEx)
                            {
                                _errorLogger.LogError($"Failed to save result to database: {dbEx.Message}");
                            }
                        }
                        
                        // This return skips the recursion below, so other messages already in the
                        // buffer wait for the next chunk of incoming data.
                        return;
                    }

                    // Build HL7 message for logging
                    var hl7Message = Hl7MessageBuilder.BuildHl7Message(result, result.SpecimenId, _adapterConfig.EquipmentId);
                    string hl7MessageText = System.Text.Encoding.UTF8.GetString(hl7Message);
                    
                    var sendResult = await _adapterClient.SendResultAsync(result);

                    // Save to database if enabled (save regardless of send success/failure)
                    if (_analysisResultRepository != null)
                    {
                        try
                        {
                            await _analysisResultRepository.SaveAnalysisResultAsync(
                                result, 
                                sendResult, 
                                _adapterConfig.EquipmentId,
                                messageToParse, 
                                hl7MessageText,  // HL7 message built above
                                sendResult.RawAck
                            );
                        }
                        catch (Exception dbEx)
                        {
                            // Log database error but don't fail the main process
                            _errorLogger.LogError($"Failed to save result to database: {dbEx.Message}");
                        }
                    }

                    if (sendResult.Success)
                    {
                        txtParsedResults.AppendText($"\r\n=== ✓ Results sent to adapter successfully ===\r\n");
                        txtParsedResults.AppendText($"Status: {sendResult.Message}\r\n");
                        if (!string.IsNullOrEmpty(sendResult.AckControlId))
                        {
                            txtParsedResults.AppendText($"ACK Control ID: {sendResult.AckControlId}\r\n");
                        }
                        lblStatus.Text = $"✓ Results sent: {result.Results.Count} analytes";
                    }
                    else
                    {
                        txtParsedResults.AppendText($"\r\n=== ✗ Adapter response ===\r\n");
                        txtParsedResults.AppendText($"Status: {sendResult.Status}\r\n");
                        txtParsedResults.AppendText($"Message: {sendResult.Message}\r\n");
                        if (!string.IsNullOrEmpty(sendResult.AckControlId))
                        {
                            txtParsedResults.AppendText($"ACK Control ID: {sendResult.AckControlId}\r\n");
                        }
                        if (!string.IsNullOrEmpty(sendResult.RawAck))
                        {
                            // Format ACK for display (replace control characters for readability)
                            string ackDisplay = sendResult.RawAck
                                .Replace("\u000B", "<VT>")
                                .Replace("\u001C", "<FS>")
                                .Replace("\r", "<CR>")
                                .Replace("\r", "\\r")
                                .Replace("\n", "\\n");
                            txtParsedResults.AppendText($"\r\nRaw ACK: {ackDisplay}\r\n");
                        }
                        txtParsedResults.AppendText($"\r\nCheck adapter settings (Settings button)\r\n");
                        txtParsedResults.AppendText($"Adapter: {_adapterConfig.AdapterHost ?? "not set"}:{(_adapterConfig.AdapterPort > 0 ? _adapterConfig.AdapterPort.ToString() : "not set")}\r\n");
                        lblStatus.Text = $"✗ Error: {sendResult.Message}";

                        // Log error to file
                        _errorLogger.LogError(
                            $"Failed to send results to adapter", 
                            sendResult, 
                            result.SpecimenId,
                            _adapterConfig.AdapterHost,
                            _adapterConfig.AdapterPort,
                            hl7Message);
                    }
                    
                    // Check if there are more messages in buffer - process them
                    if (_textBuffer.Length > 0)
                    {
                        ProcessReceivedData();
                    }
                }
                else
                {
                    // No results parsed, go on with the rest of the buffer
                    if (!string.IsNullOrEmpty(messageToParse))
                    {
                        if (_textBuffer.Length > 0)
                        {
                            ProcessReceivedData();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                txtParsedResults.AppendText($"\r\n=== Parse Error: {ex.Message} ===\r\n");
                _errorLogger.LogError($"Parse error: {ex.Message}");
            }
        }

        /// <summary>
        /// Extract the first complete message from buffer.
        /// A message starts with "SEE RESULTS" or "SAMPLE", must contain a date/time,
        /// and ends before the next "SEE RESULTS" or "SAMPLE", or at the buffer end once complete.
        /// </summary>
        private string ExtractFirstCompleteMessage(string bufferText)
        {
            if (string.IsNullOrWhiteSpace(bufferText))
                return null;

            // Find message start - prefer "SEE RESULTS" as it's more specific, otherwise use SAMPLE
            int messageStart = -1;
            int seeResultsIndex = bufferText.IndexOf("SEE RESULTS", StringComparison.OrdinalIgnoreCase);
            int sampleIndex = bufferText.IndexOf("SAMPLE", StringComparison.OrdinalIgnoreCase);
            
            // Prefer "SEE RESULTS" if found (it's more specific)
            if (seeResultsIndex >= 0)
            {
                messageStart = seeResultsIndex;
            }
            else if (sampleIndex >= 0)
            {
                messageStart = sampleIndex;
            }
            else
            {
                return null; // No message start found
            }

            // Look for date pattern after message start to confirm the message
            string datePattern = @"[A-Z]{3}-\d{1,2}-\d{2};\s*\d{1,2}:\d{2}";
            var dateMatch = System.Text.RegularExpressions.Regex.Match(
                bufferText.Substring(messageStart), 
                datePattern, 
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            
            if (!dateMatch.Success)
            {
                // No date found yet, message might be incomplete
                return null;
            }

            // Find where message ends - look for next "SEE RESULTS" or "SAMPLE" after the date or end of buffer
            int searchFrom = messageStart + dateMatch.Index + dateMatch.Length;
            int messageEnd = bufferText.Length;
            int nextSeeResults = bufferText.IndexOf("SEE RESULTS", searchFrom, StringComparison.OrdinalIgnoreCase);
            int nextSample = bufferText.IndexOf("SAMPLE", searchFrom, StringComparison.OrdinalIgnoreCase);
            // The start of a later message ends this one there, so only the first of several buffered
            // messages is returned. Anything before messageStart is left in the buffer.
            if (nextSeeResults > searchFrom)
            {
                messageEnd = nextSeeResults;
            }
            if (nextSample > searchFrom && nextSample < messageEnd)
            {
                messageEnd = nextSample;
            }

            string message = bufferText.Substring(messageStart, messageEnd - messageStart);

            // Validate message has required components
            if (string.IsNullOrEmpty(message) || message.IndexOf("SAMPLE", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return null;
            }

            // Without a later message the buffer end is the message end only once the date line, which
            // the analyzer prints after the analyte lines, has arrived in full as the last line; until
            // then more lines of the message may still be on the way.
            string afterDate = bufferText.Substring(searchFrom);
            if (messageEnd == bufferText.Length &&
                (!string.IsNullOrWhiteSpace(afterDate) || afterDate.IndexOfAny(new[] { '\r', '\n' }) < 0 || _parser.Parse(message) == null))
            {
                return null;
            }

            // The result is trimmed, so it can be shorter than the slice it came from.
            // RemoveProcessedMessage looks it up again by text rather than by position for that
            // reason.
            return message.Trim();
        }

        /// <summary>
        /// Remove processed message from buffer
        /// </summary>
        private void RemoveProcessedMessage(string processedMessage)
        {
            if (string.IsNullOrEmpty(processedMessage))
                return;

            string bufferText = _textBuffer.ToString();
            // Only the first case-insensitive occurrence is removed. If the same text occurs
            // earlier in the buffer, that earlier copy is the one taken out.
            int messageIndex = bufferText.IndexOf(processedMessage, StringComparison.OrdinalIgnoreCase);
            
            if (messageIndex >= 0)
            {
                // Remove message from buffer
                _textBuffer.Remove(messageIndex, processedMessage.Length);
                
                // Also remove any leading whitespace/newlines
                while (_textBuffer.Length > 0 && 
                       (Char.IsWhiteSpace(_textBuffer[0]) || _textBuffer[0] == '\r' || _textBuffer[0] == '\n'))
                {
                    _textBuffer.Remove(0, 1);
                }
            }
            else
            {
                // Message not found, clear buffer
                _textBuffer.Clear();
            }
        }

        private void DisplayParsedResult(AnalysisResult result, string rawData)
        {
            txtParsedResults.Clear();
            txtParsedResults.AppendText("=== PARSED RESULT ===\r\n\r\n");
            txtParsedResults.AppendText($"Specimen ID: {result.SpecimenId}\r\n");
            txtParsedResults.AppendText($"Analysis Date/Time: {result.AnalysisDateTime:yyyy-MM-dd HH:mm:ss}\r\n");
            txtParsedResults.AppendText($"Sample Type: {result.SampleType ?? "Not specified"}\r\n");
            txtParsedResults.AppendText($"Number of Results: {result.Results.Count}\r\n");
            txtParsedResults.AppendText("\r\n--- Results ---\r\n");

            foreach (var kvp in result.Results)
            {
                txtParsedResults.AppendText($"{kvp.Key}: {kvp.Value}\r\n");
            }

            txtParsedResults.AppendText("\r\n--- Raw Data (last 500 chars) ---\r\n");
            string rawDataTail = rawData.Length > 500 ? rawData.Substring(rawData.Length - 500) : rawData;
            txtParsedResults.AppendText(rawDataTail);
            txtParsedResults.AppendText("\r\n");

            // Scroll to bottom
            txtParsedResults.SelectionStart = txtParsedResults.Text.Length;
            txtParsedResults.ScrollToCaret();
        }

        private void BtnSettings_Click(object sender, EventArgs e)
        {
            using (var settingsForm = new SettingsForm(_adapterConfig, isFirstRun: false, _analysisResultRepository))
            {
                if (settingsForm.ShowDialog() == DialogResult.OK)
                {
                    // Store old configuration for comparison
                    string oldComPort = _adapterConfig?.ComPort;
                    int oldBaudRate = _adapterConfig?.BaudRate ?? 0;
                    
                    // Get new configuration from form
                    _adapterConfig = settingsForm.GetConfiguration();

                    // Save configuration to file (always, even if port doesn't need restart)
                    try
                    {
                        ConfigurationManager.SaveConfiguration(_adapterConfig);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show(
                            $"Ошибка сохранения настроек: {ex.Message}",
                            "Ошибка",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error
                        );
                        return;
                    }

                    // Update adapter client with new configuration
                    if (_adapterClient is IDisposable disposableClient)
                    {
                        disposableClient.Dispose();
                    }
                    _adapterClient = new RemoteAdapterClient(_adapterConfig);

                    // Update adapter monitor
                    if (_adapterMonitor != null)
                    {
                        _adapterMonitor.StatusChanged -= AdapterMonitor_StatusChanged;
                        _adapterMonitor.Stop();
                        _adapterMonitor.Dispose();
                    }
            
                    _adapterMonitor = new AdapterMonitor(_adapterConfig, _errorLogger);
                    _adapterMonitor.StatusChanged += AdapterMonitor_StatusChanged;

                    // Check if serial port needs restart
                    bool portChanged = !string.IsNullOrEmpty(oldComPort) && 
                                      !oldComPort.Equals(_adapterConfig.ComPort, StringComparison.OrdinalIgnoreCase);
                    bool baudRateChanged = oldBaudRate != _adapterConfig.BaudRate;
                    
                    // Stop current port if it's running and settings changed
                    if (_portManager != null && (portChanged || baudRateChanged))
                    {
                        _portManager.Stop();
                        _portManager.Dispose();
                        _portManager = null;

                        // Start new port with updated configuration
                        StartSerialPortAutomatically();
                    }
                    else if (_portManager == null)
                    {
                        // Port is not running, start it
                        StartSerialPortAutomatically();
                    }
                    else
                    {
                        // Port is running, just restart adapter monitor
                        _adapterMonitor.Start();
                        // Update labels immediately
                        UpdateAdapterStatusDisplay("checking");
                        UpdateNotifyIconStatus("checking");
                        // Perform initial immediate check
                        _adapterMonitor.CheckAvailability();
                    }

                    // Update UI if needed
                    RefreshPorts();
                    
                    MessageBox.Show(
                        "Настройки сохранены",
                        "Настройки",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information
                    );
                    
                    // Check if configuration is valid and hide window
                    var validator = new EasyLyteConfigValidator(_adapterConfig);
                    var validationResult = validator.Validate();
                    
                    if (validationResult.IsValid)
                    {
                        // Configuration is valid - hide window to tray
                        this.Hide();
                    }
                    // If invalid, keep window visible so user can fix settings
                }
            }
        }

        private void PortManager_ErrorOccurred(object sender, string error)
        {
            if (InvokeRequired)
            {
                Invoke(new Action<object, string>(PortManager_ErrorOccurred), sender, error);
                return;
            }

            MessageBox.Show($"Ошибка: {error}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Handle adapter status changes from the adapter monitor
        /// </summary>
        private void AdapterMonitor_StatusChanged(object sender, bool isOnline)
        {
            // Marshal to UI thread if needed
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<object, bool>(AdapterMonitor_StatusChanged), sender, isOnline);
                return;
            }

            // Show notification when connection is lost
            if (_wasOnline && !isOnline && _notifyIcon != null)
            {
                _notifyIcon.BalloonTipTitle = $"Адаптер {ADAPTER_NAME} недоступен";
                _notifyIcon.BalloonTipText = $"Соединение анализатора {ANALYZER_NAME} с адаптером {ADAPTER_NAME} потеряно";
                _notifyIcon.BalloonTipIcon = ToolTipIcon.Warning;
                _notifyIcon.ShowBalloonTip(NOTIFICATION_DURATION_MS);
            }
            
            _wasOnline = isOnline;

            string newStatus = isOnline ? "online" : "offline";
            UpdateAdapterStatusDisplay(newStatus);
            UpdateNotifyIconStatus(newStatus);
        }

        /// <summary>
        /// Update adapter status display (text and indicator)
        /// </summary>
        private void UpdateAdapterStatusDisplay(string status)
        {
            if (lblAdapterStatus == null || lblAdapterIndicator == null)
                return;

            // Ensure we're on UI thread
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<string>(UpdateAdapterStatusDisplay), status);
                return;
            }

            Color indicatorColor;
            string statusText;

            switch (status.ToLower())
            {
                case "online":
                    indicatorColor = Color.LimeGreen;
                    statusText = "(online)";
                    break;
                case "offline":
                    indicatorColor = Color.Red;
                    statusText = "(offline)";
                    break;
                case "checking":
                    indicatorColor = Color.Orange;
                    statusText = "(checking)";
                    break;
                default:
                    indicatorColor = Color.Gray;
                    statusText = "(unknown)";
                    break;
            }

            // Update indicator color - set directly
            lblAdapterIndicator.BackColor = indicatorColor;

            // Update status text with refresh
            lblAdapterStatus.Text = $"Адаптер {statusText}";

            // Force immediate repaint
            lblAdapterStatus.Refresh();
            lblAdapterIndicator.Refresh();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // If user is closing via X button, minimize to tray instead
            if (e.CloseReason == CloseReason.UserClosing && !_isClosing)
            {
                e.Cancel = true;
                this.Hide();
                return;
            }

            // Actually closing - cleanup resources
            if (_portManager != null)
            {
                _portManager.Stop();
                _portManager.Dispose();
            }
            
            if (_adapterMonitor != null)
            {
                _adapterMonitor.StatusChanged -= AdapterMonitor_StatusChanged;
                _adapterMonitor.Stop();
                _adapterMonitor.Dispose();
            }
            
            if (_adapterClient is IDisposable disposableClient)
            {
                disposableClient.Dispose();
            }
            
            // Cleanup database manager
            if (_databaseManager != null)
            {
                _databaseManager.Dispose();
                _databaseManager = null;
            }
            
            // Cleanup notify icon
            if (_notifyIcon != null)
            {
                // The icon is hidden before it is disposed so no orphaned icon stays in the
                // notification area.
                _notifyIcon.Visible = false;
                _notifyIcon.Dispose();
            }
            _iconOnline?.Dispose();
            _iconOffline?.Dispose();
            _iconUnknown?.Dispose();
            
            base.OnFormClosing(e);
        }
    }
}
