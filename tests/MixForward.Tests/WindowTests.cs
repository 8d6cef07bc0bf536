/*
 * Drives a real MainForm on a background STA thread and checks it through reflection and the
 * form's own Invoke. The private writeLog is called once per LogWindow value, and the four text
 * panes are polled until that text shows. The test then clicks Clear, closes the window, exits
 * through the tray menu, and exits a second window through File->Close. Clicks are posted with
 * BeginInvoke, and the loader's event fields are reset at the end.
 */
using System;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace MixForward.Tests
{
    /// <summary>
    /// The window, shown in-process on its own STA thread (there is no tray under Xvfb): its panes,
    /// its menus and the tray menu.
    /// </summary>
    public class WindowTests
    {

        [Fact]
        public void PanesFillThroughTheTimerClearEmptiesThemCloseHidesAndTheMenusExit()
        {
            Thread ui;
            var form = show(out ui);
            foreach (MainForm.LogWindow pane in Enum.GetValues(typeof(MainForm.LogWindow)))
                typeof(MainForm).GetMethod("writeLog", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { pane, "pane " + pane });
            // The panes fill asynchronously, so each is polled with MixForwardProcess.Wait rather
            // than read at once.
            foreach (var pane in new[] { "leftupText", "leftdownText", "rightupText", "rightdownText" })
                Assert.True(MixForwardProcess.Wait(() => text(form, pane).Contains("pane "), 10), pane + " stayed empty");

            // Clear empties the traffic panes; the settings pane (bottom left) keeps the setup.
            click(form, menu(form, "clearToolStripMenuItem"));
            Assert.Equal(new[] { "", "", "" }, new[] { text(form, "leftupText"), text(form, "rightupText"), text(form, "rightdownText") });
            Assert.Contains("pane LD", text(form, "leftdownText"));

            form.Invoke(new Action(form.Close));
            // Closing only hides the window: the join must time out, proving the message loop
            // still runs.
            Assert.False(ui.Join(1500));
            Assert.False((bool)form.Invoke(new Func<bool>(() => form.Visible)));

            var tray = (NotifyIcon)typeof(MainForm).GetField("notifyIcon1", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
            // The first tray menu item is expected to end Application.Run, so the UI thread must
            // finish.
            click(form, tray.ContextMenuStrip.Items[0]);
            Assert.True(ui.Join(10000), "tray exit did not end the message loop");

            // A fresh form is needed because the first one's message loop has ended.
            form = show(out ui);
            click(form, menu(form, "closeToolStripMenuItem"));
            Assert.True(ui.Join(10000), "File->Close did not end the message loop");

            // The closed forms stay subscribed to the loader that other tests of this process use.
            foreach (var handler in new[] { "OnLoadEnd", "OnLoadError" })
                typeof(PluginLoader).GetField(handler, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(PluginLoader.Instance, null);
        }

        /// <summary>Runs a new MainForm in Application.Run on an STA thread, as Program does.</summary>
        private static MainForm show(out Thread ui)
        {
            MainForm form = null;
            var shown = new ManualResetEvent(false);
            ui = new Thread(() =>
            {
                form = new MainForm();
                // Waiting for Shown guarantees the handle exists before the caller uses Invoke.
                form.Shown += (s, e) => shown.Set();
                Application.Run(form);
            });
            ui.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if a loop never ends.
            ui.IsBackground = true;
            ui.Start();
            Assert.True(shown.WaitOne(20000), "the window did not show");
            return form;
        }

        private static string text(MainForm form, string pane)
        {
            // Find searches nested controls too; indexing [0] throws if the pane is missing.
            return (string)form.Invoke(new Func<string>(() => form.Controls.Find(pane, true)[0].Text));
        }

        private static ToolStripItem menu(MainForm form, string name)
        {
            return (ToolStripItem)form.Invoke(new Func<ToolStripItem>(() =>
            {
                var items = ((MenuStrip)form.Controls.Find("menuStrip1", true)[0]).Items;
                // Items[name] is null for items that are not top-level, so the File drop-down is
                // searched next, as for closeToolStripMenuItem.
                return items[name] ?? ((ToolStripMenuItem)items["fileToolStripMenuItem"]).DropDownItems[name];
            }));
        }

        private static void click(MainForm form, ToolStripItem item)
        {
            // BeginInvoke returns without waiting, since the handler may end the message loop that
            // a blocking Invoke would wait on.
            form.BeginInvoke(new Action(item.PerformClick));
        }
    }
}
