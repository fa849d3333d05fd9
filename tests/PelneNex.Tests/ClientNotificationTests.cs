/*
 * Tests that run ClientNotificationPollingService on the test thread as if it were a Windows Forms
 * UI thread, against a loopback HTTP peer whose replies each test scripts and a real BS-240
 * database behind the repository. The Ui helper sets all of this up. StartAndWaitFor restarts the
 * service, pumps messages until the total number of requests reaches a count, and then pumps a
 * little longer so the rest of the poll can finish. Dispose tears everything down and puts back
 * the thread's earlier synchronization context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using PelneNex.ClientNotifications.Api;
using PelneNex.ClientNotifications.Configuration;
using PelneNex.ClientNotifications.Data;
using PelneNex.ClientNotifications.Logging;
using PelneNex.ClientNotifications.Services;
using PelneNex.MindrayBS240.Data;
using Xunit;

namespace PelneNex.Tests
{
    public class ClientNotificationTests
    {
        private const string Pending = "GET /api/notification/pending/";
        private const string Opened = "POST /api/notification/opened/";
        /// <summary>
        /// Two notices with ids 7 and 8. The second has no severity, so a missing field is
        /// exercised too.
        /// </summary>
        private const string TwoNotices =
            "{\"result\":[{\"id\":7,\"title\":\"Plan\",\"body\":\"Works tonight\",\"severity\":\"warning\"},{\"id\":8,\"title\":\"News\",\"body\":\"New version\"}]}";

        /// <summary>
        /// Both polls get the same two notices, so there is only one UiLog line per notice and an
        /// unread count of 2, not 4, which shows that repeated ids are stored once.
        /// </summary>
        [Fact]
        public void A_poll_stores_new_notices_once_and_counts_them_unread()
        {
            using (var ui = new Ui(true, request => (200, TwoNotices)))
            {
                ui.StartAndWaitFor(1);
                ui.StartAndWaitFor(2);

                Assert.Equal(2, ui.Repository.CountPendingVisualUnread());
                Assert.Equal(new[] { "Новое уведомление: Plan", "Новое уведомление: News" }, ui.UiLog);
                Assert.Empty(ui.Log);
            }
        }

        /// <summary>
        /// The reply fails only the first opened POST, with status 500. The resulting order of
        /// requests is pending, a failed opened, an opened retried on the next poll before its
        /// pending, and then a pending alone once the retry has succeeded.
        /// </summary>
        [Fact]
        public void Opening_a_notice_marks_it_read_and_posts_opened_again_after_a_failure()
        {
            int posts = 0;
            using (var ui = new Ui(true, request => request.StartsWith(Opened) && ++posts == 1 ? (500, "{}") : (200, TwoNotices)))
            {
                ui.StartAndWaitFor(1);
                // The message box the click opens is closed by this timer (its modal loop runs it).
                using (var closer = new System.Windows.Forms.Timer { Interval = 50 })
                {
                    closer.Tick += (s, e) => Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList().ForEach(f => f.Close());
                    closer.Start();
                    // Simulates a click on the balloon by calling NotifyIcon's non-public raiser.
                    // Invoke returns only after the timer has closed the modal box, so the timer
                    // is still running while it is needed.
                    typeof(NotifyIcon).GetMethod("OnBalloonTipClicked", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(ui.Icon, new object[] { EventArgs.Empty });
                }
                ui.WaitFor(() => ui.Log.Count == 1);

                // One notice counts as read even though posting opened failed, and the failed POST
                // is the single Log entry.
                Assert.Equal(1, ui.Repository.CountPendingVisualUnread());
                Assert.Equal(Opened + " {\"notificationId\":8,\"clientVersion\":\"1.2.3\"}", ui.Requests[1]);

                ui.StartAndWaitFor(4);
                ui.StartAndWaitFor(5);
                // Only the method and path are compared; the body is dropped from each request.
                Assert.Equal(new[] { Pending, Opened, Opened, Pending, Pending }, ui.Requests.Select(r => r.Split(' ')[0] + " " + r.Split(' ')[1]));
            }
        }

        [Fact]
        public void Disabled_polling_sends_nothing()
        {
            using (var ui = new Ui(false, request => (200, TwoNotices)))
            {
                ui.Service.Start();
                ui.Pump(TimeSpan.FromMilliseconds(300));

                Assert.Empty(ui.Requests);
            }
        }

        [Fact]
        public void A_server_error_is_logged_and_does_not_throw()
        {
            using (var ui = new Ui(true, request => (500, "{\"message\":\"down for maintenance\"}")))
            {
                ui.Service.Start();
                ui.WaitFor(() => ui.Log.Count == 1);

                Assert.Contains("500", ui.Log[0]);
                Assert.Contains("down for maintenance", ui.Log[0]);
                Assert.Equal(0, ui.Repository.CountPendingVisualUnread());
            }
        }

        /// <summary>
        /// The service on this thread as on a UI thread (a Windows Forms context and a pumped message
        /// queue), with a loopback HTTP server that answers each "METHOD path body" request, and the
        /// BS-240 program's database.
        /// </summary>
        private sealed class Ui : IDisposable
        {
            public readonly Control Owner = new Control();
            public readonly NotifyIcon Icon = new NotifyIcon();
            public readonly List<string> Log = new List<string>();
            public readonly List<string> UiLog = new List<string>();
            public readonly ClientNotificationRepository Repository;
            public readonly ClientNotificationPollingService Service;
            private readonly HttpPeer _server;
            private readonly SynchronizationContext _previousContext = SynchronizationContext.Current;

            public Ui(bool enabled, Func<string, (int Status, string Body)> reply)
            {
                // TrimEnd removes the trailing space when the body is empty, so a GET arrives as
                // just "METHOD path".
                _server = new HttpPeer((request, equipment, body) => reply($"{request} {body}".TrimEnd()));
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                // Creates the control's handle on the test thread, the same thread that the
                // pumping loops below run.
                Owner.CreateControl();

                var database = new MindrayBS240DatabaseManager(CoreTests.TempPath("notifications.db"));
                database.InitializeDatabase();
                Repository = new ClientNotificationRepository(database, "mindraybs240");
                Service = new ClientNotificationPollingService(
                    new Settings { NotificationsEnabled = enabled, NotificationsPollingIntervalSeconds = 15 },
                    new ClientNotificationTransport(new HttpClient(), _server.BaseUrl),
                    Repository,
                    new DelegateClientNotificationLog(Log.Add, (m, ex, code) => Log.Add(code + " " + m)),
                    Owner,
                    Icon,
                    () => "1.2.3",
                    UiLog.Add,
                    () => { });
            }

            public List<string> Requests => _server.Requests;

            /// <summary>Start polls at once; stopping first lets the same test poll again.</summary>
            public void StartAndWaitFor(int requests)
            {
                Service.Stop();
                Service.Start();
                WaitFor(() => Requests.Count == requests);
                // The rest of the poll runs on this thread after the reply has been sent.
                Pump(TimeSpan.FromMilliseconds(200));
            }

            /// <summary>
            /// Pumps in 10 ms slices so that work posted to this thread, and the timers, run while
            /// the test waits. It throws after 10 s rather than hanging.
            /// </summary>
            public void WaitFor(Func<bool> condition)
            {
                var end = DateTime.Now.AddSeconds(10);
                while (!condition())
                {
                    if (DateTime.Now > end)
                        throw new TimeoutException("Nothing arrived within 10 s");
                    Pump(TimeSpan.FromMilliseconds(10));
                }
            }

            /// <summary>
            /// Because this is a do-while loop, DoEvents runs at least once even for a zero time
            /// span. The short sleep keeps the loop from spinning.
            /// </summary>
            public void Pump(TimeSpan time)
            {
                var end = DateTime.Now + time;
                do
                {
                    Application.DoEvents();
                    Thread.Sleep(5);
                }
                while (DateTime.Now < end);
            }

            public void Dispose()
            {
                // The service goes first, before the icon and control it was given, and the
                // context is restored last.
                Service.Dispose();
                Icon.Dispose();
                Owner.Dispose();
                _server.Dispose();
                SynchronizationContext.SetSynchronizationContext(_previousContext);
            }
        }

        private sealed class Settings : IClientNotificationAppConfiguration
        {
            public bool NotificationsEnabled { get; set; }
            public int NotificationsPollingIntervalSeconds { get; set; }
        }
    }
}
