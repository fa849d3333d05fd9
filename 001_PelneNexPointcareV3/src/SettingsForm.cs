/*
 * Shows a modal dialog that edits a PointcareConfiguration. The constructor builds every control
 * in code, placing them down the form with a running y coordinate, and then LoadSettings fills
 * them from the configuration, using defaults where a value is missing or out of range. OK
 * validates all fields together and writes them into the configuration only if every check passes;
 * it then sets DialogResult to close the dialog. The connection test builds a separate temporary
 * configuration and queries the server through an API client. First-run mode adds an explanatory
 * line and removes the title-bar close box.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using PelneNex.PointcareV3.Configuration;
using PelneNex.PointcareV3.Constants;

namespace PelneNex.PointcareV3
{
    /// <summary>
    /// Форма настроек для Pointcare клиента
    /// Поддерживает режим первого запуска с обязательным заполнением параметров подключения к серверу
    /// </summary>
    public class SettingsForm : Form
    {
        private TextBox txtServerBaseUrl;
        private TextBox txtPointcareListenPort;
        private TextBox txtResultServerPort;
        private TextBox txtPollingInterval;
        private TextBox txtEquipmentId;
        private TextBox txtLogRetentionDays;
        private TextBox txtDatabasePath;
        private CheckBox chkNotificationsEnabled;
        private Label lblNotificationsPoll;
        private TextBox txtNotificationsPollingInterval;
        private Label lblNotificationsPollHint;
        private Button btnTestConnection;
        private Label lblConnectionStatus;
        private Button btnOK;
        private Button btnCancel;
        /// <summary>
        /// This is the instance the caller passed in, or a new one when it was null. BtnOK_Click
        /// writes into it in place, so the caller's object changes only after a validated OK.
        /// </summary>
        private PointcareConfiguration _config;
        private bool _isFirstRun;

        public SettingsForm(PointcareConfiguration config, bool isFirstRun = false)
        {
            _config = config ?? new PointcareConfiguration();
            _isFirstRun = isFirstRun;
            InitializeUI();
            // The order matters: LoadSettings writes into the text boxes, so they must already
            // exist.
            LoadSettings();
        }

        private void InitializeUI()
        {
            // Заголовок формы
            if (_isFirstRun)
            {
                this.Text = "Настройка MNCHIP Pointcare (первый запуск)";
            }
            else
            {
                this.Text = "Настройки MNCHIP Pointcare";
            }

            this.Size = new Size(650, 500);
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            // Without the control box, the first-run dialog cannot be closed from the title bar.
            // The Отмена button, whose DialogResult is Cancel, still closes it.
            this.ControlBox = !_isFirstRun; // В первом режиме нельзя закрыть через крестик

            // y is the top of the next row. Each row puts its label at x=20 and its field at
            // x=210, and then moves y down by spacing or a little more.
            int y = 20;
            int labelWidth = 180;
            int textBoxWidth = 400;
            int spacing = 35;

            // Информационное сообщение для первого запуска
            if (_isFirstRun)
            {
                var infoLabel = new Label
                {
                    Text = "Для работы приложения необходимо настроить параметры подключения к серверной части. Pointcare подключается к клиенту.",
                    Location = new Point(20, y),
                    Size = new Size(textBoxWidth + 50, 40),
                    ForeColor = Color.DarkBlue
                };
                this.Controls.Add(infoLabel);
                // The 40-pixel info label plus a 10-pixel gap shifts every row below it down by
                // 50.
                y += 50;
            }

            // Адрес серверной части
            var lblServerBaseUrl = new Label
            {
                Text = "Адрес серверной части:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtServerBaseUrl = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(textBoxWidth, 20)
            };
            this.Controls.Add(lblServerBaseUrl);
            this.Controls.Add(txtServerBaseUrl);
            y += spacing;

            // Порт сервера результатов
            var lblResultPort = new Label
            {
                Text = "Порт сервера результатов:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtResultServerPort = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(100, 20)
            };
            this.Controls.Add(lblResultPort);
            this.Controls.Add(txtResultServerPort);
            y += spacing;

            // Порт слушателя Pointcare
            var lblListenPort = new Label
            {
                Text = "Порт для приёма Pointcare:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtPointcareListenPort = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(100, 20)
            };
            // The hint shows the default listen port. LoadSettings also uses that value when the
            // configured port is zero or negative.
            var lblListenPortDefault = new Label
            {
                Text = $"(по умолчанию {PointcareConstants.DEFAULT_POINTCARE_LISTEN_PORT})",
                Location = new Point(320, y),
                Size = new Size(200, 20),
                ForeColor = Color.Gray,
                Font = new Font(this.Font.FontFamily, 8)
            };
            this.Controls.Add(lblListenPort);
            this.Controls.Add(txtPointcareListenPort);
            this.Controls.Add(lblListenPortDefault);
            y += spacing;

            // Интервал опроса
            var lblPollingInterval = new Label
            {
                Text = "Интервал опроса (сек):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtPollingInterval = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(100, 20)
            };
            var lblPollingIntervalNote = new Label
            {
                Text = "(0 = отключён)",
                Location = new Point(320, y),
                Size = new Size(300, 20),
                ForeColor = Color.Gray,
                Font = new Font(this.Font.FontFamily, 8)
            };
            this.Controls.Add(lblPollingInterval);
            this.Controls.Add(txtPollingInterval);
            this.Controls.Add(lblPollingIntervalNote);
            y += spacing + 5;

            // Код оборудования
            var lblEquipmentId = new Label
            {
                Text = "Код оборудования:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtEquipmentId = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(textBoxWidth, 20),
                MaxLength = PointcareConstants.MAX_EQUIPMENT_ID_LENGTH
            };
            this.Controls.Add(lblEquipmentId);
            this.Controls.Add(txtEquipmentId);
            y += spacing;

            // Срок хранения логов
            var lblLogRetention = new Label
            {
                Text = "Хранение логов (дни):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtLogRetentionDays = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(100, 20),
                MaxLength = 3
            };
            this.Controls.Add(lblLogRetention);
            this.Controls.Add(txtLogRetentionDays);
            y += spacing;

            // Путь к БД
            var lblDatabasePath = new Label
            {
                Text = "Путь к БД:",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtDatabasePath = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(textBoxWidth, 20)
            };
            this.Controls.Add(lblDatabasePath);
            this.Controls.Add(txtDatabasePath);
            y += spacing + 10;

            // Уведомления от сервера
            chkNotificationsEnabled = new CheckBox
            {
                Text = "Получать уведомления от сервера",
                Location = new Point(20, y),
                Size = new Size(520, 22),
                AutoSize = false
            };
            this.Controls.Add(chkNotificationsEnabled);
            y += 28;

            lblNotificationsPoll = new Label
            {
                Text = "Интервал опроса уведомл. (сек):",
                Location = new Point(20, y),
                Size = new Size(labelWidth, 20)
            };
            txtNotificationsPollingInterval = new TextBox
            {
                Location = new Point(210, y),
                Size = new Size(100, 20)
            };
            lblNotificationsPollHint = new Label
            {
                Text = $"({PointcareConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS}–{PointcareConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS})",
                Location = new Point(320, y),
                Size = new Size(300, 20),
                ForeColor = Color.Gray,
                Font = new Font(this.Font.FontFamily, 8)
            };
            this.Controls.Add(lblNotificationsPoll);
            this.Controls.Add(txtNotificationsPollingInterval);
            this.Controls.Add(lblNotificationsPollHint);
            y += spacing + 5;

            // Статус соединения
            lblConnectionStatus = new Label
            {
                Text = "Соединение не проверено",
                Location = new Point(20, y),
                Size = new Size(textBoxWidth + 50, 20),
                ForeColor = Color.Gray
            };
            this.Controls.Add(lblConnectionStatus);
            y += spacing;

            // Кнопка проверки соединения
            btnTestConnection = new Button
            {
                Text = "Проверить соединение с сервером",
                Location = new Point(20, y),
                Size = new Size(200, 30)
            };
            btnTestConnection.Click += BtnTestConnection_Click;
            this.Controls.Add(btnTestConnection);
            // After the test button, y is the bottom of the content. In normal mode the rows give
            // 20+35+35+35+40+35+35+45+28+40+35+50 = 433; first-run mode gives 483.
            y += 50;

            // Кнопки ОК/Отмена
            int buttonY = 20;
            int buttonHeight = 30;
            // The bottom strip is 20 + 30 + 20 = 70 pixels: the gap, the button height and the
            // margin below the buttons.
            int bottomOffset = buttonY + buttonHeight + 20; // Место для кнопок внизу
            // Outer height minus client height is what the title bar and borders take. The new
            // outer size adds it back so that the client area is exactly y + 70 high.
            int titleBarHeight = this.Height - this.ClientSize.Height; // Высота заголовка окна
            this.Size = new Size(this.Width, y + bottomOffset + titleBarHeight);

            btnOK = new Button
            {
                Text = "OK",
                Location = new Point(450, this.ClientSize.Height - buttonY - buttonHeight),
                Size = new Size(80, buttonHeight),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            btnOK.Click += BtnOK_Click;
            this.Controls.Add(btnOK);

            btnCancel = new Button
            {
                Text = "Отмена",
                Location = new Point(540, this.ClientSize.Height - buttonY - buttonHeight),
                Size = new Size(80, buttonHeight),
                DialogResult = DialogResult.Cancel,
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            this.Controls.Add(btnCancel);
        }

        /// <summary>
        /// Fills the fields from _config, substituting defaults for null or out-of-range values.
        /// </summary>
        private void LoadSettings()
        {
            // The fallback is used only for null. An empty stored URL stays empty and is then
            // rejected by BtnOK_Click.
            txtServerBaseUrl.Text = _config.ServerBaseUrl ?? "http://203.0.113.10:8081";
            // A port of zero or below falls back to its default, so the field never starts with a
            // value that validation would reject.
            txtResultServerPort.Text = _config.ResultServerPort > 0 ? _config.ResultServerPort.ToString() : PointcareConstants.DEFAULT_RESULT_SERVER_PORT.ToString();
            txtPointcareListenPort.Text = _config.PointcareListenPort > 0 ? _config.PointcareListenPort.ToString() : PointcareConstants.DEFAULT_POINTCARE_LISTEN_PORT.ToString();
            // A negative interval is shown as 0, which the hint describes as disabled.
            txtPollingInterval.Text = _config.PollingIntervalSeconds >= 0 ? _config.PollingIntervalSeconds.ToString() : "0";
            txtEquipmentId.Text = _config.EquipmentId ?? "";
            // A negative retention value is shown as 90 days.
            txtLogRetentionDays.Text = _config.LogRetentionDays >= 0 ? _config.LogRetentionDays.ToString() : "90";
            txtDatabasePath.Text = _config.DatabasePath ?? "data/pointcare_client.db";
            if (chkNotificationsEnabled != null)
                chkNotificationsEnabled.Checked = _config.NotificationsEnabled;
            int notificationsInterval = _config.NotificationsPollingIntervalSeconds;
            // An out-of-range notification interval falls back to the default. For example, a
            // stored 0 below the minimum is replaced, so the field starts with a valid value.
            if (notificationsInterval < PointcareConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS || notificationsInterval > PointcareConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS)
                notificationsInterval = PointcareConstants.DEFAULT_NOTIFICATIONS_POLLING_INTERVAL_SECONDS;
            if (txtNotificationsPollingInterval != null)
                txtNotificationsPollingInterval.Text = notificationsInterval.ToString();
        }

        private void BtnOK_Click(object sender, EventArgs e)
        {
            // Валидация полей
            var errors = new System.Collections.Generic.List<string>();

            if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text))
                errors.Add("Адрес серверной части");

            // TryParse fails on empty or non-numeric text, so the range check runs only on parsed
            // numbers. Valid ports are 1 to 65535.
            if (!int.TryParse(txtResultServerPort.Text, out int resultServerPort) || resultServerPort <= 0 || resultServerPort > 65535)
                errors.Add("Порт сервера результатов (1-65535)");

            if (!int.TryParse(txtPointcareListenPort.Text, out int listenPort) || listenPort <= 0 || listenPort > 65535)
                errors.Add("Порт для приёма Pointcare (1-65535)");

            // Zero is allowed here, meaning polling is off, up to 300 seconds.
            if (!int.TryParse(txtPollingInterval.Text, out int interval) || interval < 0 || interval > 300)
                errors.Add("Интервал опроса (0-300 секунд)");

            // A null text box passes null to TryParse, which returns false and reports the field.
            if (!int.TryParse(txtNotificationsPollingInterval?.Text, out int notifInterval) || notifInterval < PointcareConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS || notifInterval > PointcareConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS)
                errors.Add($"Интервал опроса уведомлений ({PointcareConstants.MIN_NOTIFICATIONS_POLLING_INTERVAL_SECONDS}–{PointcareConstants.MAX_NOTIFICATIONS_POLLING_INTERVAL_SECONDS} сек)");

            // The length is measured before trimming, so leading or trailing spaces count toward
            // the limits even though the saved value is trimmed.
            if (string.IsNullOrWhiteSpace(txtEquipmentId.Text))
                errors.Add("Код оборудования");
            else if (txtEquipmentId.Text.Length < PointcareConstants.MIN_EQUIPMENT_ID_LENGTH || txtEquipmentId.Text.Length > PointcareConstants.MAX_EQUIPMENT_ID_LENGTH)
                errors.Add($"Код оборудования ({PointcareConstants.MIN_EQUIPMENT_ID_LENGTH}-{PointcareConstants.MAX_EQUIPMENT_ID_LENGTH} символов)");

            // Zero through 365 days are accepted.
            if (!int.TryParse(txtLogRetentionDays.Text, out int retention) || retention < 0 || retention > 365)
                errors.Add("Срок хранения логов (0-365 дней)");

            if (errors.Count > 0)
            {
                MessageBox.Show("Необходимо исправить следующие поля:\n- " + string.Join("\n- ", errors), 
                    "Ошибка валидации", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                // Форма остаётся открытой для исправления
                return;
            }

            // This point is reached only after every check passed, so a rejected form leaves
            // _config unchanged. The int.Parse calls below get text that TryParse already
            // accepted, and trimming does not change the number.
            _config.ServerBaseUrl = txtServerBaseUrl.Text.Trim();
            _config.ResultServerPort = int.Parse(txtResultServerPort.Text.Trim());
            _config.PointcareListenPort = int.Parse(txtPointcareListenPort.Text.Trim());
            _config.PollingIntervalSeconds = int.Parse(txtPollingInterval.Text.Trim());
            _config.NotificationsEnabled = chkNotificationsEnabled != null && chkNotificationsEnabled.Checked;
            _config.NotificationsPollingIntervalSeconds = int.Parse(txtNotificationsPollingInterval.Text.Trim());
            _config.EquipmentId = txtEquipmentId.Text.Trim();
            _config.LogRetentionDays = int.Parse(txtLogRetentionDays.Text.Trim());
            _config.DatabasePath = txtDatabasePath.Text.Trim();
            // Database logging is switched on at every save, whatever was stored before.
            _config.EnableDatabaseLogging = true; // БД всегда включена
            // Setting DialogResult on a modal form closes it and returns OK from ShowDialog.
            this.DialogResult = DialogResult.OK;
        }

        private async void BtnTestConnection_Click(object sender, EventArgs e)
        {
            // The test needs both the server address and the equipment code, because the temporary
            // configuration below carries only these two values and a timeout.
            if (string.IsNullOrWhiteSpace(txtServerBaseUrl.Text) || string.IsNullOrWhiteSpace(txtEquipmentId.Text))
            {
                MessageBox.Show("Заполните адрес серверной части и код оборудования", "Ошибка", 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The button stays disabled during the request, so no second test starts while this
            // one is being awaited.
            btnTestConnection.Enabled = false;
            lblConnectionStatus.Text = "Проверка соединения...";
            lblConnectionStatus.ForeColor = Color.DarkOrange;
            this.Cursor = Cursors.WaitCursor;

            try
            {
                // A temporary configuration with a 5000 ms timeout is used, so testing never
                // writes the entered values into _config.
                var testConfig = new PointcareConfiguration
                {
                    ServerBaseUrl = txtServerBaseUrl.Text.Trim(),
                    EquipmentId = txtEquipmentId.Text.Trim(),
                    TimeoutMs = 5000 // 5 секунд таймаут для быстрой проверки
                };

                // The client is disposed as soon as its single call completes.
                using (var client = new MindrayBS240.Clients.ServerApiClient(testConfig))
                {
                    var response = await client.TestConnectionAsync();

                    // Успех: IsSuccess и код 2xx
                    bool isSuccess = response.IsSuccess && response.StatusCode >= 200 && response.StatusCode < 300;
                    
                    if (isSuccess)
                    {
                        lblConnectionStatus.Text = "✓ Соединение с сервером установлено";
                        lblConnectionStatus.ForeColor = Color.Green;
                    }
                    else if (response.StatusCode >= 400 && response.StatusCode < 500)
                    {
                        // For a 4xx response, the server's message is shown; if it is empty, a
                        // generic text with the code is shown instead.
                        string errorMessage = !string.IsNullOrEmpty(response.Message) 
                            ? response.Message 
                            : $"Ошибка {response.StatusCode}";
                        lblConnectionStatus.Text = $"✗ {errorMessage}";
                        lblConnectionStatus.ForeColor = Color.Red;
                    }
                    else
                    {
                        // This branch covers every other outcome, including 5xx and codes below
                        // 200.
                        string errorMessage = !string.IsNullOrEmpty(response.Message) 
                            ? response.Message 
                            : $"Ошибка сервера (код {response.StatusCode})";
                        lblConnectionStatus.Text = $"✗ {errorMessage}";
                        lblConnectionStatus.ForeColor = Color.Red;
                    }
                }
            }
            catch (Exception ex)
            {
                // Network errors and timeouts end up in the status label. An exception escaping
                // this async void handler would be raised on the UI thread.
                lblConnectionStatus.Text = $"✗ Ошибка: {ex.Message}";
                lblConnectionStatus.ForeColor = Color.Red;
            }
            finally
            {
                // The finally block restores the button and the cursor on every path: success,
                // failure or exception.
                btnTestConnection.Enabled = true;
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Returns the edited instance. It holds the new values only after OK; after Cancel it is
        /// as it was on entry.
        /// </summary>
        public PointcareConfiguration GetConfiguration()
        {
            return _config;
        }
    }
}
