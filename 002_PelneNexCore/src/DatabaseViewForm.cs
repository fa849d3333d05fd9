/*
 * Shows stored analysis results page by page, newest first, with the analyte values of the
 * selected result in a grid below. For programs with orders, a second tab lists the orders and can
 * reset or delete them. The public two-argument constructor builds the results view alone. Each
 * queue-specific constructor turns its queue into reset and remove delegates and passes them to
 * the private constructor. That constructor chains to the results-only one, moves the results view
 * onto a tab page and adds the orders tab. Every load catches read errors into a message box and
 * leaves the grids alone once the form has been closed during the read.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelneNex.Core.Adapters;
using PelneNex.Core.Data;
using PelneNex.Core.Logging;
using PelneNex.PointcareV3.Data;
using Bs240Queue = PelneNex.MindrayBS240.Services.OrderQueueManager;
using PointcareQueue = PelneNex.PointcareV3.Services.OrderQueueManager;

namespace PelneNex
{
    /// <summary>
    /// Просмотр сохранённых результатов: страницы результатов (новые сверху) и показатели
    /// выбранного результата; у программ с заданиями (001, 006) ещё вкладка заданий со сбросом
    /// в "new" и удалением.
    /// </summary>
    public class DatabaseViewForm : Form
    {
        private readonly IAnalysisResultRepository _resultRepository;
        /// <summary>
        /// This value divides the total in LoadResultsPageAsync, so it must be positive.
        /// </summary>
        private readonly int _pageSize;
        /// <summary>
        /// Page numbers start at 1. The Prev and Next handlers change this before loading, and
        /// LoadResultsPageAsync then clamps it into 1.._pageCount.
        /// </summary>
        private int _page = 1;
        /// <summary>
        /// Recomputed on every results load, and never below 1, even when there are no results.
        /// </summary>
        private int _pageCount = 1;
        private DataGridView gridResults;
        private DataGridView gridItems;
        private Button btnPrev;
        private Button btnNext;
        private Label lblPage;
        /// <summary>
        /// This field and the next three stay unset in the results-only form; only the orders view
        /// uses them. _errorLogger is called with ?. and may be null.
        /// </summary>
        private readonly IOrderRepository _orderRepository;
        /// <summary>
        /// Takes a urit_id, and its behaviour depends on the program's queue, as chosen by the
        /// public constructors.
        /// </summary>
        private readonly Func<long, Task> _resetToNewAsync;
        private readonly Func<long, Task> _removeFromQueueAsync;
        private readonly ErrorLogger _errorLogger;
        private DataGridView gridOrders;
        private Label lblOrders;

        public DatabaseViewForm(IAnalysisResultRepository resultRepository, AdapterConfiguration configuration)
        {
            _resultRepository = resultRepository;
            _pageSize = configuration.DatabasePageSize;
            Text = "Просмотр базы данных";
            Size = new Size(900, 600);
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(CreateResultsView());
            // The first page loads when the form is shown, and that load goes on to fill the items
            // of the current row.
            Load += async (s, e) => await LoadResultsPageAsync();
        }

        /// <summary>Pointcare (001): сброс в "new" через очередь, которая снова отправит задание.</summary>
        public DatabaseViewForm(IAnalysisResultRepository resultRepository, IOrderRepository orderRepository,
            AdapterConfiguration configuration, PointcareQueue orderQueue, ErrorLogger errorLogger)
            : this(resultRepository, orderRepository, configuration, orderQueue.ResetToNewAsync, orderQueue.RemoveOrderAsync, errorLogger) { }

        /// <summary>BS-240 (006): очередь без сброса — статус "new" ставится в очереди, задание вне памяти добавляется снова.</summary>
        public DatabaseViewForm(IAnalysisResultRepository resultRepository, IOrderRepository orderRepository,
            AdapterConfiguration configuration, Bs240Queue orderQueue, ErrorLogger errorLogger)
            : this(resultRepository, orderRepository, configuration, async uritId =>
            {
                // The status is set in the queue first. An order the queue no longer holds is then
                // read back from the order repository and added again.
                await orderQueue.UpdateOrderStatusAsync(uritId, Bs240Queue.STATUS_NEW);
                if (!orderQueue.ContainsOrder(uritId))
                    await orderQueue.AddOrderAsync(await orderRepository.GetOrderByUritIdAsync(uritId));
            }, orderQueue.RemoveOrderAsync, errorLogger) { }

        /// <summary>
        /// Chaining to the results-only constructor runs it first, so Controls[0] is already the
        /// results panel when this body starts.
        /// </summary>
        private DatabaseViewForm(IAnalysisResultRepository resultRepository, IOrderRepository orderRepository,
            AdapterConfiguration configuration, Func<long, Task> resetToNewAsync, Func<long, Task> removeFromQueueAsync, ErrorLogger errorLogger)
            : this(resultRepository, configuration)
        {
            _orderRepository = orderRepository;
            _resetToNewAsync = resetToNewAsync;
            _removeFromQueueAsync = removeFromQueueAsync;
            _errorLogger = errorLogger;

            // Adding the panel to a tab page takes it out of the form's Controls, which leaves the
            // tab control as the form's only child.
            var results = Controls[0];
            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(new TabPage("Результаты"));
            tabs.TabPages[0].Controls.Add(results);
            tabs.TabPages.Add(new TabPage("Задания"));
            tabs.TabPages[1].Controls.Add(CreateOrdersView());
            Controls.Add(tabs);
            // This Load handler is subscribed after the results one, so both run on Load, and the
            // results load starts first; their awaits may interleave.
            Load += async (s, e) => await LoadOrdersAsync();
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
            // The buttons are disabled at the ends, and LoadResultsPageAsync clamps the page again
            // anyway.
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
            // Clearing and refilling the rows also raises SelectionChanged, so item loads can
            // overlap.
            gridResults.SelectionChanged += async (s, e) => await LoadItemsAsync();

            // Docked to the bottom at a fixed height of 180, below the filling results grid.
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

        private Control CreateOrdersView()
        {
            var view = new Panel { Dock = DockStyle.Fill };
            var bar = new Panel { Dock = DockStyle.Top, Height = 36 };
            var btnReset = new Button { Text = "Сбросить в new", Location = new Point(8, 6), Size = new Size(120, 25) };
            var btnDelete = new Button { Text = "Удалить", Location = new Point(134, 6), Size = new Size(90, 25) };
            var btnRefresh = new Button { Text = "Обновить", Location = new Point(230, 6), Size = new Size(90, 25) };
            lblOrders = new Label { Location = new Point(330, 10), Size = new Size(400, 20) };
            btnReset.Click += async (s, e) => await ChangeSelectedOrderAsync("Сброс задания", _resetToNewAsync);
            // The order is removed from the queue before its row is deleted. If the queue call
            // throws, the second await is skipped and the row stays.
            btnDelete.Click += async (s, e) => await ChangeSelectedOrderAsync("Удаление задания", async uritId =>
            {
                await _removeFromQueueAsync(uritId);
                await _orderRepository.DeleteOrderAsync(uritId);
            });
            btnRefresh.Click += async (s, e) => await LoadOrdersAsync();
            bar.Controls.AddRange(new Control[] { btnReset, btnDelete, btnRefresh, lblOrders });

            gridOrders = CreateGrid(DockStyle.Fill);
            gridOrders.Columns.Add("uritId", "ID");
            gridOrders.Columns.Add("uuid", "UUID");
            gridOrders.Columns.Add("animal", "Кличка");
            gridOrders.Columns.Add("owner", "Хозяин");
            gridOrders.Columns.Add("tests", "Тесты");
            gridOrders.Columns.Add("status", "Статус");

            view.Controls.Add(gridOrders);
            view.Controls.Add(bar);
            return view;
        }

        private async Task LoadOrdersAsync()
        {
            try
            {
                int total = await _orderRepository.GetTotalOrdersCountAsync();
                // Reads all orders as one page sized by their count. Math.Max keeps the page size
                // at 1 when there are none: a total of 0 asks for page 1 of size 1.
                var orders = await _orderRepository.GetAllOrdersAsync(1, Math.Max(1, total));
                // Closed while reading: a disposed form does nothing more.
                if (IsDisposed)
                    return;
                gridOrders.Rows.Clear();
                foreach (var o in orders)
                {
                    // A null test list shows as an empty cell, and the codes are otherwise joined
                    // with ", ".
                    gridOrders.Rows.Add(o.UritId, o.Uuid, o.NameOfAnimal, o.NameOfOwner, string.Join(", ", o.ResearchRequest ?? Enumerable.Empty<string>()), o.Status);
                }
                lblOrders.Text = $"Всего заданий: {total}";
            }
            catch (Exception ex)
            {
                ShowReadError(ex);
            }
        }

        private async Task ChangeSelectedOrderAsync(string action, Func<long, Task> change)
        {
            var row = gridOrders.CurrentRow;
            // With no orders there is no current row, and nothing happens.
            if (row == null)
                return;
            // The first cell holds the UritId that LoadOrdersAsync put into the row.
            long uritId = (long)row.Cells[0].Value;
            try
            {
                await change(uritId);
            }
            catch (Exception ex)
            {
                _errorLogger?.LogError($"{action} {uritId}: {ex.Message}", ex);
                MessageBox.Show($"{action} {uritId}: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            // The list is reloaded after success and after failure alike, so the grid shows what
            // the database now holds.
            await LoadOrdersAsync();
        }

        private static void ShowReadError(Exception ex)
        {
            MessageBox.Show($"Ошибка чтения базы данных: {ex.Message}", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        private static DataGridView CreateGrid(DockStyle dock)
        {
            // All three grids are read-only and select one full row at a time, so CurrentRow names
            // the single chosen row.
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
                // This is a ceiling division. With a total of 45 and a page size of 20, (45 + 19)
                // / 20 gives 3 pages. With a total of 0 it gives 0, which is raised to 1.
                _pageCount = Math.Max(1, (total + _pageSize - 1) / _pageSize);
                // A _page of 4 with 3 pages becomes 3, and a _page of 0 becomes 1, so the query
                // below never asks for a page that does not exist.
                _page = Math.Max(1, Math.Min(_page, _pageCount));
                var results = await _resultRepository.GetAnalysisResultsAsync(_page, _pageSize);
                if (IsDisposed)
                    return;

                gridResults.Rows.Clear();
                foreach (var r in results)
                {
                    // Из ACK показывается сегмент MSA (код подтверждения и номер сообщения)
                    string ack = r.AckResponse?.Split('\r').FirstOrDefault(segment => segment.StartsWith("MSA")) ?? r.AckResponse;
                    gridResults.Rows.Add(r.Id, r.SpecimenId, r.SampleType, r.ReceivedDateTime.ToString("yyyy-MM-dd HH:mm:ss"),
                        r.SentDateTime?.ToString("yyyy-MM-dd HH:mm:ss") ?? "не отправлен", ack);
                }
                lblPage.Text = $"Страница {_page} из {_pageCount}, всего записей: {total}";
                // Prev is enabled only past page 1 and Next only before the last page; with a
                // single page both are disabled.
                btnPrev.Enabled = _page > 1;
                btnNext.Enabled = _page < _pageCount;
                // The items are loaded again for whatever row is current after the refill, because
                // SelectionChanged may have fired while the grid was only half filled.
                await LoadItemsAsync();
            }
            catch (Exception ex)
            {
                ShowReadError(ex);
            }
        }

        private async Task LoadItemsAsync()
        {
            try
            {
                // Rows are cleared after the read, so overlapping loads do not add their rows twice.
                // While a row is being added its cells can still be empty (selection moves first).
                var items = gridResults.CurrentRow?.Cells[0].Value is int id
                    ? await _resultRepository.GetAnalysisResultItemsAsync(id)
                    : new List<AnalysisResultItemDto>();
                if (IsDisposed)
                    return;
                gridItems.Rows.Clear();
                foreach (var item in items)
                {
                    gridItems.Rows.Add(item.AnalyteCode, item.AnalyteValue);
                }
            }
            catch (Exception ex)
            {
                ShowReadError(ex);
            }
        }
    }
}
