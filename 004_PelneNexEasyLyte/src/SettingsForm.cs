/*
 * Shows a fixed-size dialog that edits a copy of an adapter configuration. The constructor lays
 * out ten label and control rows from top to bottom, each filled from the given configuration,
 * then places OK and Cancel under the last row. Only a click on OK builds a new
 * AdapterConfiguration from the controls. The caller reads it through GetConfiguration after
 * ShowDialog returns, and after Cancel that result stays null.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using PelneNex.Core.Adapters;
using PelneNex.Core.Communication;
using PelneNex.Core.Data;

namespace PelneNex.EasyLyte
{
    /// <summary>
    /// Форма настроек: адаптер, код оборудования, COM-порт, логи и база данных
    /// </summary>
    public class SettingsForm : Form
    {
        private readonly AdapterConfiguration _config;
        private AdapterConfiguration _result;
        private TextBox txtAdapterHost;
        private NumericUpDown numAdapterPort;
        private TextBox txtEquipmentId;
        private TextBox txtSendingApplication;
        private ComboBox cmbComPort;
        private ComboBox cmbBaudRate;
        private NumericUpDown numTimeoutMs;
        private NumericUpDown numLogRetentionDays;
        private CheckBox chkEnableDatabaseLogging;
        private TextBox txtDatabasePath;
        /// <summary>
        /// Top of the next row in pixels. AddRow moves it down 35 per row, so after the ten rows it
        /// is 20 + 10 × 35 = 370. That puts the buttons at 380 and gives the form a client height
        /// of 420.
        /// </summary>
        private int _y = 20;

        /// <summary>
        /// The repository is part of the callers' signature; this form does not read the
        /// database.
        /// </summary>
        public SettingsForm(AdapterConfiguration config, bool isFirstRun, IAnalysisResultRepository repository)
        {
            // With no configuration, defaults fill the controls, and BtnOK_Click also copies the
            // fields it does not edit (BaseUrl, credentials, Version, page size) from these
            // defaults.
            _config = config ?? new AdapterConfiguration();
            Text = isFirstRun ? "Настройка EasyLyte (первый запуск)" : "Настройки EasyLyte";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;

            txtAdapterHost = AddRow("Адрес адаптера:", new TextBox { Text = _config.AdapterHost ?? "" });
            // The range starts at 0, so the dialog accepts port 0; EasyLyteConfigValidator is the
            // part that requires 1-65535.
            numAdapterPort = AddRow("Порт адаптера:", Number(0, 65535, _config.AdapterPort));
            txtEquipmentId = AddRow("Код оборудования:", new TextBox { Text = _config.EquipmentId ?? "" });
            txtSendingApplication = AddRow("Система-отправитель (MSH-3):", new TextBox { Text = _config.SendingApplication ?? "" });
            cmbComPort = AddRow("COM-порт:", new ComboBox { DropDownStyle = ComboBoxStyle.DropDown });
            // The combo is editable, so a configured port that is not currently present stays in
            // its text even though it is missing from the list.
            cmbComPort.Items.AddRange(PortInfo.GetAvailablePorts().Select(p => (object)p.PortName).ToArray());
            cmbComPort.Text = _config.ComPort ?? "";
            cmbBaudRate = AddRow("Скорость (бод):", new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
            cmbBaudRate.Items.AddRange(SerialPortConstants.StandardBaudRates.Cast<object>().ToArray());
            // Не выбранная скорость (0) показывается как 1200; нестандартная добавляется в список,
            // как в главном окне
            int baudRate = _config.BaudRate > 0 ? _config.BaudRate : 1200;
            // Items are boxed ints and Contains compares them with Equals, so a stored rate equal
            // to a listed one matches. A rate not in the standard list is appended so it can be
            // selected, and the (int) cast in BtnOK_Click relies on every item being an int.
            if (!cmbBaudRate.Items.Contains(baudRate))
                cmbBaudRate.Items.Add(baudRate);
            cmbBaudRate.SelectedItem = baudRate;
            // A stored timeout of 500 is shown as 1000, and pressing OK then saves 1000.
            numTimeoutMs = AddRow("Таймаут (мс):", Number(1000, 300000, _config.TimeoutMs));
            numLogRetentionDays = AddRow("Хранение логов (дней):", Number(0, 3650, _config.LogRetentionDays));
            chkEnableDatabaseLogging = AddRow("Сохранять результаты в БД:", new CheckBox { Checked = _config.EnableDatabaseLogging });
            txtDatabasePath = AddRow("Путь к базе данных:", new TextBox { Text = _config.DatabasePath ?? "" });

            // The Click handler runs before DialogResult.OK closes the dialog, so _result is set
            // by the time ShowDialog returns; Enter triggers the same path through AcceptButton.
            var btnOK = new Button { Text = "OK", Location = new Point(290, _y + 10), Size = new Size(80, 28), DialogResult = DialogResult.OK };
            btnOK.Click += BtnOK_Click;
            var btnCancel = new Button { Text = "Отмена", Location = new Point(380, _y + 10), Size = new Size(80, 28), DialogResult = DialogResult.Cancel };
            Controls.Add(btnOK);
            Controls.Add(btnCancel);
            AcceptButton = btnOK;
            CancelButton = btnCancel;
            ClientSize = new Size(480, _y + 50);
        }

        /// <summary>
        /// Places the caption at x 20 and the control at x 230 on the current row, then moves _y
        /// down one row, so rows appear in the order of the calls.
        /// </summary>
        private T AddRow<T>(string caption, T control) where T : Control
        {
            Controls.Add(new Label { Text = caption, Location = new Point(20, _y + 3), Size = new Size(200, 20) });
            control.Location = new Point(230, _y);
            control.Width = 230;
            Controls.Add(control);
            _y += 35;
            return control;
        }

        /// <summary>
        /// A stored value outside the range is shown at the nearest bound.
        /// </summary>
        private static NumericUpDown Number(int min, int max, int value)
        {
            // Minimum and Maximum are set before Value because NumericUpDown throws when Value
            // lies outside its current range. The clamp turns a stored port of 70000 into 65535
            // instead of throwing.
            return new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)) };
        }

        /// <summary>
        /// Builds a new configuration instead of editing the caller's: MainForm compares the old
        /// COM port and baud rate with the new ones after the dialog closes.
        /// </summary>
        private void BtnOK_Click(object sender, EventArgs e)
        {
            // Text fields are trimmed. SelectedItem can be cast directly because the DropDownList
            // was given a selected item in the constructor.
            _result = new AdapterConfiguration
            {
                BaseUrl = _config.BaseUrl,
                Username = _config.Username,
                Password = _config.Password,
                Version = _config.Version,
                DatabasePageSize = _config.DatabasePageSize,
                AdapterHost = txtAdapterHost.Text.Trim(),
                AdapterPort = (int)numAdapterPort.Value,
                EquipmentId = txtEquipmentId.Text.Trim(),
                SendingApplication = txtSendingApplication.Text.Trim(),
                ComPort = cmbComPort.Text.Trim(),
                BaudRate = (int)cmbBaudRate.SelectedItem,
                TimeoutMs = (int)numTimeoutMs.Value,
                LogRetentionDays = (int)numLogRetentionDays.Value,
                EnableDatabaseLogging = chkEnableDatabaseLogging.Checked,
                DatabasePath = txtDatabasePath.Text.Trim()
            };
        }

        /// <summary>
        /// The configuration confirmed with OK.
        /// </summary>
        public AdapterConfiguration GetConfiguration()
        {
            // Null when the dialog was cancelled or closed without OK.
            return _result;
        }
    }
}
