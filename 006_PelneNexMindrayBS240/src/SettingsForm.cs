/*
 * Edits a MindrayBS240Configuration in a fixed-size dialog. The constructor builds every control
 * by stacking rows down a running y coordinate, then fills them from the configuration. The two
 * radio buttons choose which analyzer fields are visible. OK validates all fields, lists every
 * failing one in a single message, and only on success writes the values back into the same
 * configuration object and closes with DialogResult.OK; the caller then reads that object through
 * GetConfiguration. The connection test sends only the typed server address and equipment code to
 * ServerApiClient and reports the result by HTTP status class.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelneNex.MindrayBS240.Configuration;
using PelneNex.MindrayBS240.Clients;
using PelneNex.MindrayBC60R.Constants;

namespace PelneNex.MindrayBS240
{
    /// <summary>
    /// Форма настроек
    /// </summary>
    public class SettingsForm : Form
    {
        private TextBox txtServerBaseUrl;
        private TextBox txtMindrayBS240ListenPort;
        private RadioButton rbListenMode;
        private RadioButton rbConnectMode;
        private TextBox txtAnalyzerHost;
        private TextBox txtAnalyzerPort;
        private TextBox txtAnalyzerConnectRetry;
        private Label lblMindrayListenCaption;
        private Label lblMindrayListenHint;
        private Label lblAnalyzerHost;
        private Label lblAnalyzerPort;
        private Label lblAnalyzerRetry;
        private Label lblAnalyzerPortHint;
        private TextBox txtResultServerPort;
        private TextBox txtPollingInterval;
        private CheckBox chkNotificationsEnabled;
        private Label lblNotificationsPoll;
        private TextBox txtNotificationsPollingInterval;
        private Label lblNotificationsPollHint;
        private CheckBox chkNormalizeNegative;
        private TextBox txtEquipmentId;
        private TextBox txtLogRetentionDays;
        private TextBox txtDatabasePath;
        private Button btnTestConnection;
        private Label lblConnectionStatus;
        private Button btnOK;
        private Button btnCancel;
        /// <summary>
        /// The instance passed in, or a new one, is changed in place by BtnOK_Click and returned
        /// as-is by GetConfiguration; Cancel leaves it untouched.
        /// </summary>
        private MindrayBS240Configuration _config;
        /// <summary>
        /// Set once in the constructor and read only by InitializeUI. It changes the title, removes
        /// the title-bar control box and adds a hint row that pushes the other rows down by 54
        /// pixels.
        /// </summary>
        private bool _isFirstRun;

        /// <summary>
        /// InitializeUI must run before LoadSettings, because LoadSettings writes into the controls
        /// that InitializeUI creates.
        /// </summary>
        public SettingsForm(MindrayBS240Configuration config, bool isFirstRun = false)
        {
            // A null argument is replaced by a default configuration, so GetConfiguration never
            // returns null.
            _config = config ?? new MindrayBS240Configuration();
            _isFirstRun = isFirstRun;
            InitializeUI();
            LoadSettings();
        }

        private void InitializeUI()
        {
            if (_isFirstRun)
        {
                this.Text = "Настройка Mindray BS-240 (первый запуск)";
            }
            else
            {
                this.Text = "Настройки Mindray BS-240";
        }
            // Provisional size: the height is recomputed after all rows are laid out, so only the
            // width of 650 is final.
            Size = new Size(650, 620);
        StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            if (_isFirstRun)
        {
                // Without the control box there is no title-bar close button, so a first-run
                // dialog is closed through the OK or Cancel buttons.
                ControlBox = false;
        }

            // Running top coordinate for the next row; each block adds rowH or its own step, and
            // the final value sets the form height.
            int y = 20;
            int lblWidth = 180;
            int txtWidth = 400;
            int rowH = 35;

            if (_isFirstRun)
        {
                var lblHint = new Label
            {
                    Text = "Настройте подключение к серверной части и режим TCP с анализатором: приём на этом ПК или исходящее подключение к прибору (если прибор в режиме сервера).",
                Location = new Point(20, y),
                    Size = new Size(txtWidth + 50, 48),
                    ForeColor = Color.DarkBlue
                };
                Controls.Add(lblHint);
                // The 48-pixel hint plus a 6-pixel gap.
                y += 54;
            }

            var lblMode = new Label
            {
                Text = "TCP с анализатором:",
                Location = new Point(20, y),
                Size = new Size(lblWidth, 20)
            };
            rbListenMode = new RadioButton
        {
                Text = "Прибор подключается к этому ПК (сервер)",
                Location = new Point(210, y),
                Size = new Size(420, 20),
                AutoSize = false
            };
            rbConnectMode = new RadioButton
        {
                Text = "Этот ПК подключается к прибору (клиент)",
                Location = new Point(210, y + 22),
                Size = new Size(420, 20),
                AutoSize = false
            };
            // Both radio buttons share one handler. It reads only rbListenMode, so getting two
            // events per toggle (one unchecked, one checked) gives the same result.
            rbListenMode.CheckedChanged += (s, ev) => UpdateConnectionModeUi();
            rbConnectMode.CheckedChanged += (s, ev) => UpdateConnectionModeUi();
            Controls.Add(lblMode);
            Controls.Add(rbListenMode);
            Controls.Add(rbConnectMode);
            // Covers both radio rows: the second sits 22 pixels below the first and is 20 pixels
            // tall, plus a gap.
            y += 52;

            // The host, port and retry rows appear only in client mode. Hidden rows keep their
            // positions, so the other mode leaves a gap in the layout.
            lblAnalyzerHost = new Label
            {
                Text = "IP / имя анализатора:",
                Location = new Point(20, y),
                Size = new Size(lblWidth, 20)
            };
            txtAnalyzerHost = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(txtWidth, 20)
            };
            Controls.Add(lblAnalyzerHost);
            Controls.Add(txtAnalyzerHost);
            y += rowH;

            lblAnalyzerPort = new Label
        {
                Text = "Порт анализатора:",
            Location = new Point(20, y),
                Size = new Size(lblWidth, 20)
            };
            txtAnalyzerPort = new TextBox
            {
                Location = new Point(210, y),
            Size = new Size(100, 20)
        };
            // The hint shows the same default port that LoadSettings and BtnOK_Click fall back to.
            lblAnalyzerPortHint = new Label
            {
                Text = $"(часто {MindrayBC60RConstants.DEFAULT_ANALYZER_PORT})",
            Location = new Point(320, y),
            Size = new Size(200, 20),
                ForeColor = Color.Gray,
                Font = new Font(Font.FontFamily, 8)
        };
            Controls.Add(lblAnalyzerPort);
            Controls.Add(txtAnalyzerPort);
            Controls.Add(lblAnalyzerPortHint);
            y += rowH;

            lblAnalyzerRetry = new Label
        {
                Text = "Повтор при обрыве (сек):",
            Location = new Point(20, y),
                Size = new Size(lblWidth, 20)
        };
        txtAnalyzerConnectRetry = new TextBox
        {
            Location = new Point(210, y),
            Size = new Size(100, 20)
        };
            Controls.Add(lblAnalyzerRetry);
            Controls.Add(txtAnalyzerConnectRetry);
        y += rowH;

            var lblServerUrl = new Label
        {
                Text = "Адрес серверной части:",
            Location = new Point(20, y),
                Size = new Size(lblWidth, 20)
            };
            txtServerBaseUrl = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(txtWidth, 20)
        };
            Controls.Add(lblServerUrl);
            Controls.Add(txtServerBaseUrl);
            y += rowH;

            var lblResultServerPort = new Label
        {
                Text = "Порт сервера результатов:",
            Location = new Point(20, y),
                Size = new Size(lblWidth, 20)
            };
            txtResultServerPort = new TextBox
            {
                Location = new Point(210, y),
            Size = new Size(100, 20)
        };
            Controls.Add(lblResultServerPort);
            Controls.Add(txtResultServerPort);
        y += rowH;

            // The listen-port row is shown only in server (listen) mode; it is the counterpart of
            // the three analyzer rows.
            lblMindrayListenCaption = new Label
            {
                Text = "Порт для приёма Mindray BS-240:",
                Location = new Point(20, y),
                Size = new Size(lblWidth, 20)
            };
            txtMindrayBS240ListenPort = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(100, 20)
            };
            // The literal 1080 matches the fallback used in LoadSettings when the stored port is
            // not positive.
            lblMindrayListenHint = new Label
        {
                Text = $"(по умолчанию {1080})",
                Location = new Point(320, y),
            Size = new Size(200, 20),
                ForeColor = Color.Gray,
                Font = new Font(Font.FontFamily, 8)
            };
            Controls.Add(lblMindrayListenCaption);
            Controls.Add(txtMindrayBS240ListenPort);
            Controls.Add(lblMindrayListenHint);
            y += rowH;

            var lblInterval = new Label
        {
                Text = "Интервал опроса (сек):",
            Location = new Point(20, y),
                Size = new Size(lblWidth, 20)
            };
            txtPollingInterval = new TextBox
            {
                Location = new Point(210, y),
            Size = new Size(100, 20)
        };
            // Zero is accepted by both LoadSettings and BtnOK_Click, which takes 0 to 300.
            var lblIntervalDesc = new Label
        {
            Text = "(0 = отключён)",
            Location = new Point(320, y),
            Size = new Size(300, 20),
                ForeColor = Color.Gray,
                Font = new Font(Font.FontFamily, 8)
            };
            Controls.Add(lblInterval);
            Controls.Add(txtPollingInterval);
            Controls.Add(lblIntervalDesc);
            y += rowH + 5;

            var lblEquipmentId = new Label
        {
                Text = "Код оборудования:",
            Location = new Point(20, y),
            Size = new Size(lblWidth, 20)
        };
        // MaxLength stops typing past the maximum length, but the minimum length is still checked
        // only in BtnOK_Click.
        txtEquipmentId = new TextBox
        {
            Location = new Point(210, y),
                Size = new Size(txtWidth, 20),
                MaxLength = MindrayBC60RConstants.MAX_EQUIPMENT_ID_LENGTH
        };
            Controls.Add(lblEquipmentId);
            Controls.Add(txtEquipmentId);
            y += rowH;

            var lblLogRetention = new Label
        {
                Text = "Хранение логов (дни):",
            Location = new Point(20, y),
                Size = new Size(lblWidth, 20)
            };
            // Three characters allow values up to 999 to be typed; BtnOK_Click rejects anything
            // above 365.
            txtLogRetentionDays = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(100, 20),
                MaxLength = 3
        };
            Controls.Add(lblLogRetention);
            Controls.Add(txtLogRetentionDays);
            y += rowH;

            var lblDatabasePath = new Label
        {
                Text = "Путь к БД:",
            Location = new Point(20, y),
                Size = new Size(lblWidth, 20)
            };
            txtDatabasePath = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(txtWidth, 20)
            };
            Controls.Add(lblDatabasePath);
            Controls.Add(txtDatabasePath);
            y += rowH + 10;

            lblConnectionStatus = new Label
            {
                Text = "Соединение не проверено",
                Location = new Point(20, y),
            Size = new Size(txtWidth + 50, 20),
            ForeColor = Color.Gray
            };
            Controls.Add(lblConnectionStatus);
            y += rowH;

        btnTestConnection = new Button
        {
            Text = "Проверить соединение с сервером",
                Location = new Point(20, y),
            Size = new Size(200, 30)
        };
            btnTestConnection.Click += BtnTestConnection_Click;
            Controls.Add(btnTestConnection);
            y += 50;

            chkNotificationsEnabled = new CheckBox
            {
                Text = "Получать уведомления от сервера",
                Location = new Point(20, y),
                Size = new Size(520, 22),
                AutoSize = false
            };
            Controls.Add(chkNotificationsEnabled);
            y += 28;

            lblNotificationsPoll = new Label
        {
            Text = "Интервал опроса уведомл. (сек):",
            Location = new Point(20, y),
            Size = new Size(lblWidth, 20)
        };
        txtNotificationsPollingInterval = new TextBox
        {
                Location = new Point(210, y),
                Size = new Size(100, 20)
        };
            // The same 15–3600 range is used by the clamp in LoadSettings and by the check in
            // BtnOK_Click.
            lblNotificationsPollHint = new Label
            {
                Text = $"({15}–{3600})",
                Location = new Point(320, y),
                Size = new Size(300, 20),
                ForeColor = Color.Gray,
                Font = new Font(Font.FontFamily, 8)
            };
            Controls.Add(lblNotificationsPoll);
            Controls.Add(txtNotificationsPollingInterval);
            Controls.Add(lblNotificationsPollHint);
            y += rowH + 5;

            chkNormalizeNegative = new CheckBox
        {
                Text = "Преобразовывать отрицательные значения результатов в положительные",
                Location = new Point(20, y),
                Size = new Size(520, 22),
                AutoSize = false
            };
            Controls.Add(chkNormalizeNegative);
            y += 28;

            // Подстройка высоты формы под список полей: иначе нижний ряд с кнопками уходит за низ окна.
            const int padBottom = 20;
            const int btnH = 30;
            // Worked example without the first-run hint: the rows end at y = 618, so the client
            // area needs 618 + 30 + 20 = 668 pixels. Adding chromeH, the title bar and border
            // height, gives the outer height. With the hint, y is 672 and the client height is
            // 722.
            int idealClientHeight = y + btnH + padBottom;
            int chromeH = Height - ClientSize.Height;
            Size = new Size(Width, idealClientHeight + chromeH);
            // Read after the resize, so it normally equals the final y and places the buttons just
            // below the last row.
            int btnTop = ClientSize.Height - padBottom - btnH;

        // Bottom-right anchoring keeps OK and Cancel attached to the lower edge if the client area
        // changes size.
        btnOK = new Button
        {
            Text = "OK",
                Location = new Point(450, btnTop),
            Size = new Size(80, btnH),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btnOK.Click += BtnOK_Click;
            Controls.Add(btnOK);

            // Its DialogResult closes the modal dialog straight away, with no validation and no
            // write to _config.
            btnCancel = new Button
        {
            Text = "Отмена",
                Location = new Point(540, btnTop),
            Size = new Size(80, btnH),
            DialogResult = DialogResult.Cancel,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
        };
        Controls.Add(btnCancel);
    }

        /// <summary>
        /// Null guards let this run before the labels and text boxes exist. If neither radio button
        /// is checked, listen is false and the client-mode fields are shown.
        /// </summary>
        private void UpdateConnectionModeUi()
        {
            var listen = rbListenMode != null && rbListenMode.Checked;
            if (lblAnalyzerHost != null)
    {
                lblAnalyzerHost.Visible = !listen;
                txtAnalyzerHost.Visible = !listen;
                lblAnalyzerPort.Visible = !listen;
                txtAnalyzerPort.Visible = !listen;
                lblAnalyzerPortHint.Visible = !listen;
                lblAnalyzerRetry.Visible = !listen;
                txtAnalyzerConnectRetry.Visible = !listen;
    }
            if (lblMindrayListenCaption != null)
            {
                lblMindrayListenCaption.Visible = listen;
                txtMindrayBS240ListenPort.Visible = listen;
                lblMindrayListenHint.Visible = listen;
    }
        }

        private void LoadSettings()
        {
            // Инициализация значений по умолчанию, если они пустые
            txtServerBaseUrl.Text = _config.ServerBaseUrl ?? "http://203.0.113.10:8081";
            // Zero or negative stored ports are shown as the defaults, so the user never sees a 0
            // port.
            txtResultServerPort.Text = (_config.ResultServerPort > 0) ? _config.ResultServerPort.ToString() : MindrayBC60RConstants.DEFAULT_RESULT_SERVER_PORT.ToString();
            txtMindrayBS240ListenPort.Text = (_config.MindrayBS240ListenPort > 0) ? _config.MindrayBS240ListenPort.ToString() : 1080.ToString();

            // Only "connect", trimmed and compared without regard to case, selects client mode.
            // For example " Connect " selects it, while null, empty, "listen" or any other text
            // selects server mode.
            var connect = string.Equals((_config.AnalyzerConnectionMode ?? "").Trim(), "connect", StringComparison.OrdinalIgnoreCase);
            if (rbListenMode != null && rbConnectMode != null)
            {
                // Both radio buttons sit in the same container, so checking one unchecks the
                // other. Setting Checked raises CheckedChanged only when the value changes, which
                // is why UpdateConnectionModeUi is also called directly below.
                rbConnectMode.Checked = connect;
                rbListenMode.Checked = !connect;
            }
            txtAnalyzerHost.Text = _config.AnalyzerHost ?? "";
            txtAnalyzerPort.Text = _config.AnalyzerPort > 0 ? _config.AnalyzerPort.ToString() : MindrayBC60RConstants.DEFAULT_ANALYZER_PORT.ToString();
            txtAnalyzerConnectRetry.Text = _config.AnalyzerConnectRetrySeconds > 0
                ? _config.AnalyzerConnectRetrySeconds.ToString()
                : MindrayBC60RConstants.DEFAULT_ANALYZER_CONNECT_RETRY_SECONDS.ToString();
            UpdateConnectionModeUi();

            // A negative stored interval is shown as 0. Values above 300 load unchanged but fail
            // validation on OK.
            txtPollingInterval.Text = _config.PollingIntervalSeconds >= 0
                ? _config.PollingIntervalSeconds.ToString()
                : "0";

            if (chkNotificationsEnabled != null)
                chkNotificationsEnabled.Checked = _config.NotificationsEnabled;
            var notificationsInterval = _config.NotificationsPollingIntervalSeconds;
            // Out-of-range values are shown as 60: for example 5 or 7200 becomes 60, while 15 and
            // 3600 are kept.
            if (notificationsInterval < 15 ||
                notificationsInterval > 3600)
                notificationsInterval = 60;
            if (txtNotificationsPollingInterval != null)
                txtNotificationsPollingInterval.Text = notificationsInterval.ToString();

            if (chkNormalizeNegative != null)
                chkNormalizeNegative.Checked = _config.NormalizeNegativeResults;
            txtEquipmentId.Text = _config.EquipmentId ?? "";
            // A negative retention is shown as 90, and 0 is kept.
            txtLogRetentionDays.Text = (_config.LogRetentionDays >= 0) ? _config.LogRetentionDays.ToString() : "90";
            // A null path is shown with this relative default, and OK saves whatever text the box
            // holds.
            txtDatabasePath.Text = _config.DatabasePath ?? "data/mindraybs240_client.db";
        }

        /// <summary>
        /// Runs every check before reporting, so one message lists all invalid fields. Nothing is
        /// written to _config unless the list of errors is empty.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            var errors = new System.Collections.Generic.List<string>();

            if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text))
                errors.Add("Адрес серверной части");
            if (!int.TryParse(txtResultServerPort.Text, out int resultServerPort) || resultServerPort <= 0 || resultServerPort > 65535)
                errors.Add("Порт сервера результатов (1-65535)");
            // Only the active mode's analyzer fields are checked: the listen port in server mode,
            // or host, port and retry in client mode.
            if (rbListenMode != null && rbListenMode.Checked)
            {
                if (!int.TryParse(txtMindrayBS240ListenPort.Text, out int listenPort) || listenPort <= 0 || listenPort > 65535)
                    errors.Add("Порт для приёма анализатора (1-65535)");
            }
            else
            {
                if (string.IsNullOrWhiteSpace(txtAnalyzerHost?.Text))
                    errors.Add("IP или имя хоста анализатора");
                if (!int.TryParse(txtAnalyzerPort?.Text, out int ap) || ap <= 0 || ap > 65535)
                    errors.Add("Порт анализатора (1-65535)");
                // The reconnect delay must be 1 to 600 seconds, while the ports must be 1 to
                // 65535.
                if (!int.TryParse(txtAnalyzerConnectRetry?.Text, out int retrySec) || retrySec < 1 || retrySec > 600)
                    errors.Add("Повтор подключения к анализатору (1-600 сек)");
            }
            if (!int.TryParse(txtPollingInterval.Text, out int pollingInterval) || pollingInterval < 0 || pollingInterval > 300)
                errors.Add("Интервал опроса (0-300 секунд)");
            // This interval is checked even when the notifications box is unchecked, so an invalid
            // value blocks saving either way.
            if (!int.TryParse(txtNotificationsPollingInterval?.Text, out int notifInterval) ||
                notifInterval < 15 ||
                notifInterval > 3600)
                errors.Add($"Интервал опроса уведомлений ({15}–{3600} сек)");

            // Whitespace-only text fails the first check; otherwise the length of the text as
            // typed must be within the minimum and maximum constants.
            if (string.IsNullOrWhiteSpace(txtEquipmentId.Text))
                errors.Add("Код оборудования");
            else if (txtEquipmentId.Text.Length < MindrayBC60RConstants.MIN_EQUIPMENT_ID_LENGTH || txtEquipmentId.Text.Length > MindrayBC60RConstants.MAX_EQUIPMENT_ID_LENGTH)
                errors.Add($"Код оборудования ({MindrayBC60RConstants.MIN_EQUIPMENT_ID_LENGTH}-{MindrayBC60RConstants.MAX_EQUIPMENT_ID_LENGTH} символов)");
            // Zero days is accepted, and the upper bound is 365.
            if (!int.TryParse(txtLogRetentionDays.Text, out int logRetentionDays) || logRetentionDays < 0 || logRetentionDays > 365)
                errors.Add("Срок хранения логов (0-365 дней)");

            if (errors.Count > 0)
            {
                // Each error becomes its own line: two failures produce the header followed by "-
                // " and the first name, then "- " and the second name.
                MessageBox.Show($"Необходимо исправить следующие поля:\n- {string.Join("\n- ", errors)}",
                    "Ошибка валидации", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                // All validated numbers are parsed again here. Validation has already passed, so
                // these values are within their ranges.
                _config.ServerBaseUrl = txtServerBaseUrl.Text.Trim();
                _config.ResultServerPort = int.Parse(txtResultServerPort.Text.Trim());
                _config.AnalyzerConnectionMode = (rbConnectMode != null && rbConnectMode.Checked) ? "connect" : "listen";
                // The host and analyzer port are saved even in server mode, where they were not
                // validated. An unparsable port or retry text falls back to the default constants
                // instead of failing.
                _config.AnalyzerHost = txtAnalyzerHost != null ? txtAnalyzerHost.Text.Trim() : "";
                _config.AnalyzerPort = int.TryParse(txtAnalyzerPort?.Text, out int ap) ? ap : MindrayBC60RConstants.DEFAULT_ANALYZER_PORT;
                _config.AnalyzerConnectRetrySeconds = int.TryParse(txtAnalyzerConnectRetry?.Text, out int ar) ? ar : MindrayBC60RConstants.DEFAULT_ANALYZER_CONNECT_RETRY_SECONDS;
                _config.MindrayBS240ListenPort = int.Parse(txtMindrayBS240ListenPort.Text.Trim());
                _config.PollingIntervalSeconds = int.Parse(txtPollingInterval.Text.Trim());
                _config.NotificationsEnabled = chkNotificationsEnabled != null && chkNotificationsEnabled.Checked;
                _config.NotificationsPollingIntervalSeconds = int.Parse(txtNotificationsPollingInterval.Text.Trim());
                _config.NormalizeNegativeResults = chkNormalizeNegative != null && chkNormalizeNegative.Checked;
                _config.EquipmentId = txtEquipmentId.Text.Trim();
                _config.LogRetentionDays = int.Parse(txtLogRetentionDays.Text.Trim());
                _config.DatabasePath = txtDatabasePath.Text.Trim();
                // Database logging is switched on for every successful save, whatever its earlier
                // value.
                _config.EnableDatabaseLogging = true;
                // Only a valid form closes the dialog; after a failed validation it stays open.
                DialogResult = DialogResult.OK;
            }
        }

        /// <summary>
        /// Tests only the server address and equipment code now in the form, not the saved
        /// configuration, so unsaved edits can be tried. Every failure of the test is shown in the
        /// status label rather than thrown out of this async void handler.
        /// </summary>
        private async void BtnTestConnection_Click(object sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text) || string.IsNullOrWhiteSpace(txtEquipmentId.Text))
            {
                MessageBox.Show("Заполните адрес серверной части и код оборудования", "Ошибка",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabling the button during the await prevents overlapping tests; the finally block
            // enables it again whatever the outcome.
            btnTestConnection.Enabled = false;
            lblConnectionStatus.Text = "Проверка соединения...";
            lblConnectionStatus.ForeColor = Color.DarkOrange;
            Cursor = Cursors.WaitCursor;

            try
            {
                // A throwaway configuration with a 5-second timeout; _config is not touched by the
                // test.
                var testConfig = new MindrayBS240Configuration
                {
                    ServerBaseUrl = txtServerBaseUrl.Text.Trim(),
                    EquipmentId = txtEquipmentId.Text.Trim(), // Использование кода оборудования из формы вместо значения из конфигурации
                    TimeoutMs = 5000
                };

                using (var client = new ServerApiClient(testConfig))
            {
                // Outcomes: IsSuccess with a 2xx code is green. A 4xx code means the server
                // answered but rejected the request, and its message is shown. Anything else,
                // including 5xx, no status code, or a 2xx without IsSuccess, goes to the last
                // branch with the server's message or the numeric code.
                var response = await client.TestConnectionAsync();
                    
                    // Статус 200-299 = успешное соединение
                    // Статус 400-499 = сервер доступен, но вернул ошибку (например, неверный код оборудования)
                    // Статус 500+ или ошибка подключения = нет соединения
                    
                    if (response.IsSuccess && response.StatusCode >= 200 && response.StatusCode < 300)
                    {
                lblConnectionStatus.Text = "✓ Соединение с сервером установлено";
                        lblConnectionStatus.ForeColor = Color.Green;
                    }
                    else if (response.StatusCode >= 400 && response.StatusCode < 500)
                    {
                        // Сервер доступен, но вернул ошибку (например, неверный код оборудования)
                        // Показываем сообщение об ошибке из сервера
                        var errorMessage = !string.IsNullOrEmpty(response.Message) 
                            ? response.Message 
                            : $"Ошибка {response.StatusCode}";
                        lblConnectionStatus.Text = $"✗ {errorMessage}";
                        lblConnectionStatus.ForeColor = Color.Red;
                    }
                    else
                    {
                        // Ошибка подключения (5xx или отсутствие ответа)
                        var errorMessage = !string.IsNullOrEmpty(response.Message) 
                            ? response.Message 
                            : $"Ошибка сервера (код {response.StatusCode})";
                        lblConnectionStatus.Text = $"✗ {errorMessage}";
                lblConnectionStatus.ForeColor = Color.Red;
                    }
            }
            }
            catch (Exception ex)
            {
                // Errors thrown by the client's construction or by the request end up here, with
                // the exception message put in the label.
                lblConnectionStatus.Text = $"✗ Ошибка: {ex.Message}";
                lblConnectionStatus.ForeColor = Color.Red;
            }
            finally
            {
                btnTestConnection.Enabled = true;
                Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Returns the object given to the constructor (or the one made in its place). It holds
        /// edited values only if OK passed validation.
        /// </summary>
        public MindrayBS240Configuration GetConfiguration()
        {
            return _config;
        }
    }
}
