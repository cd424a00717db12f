/*
 * Drives MainForm as built with (false, true) and inspects its controls directly. The assembly
 * attribute runs every test class in sequence. One test writes settings with a single job and
 * reads the list row back. The other clicks navigation buttons while a timer closes any dialog
 * they open, then uses reflection on the private timer field to check that the restore dialog and
 * the update check leave it stopped.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using Timer = System.Windows.Forms.Timer;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyneRo.Tests
{
    public class MainWindowTests
    {
        /// <summary>
        /// Mono's WindowsFormsSynchronizationContext posts to the thread that made the first one,
        /// which need not be this test's; this one posts to the window's own thread, as the
        /// program's single UI thread does.
        /// </summary>
        class WindowContext : SynchronizationContext
        {
            readonly Control window;
            public WindowContext(Control window) { this.window = window; }
            /// <summary>
            /// Post queues the callback with BeginInvoke. It therefore runs when the form's
            /// messages are pumped, which here is the DoEvents loop in the test.
            /// </summary>
            public override void Post(SendOrPostCallback callback, object state) => window.BeginInvoke(callback, state);
        }

        [Fact]
        public void PreviewListsTheJobsOfTheStoredSettings()
        {
            var settings = new Settings();
            settings.Jobs.Add(new Job { Name = "Muhasebe", Minutes = 120 });
            // Store.Write persists the settings so that the MainForm built next reads them.
            Store.Write(settings);
            using (var form = new MainForm(false, true))
            {
                var row = form.Controls.OfType<ListView>().Single().Items.Cast<ListViewItem>().Single();
                // Kind is not set, so the second column is expected to show the default kind.
                // Minutes = 120 is expected to appear as interval text in the third column.
                Assert.Equal(new[] { "Muhasebe", "Klasör", "2 saatte bir", "Evet" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(4).Select(s => s.Text));
                Assert.Contains("Yedekleme merkezi", form.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).Select(c => c.Text));
            }
        }

        [Fact]
        public void PreviewLeavesTheTimerStoppedAfterTheRestoreDialogAndTheUpdateCheck()
        {
            using (var form = new MainForm(false, true))
            using (var closer = new Timer { Interval = 200 })
            {
                // timer is private, so reflection reads it in order to check that it stays
                // stopped.
                var timer = (Timer)typeof(MainForm).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                var nav = form.Controls.OfType<Panel>().Last();
                Func<string, Button> button = title => nav.Controls[0].Controls.OfType<Button>().Single(b => b.Text == title);
                // Every 200 ms, closes each open form except the main one. This lets a dialog
                // opened by a click return, so the test can go on.
                closer.Tick += (s, e) => { foreach (var open in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray()) open.Close(); };
                form.Show(); closer.Start();
                button("Geri yükle").PerformClick();
                Assert.False(timer.Enabled);
                var previous = SynchronizationContext.Current;
                // Replaced only around the click and restored in finally, so later tests keep the
                // previous context.
                SynchronizationContext.SetSynchronizationContext(new WindowContext(form));
                try
                {
                    button("Güncellemeler").PerformClick();
                    // nav is disabled while the update check runs. Pumping messages until it is
                    // enabled again, for at most 20 seconds, waits for the check to finish.
                    for (var end = DateTime.Now.AddSeconds(20); !nav.Enabled && DateTime.Now < end;) Application.DoEvents();
                }
                finally { SynchronizationContext.SetSynchronizationContext(previous); }
                Assert.True(nav.Enabled);
                Assert.False(timer.Enabled);
            }
        }
    }
}
