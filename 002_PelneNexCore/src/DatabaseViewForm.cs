using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelneNex.Core.Adapters;
using PelneNex.Core.Data;

namespace PelneNex
{
    /// <summary>
    /// Просмотр сохранённых результатов: страницы результатов (новые сверху) и показатели
    /// выбранного результата.
    /// </summary>
    public class DatabaseViewForm : Form
    {
        private readonly IAnalysisResultRepository _resultRepository;
        private readonly int _pageSize;
        private int _page = 1;
        private int _pageCount = 1;
        private DataGridView gridResults;
        private DataGridView gridItems;
        private Button btnPrev;
        private Button btnNext;
        private Label lblPage;

        public DatabaseViewForm(IAnalysisResultRepository resultRepository, AdapterConfiguration configuration)
        {
            _resultRepository = resultRepository;
            _pageSize = configuration.DatabasePageSize;
            Text = "Просмотр базы данных";
            Size = new Size(900, 600);
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(CreateResultsView());
            Load += async (s, e) => await LoadResultsPageAsync();
        }

        /// <summary>
        /// The results view as one control (paging bar, results, items), so that a form with
        /// more views can place it, e.g. on a tab page.
        /// </summary>
        private Control CreateResultsView()
        {
            var view = new Panel { Dock = DockStyle.Fill };

            var bar = new Panel { Dock = DockStyle.Top, Height = 36 };
            btnPrev = new Button { Text = "< Назад", Location = new Point(8, 6), Size = new Size(90, 25) };
            btnNext = new Button { Text = "Вперёд >", Location = new Point(104, 6), Size = new Size(90, 25) };
            var btnRefresh = new Button { Text = "Обновить", Location = new Point(200, 6), Size = new Size(90, 25) };
            lblPage = new Label { Location = new Point(300, 10), Size = new Size(400, 20) };
            btnPrev.Click += async (s, e) => { _page--; await LoadResultsPageAsync(); };
            btnNext.Click += async (s, e) => { _page++; await LoadResultsPageAsync(); };
            btnRefresh.Click += async (s, e) => await LoadResultsPageAsync();
            bar.Controls.AddRange(new Control[] { btnPrev, btnNext, btnRefresh, lblPage });

            gridResults = CreateGrid(DockStyle.Fill);
            gridResults.Columns.Add("id", "ID");
            gridResults.Columns.Add("specimen", "Образец");
            gridResults.Columns.Add("type", "Тип");
            gridResults.Columns.Add("received", "Получен");
            gridResults.Columns.Add("sent", "Отправлен");
            gridResults.Columns.Add("ack", "ACK");
            gridResults.SelectionChanged += async (s, e) => await LoadItemsAsync();

            gridItems = CreateGrid(DockStyle.Bottom);
            gridItems.Height = 180;
            gridItems.Columns.Add("code", "Показатель");
            gridItems.Columns.Add("value", "Значение");

            view.Controls.Add(gridItems);
            view.Controls.Add(bar);
            view.Controls.Add(gridResults);
            // The filling grid goes to the front so it takes what the bar and the items leave
            gridResults.BringToFront();
            return view;
        }

        private static DataGridView CreateGrid(DockStyle dock)
        {
            return new DataGridView
            {
                Dock = dock,
                ReadOnly = true,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                MultiSelect = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                RowHeadersVisible = false
            };
        }

        private async Task LoadResultsPageAsync()
        {
            try
            {
                int total = await _resultRepository.GetTotalCountAsync();
                _pageCount = Math.Max(1, (total + _pageSize - 1) / _pageSize);
                _page = Math.Max(1, Math.Min(_page, _pageCount));
                var results = await _resultRepository.GetAnalysisResultsAsync(_page, _pageSize);

                gridResults.Rows.Clear();
                foreach (var r in results)
                {
                    // Из ACK показывается сегмент MSA (код подтверждения и номер сообщения)
                    string ack = r.AckResponse?.Split('\r').FirstOrDefault(segment => segment.StartsWith("MSA")) ?? r.AckResponse;
                    gridResults.Rows.Add(r.Id, r.SpecimenId, r.SampleType, r.ReceivedDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        r.SentDateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "не отправлен", ack);
                }
                lblPage.Text = $"Страница {_page} из {_pageCount}, всего записей: {total}";
                btnPrev.Enabled = _page > 1;
                btnNext.Enabled = _page < _pageCount;
                await LoadItemsAsync();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка чтения базы данных: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private async Task LoadItemsAsync()
        {
            try
            {
                // Rows are cleared after the read, so overlapping loads do not add their rows twice.
                // A row being added has no id yet.
                var items = gridResults.CurrentRow?.Cells[0].Value is int id
                    ? await _resultRepository.GetAnalysisResultItemsAsync(id)
                    : new List<AnalysisResultItemDto>();
                gridItems.Rows.Clear();
                foreach (var item in items)
                {
                    gridItems.Rows.Add(item.AnalyteCode, item.AnalyteValue);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Ошибка чтения базы данных: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
