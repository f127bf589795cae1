/*
 * Drives the application's main window, favorites, configuration and pairing dialogs end to end by
 * clicking their controls, then checks the lists, files and adapter state they leave behind. Modal
 * dialogs and message boxes block the caller, so each answer is queued beforehand with WhenShown.
 * Its 100 ms timer fires inside the modal loop and acts once a visible form with the given name or
 * caption appears. PumpUntil keeps messages flowing while asynchronous work finishes. The
 * constructor binds the application settings to per-test files, and Dispose removes timers, open
 * forms and the settings file so no window leaks into the next test.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using WirelessConfigurationApplication;
using WirelessConfigurationApplication.Properties;
using Xunit;

namespace Pelroria.Tests
{
    /// <summary>
    /// The program's forms as it joins them, under Xvfb, on the stand-ins; the modal dialogs and
    /// message boxes the code shows are answered from a timer that their modal loops run.
    /// </summary>
    public class WirelessConfigurationTests : AdapterTest
    {
        /// <summary>
        /// A unique temp path is taken only for its name; the constructor deletes the file so tests
        /// can check whether pairing creates it.
        /// </summary>
        private readonly string _networkSettings = Path.GetTempFileName();
        /// <summary>
        /// Every timer WhenShown starts is kept here so Dispose can stop those whose form never
        /// appeared; a stale timer could otherwise act on a later test's form.
        /// </summary>
        private readonly List<System.Windows.Forms.Timer> _timers = new List<System.Windows.Forms.Timer>();

        public WirelessConfigurationTests()
        {
            File.Delete(_networkSettings);
            // Settings.Default is shared, so each test rebinds both file paths before any form
            // reads them.
            Settings.Default["FavoritesFile"] = Favorites;
            Settings.Default["NetworkSettingsFile"] = _networkSettings;
        }

        public override void Dispose() => FormsThread.Run(() =>
        {
            base.Dispose();
            _timers.ForEach(timer => timer.Dispose());
            // The forms are copied to a list first because disposing a form removes it from
            // Application.OpenForms, and changing the live collection would break its enumeration.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
            {
                form.Dispose();
            }

            File.Delete(_networkSettings);
        });

        /// <summary>Runs act on the open form with this name or caption once it is shown.</summary>
        private void WhenShown(string name, Action<Form> act)
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            _timers.Add(timer);
            timer.Tick += (sender, e) =>
            {
                // LastOrDefault takes the most recently opened match, so a reopened dialog of the
                // same name gets the answer. Matching on Text lets message boxes be found by
                // caption. Invisible forms are skipped, so the action waits until the form is
                // shown.
                var form = Application.OpenForms.Cast<Form>().LastOrDefault(f => (f.Name == name || f.Text == name) && f.Visible);
                if (form != null)
                {
                    // The timer is disposed before act runs because act may start another modal
                    // loop; a live timer would tick again inside it and act on the same form
                    // twice.
                    timer.Dispose();
                    act(form);
                }
            };
            timer.Start();
        }

        /// <summary>Answers the next message box with this caption, keeping its text.</summary>
        private Func<string> AnswerMessageBox(string caption, DialogResult answer = DialogResult.OK)
        {
            string text = null;
            WhenShown(caption, box =>
            {
                // The text comes from a non-public field of the message box form; the
                // null-conditional leaves text null if that field is absent, and the button is
                // still clicked.
                text = (string)box.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(box);
                // Captions may carry an ampersand mnemonic, so "&Yes" becomes "Yes" to match
                // DialogResult.Yes; First throws if no such button exists.
                box.Controls.OfType<Button>().First(button => button.Text.Replace("&", "") == answer.ToString()).PerformClick();
            });
            // The getter returns null until the box has been answered, which lets callers poll it.
            return () => text;
        }

        private static void PumpUntil(Func<bool> done, int timeout = 60000)
        {
            // Polls every 50 ms while pumping messages so timers and posted continuations run;
            // with the default 60000 ms it stops after 1200 rounds and fails the assertion instead
            // of hanging.
            for (var waited = 0; !done() && waited < timeout; waited += 50)
            {
                Application.DoEvents();
                Thread.Sleep(50);
            }

            Assert.True(done());
        }

        private static Form1 ShowMainWindow()
        {
            var form = new Form1();
            form.Show();
            return form;
        }

        /// <summary>
        /// The name is expanded to the item key, e.g. "search" becomes searchToolStripButton;
        /// Single requires exactly one ToolStrip on the form.
        /// </summary>
        private static void Click(Form form, string button) =>
            form.Controls.OfType<ToolStrip>().Single().Items[button + "ToolStripButton"].PerformClick();

        /// <summary>
        /// Searches all descendants and requires exactly one match.
        /// </summary>
        private static T Find<T>(Control parent, string name) where T : Control => (T)parent.Controls.Find(name, true).Single();

        [Fact]
        public void SecondCopyBringsTheFirstForwardAndExits()
        {
            var program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WirelessConfigurationApplication.exe");
            using (var first = Process.Start(new ProcessStartInfo("mono", $"\"{program}\"") { UseShellExecute = false }))
            {
                // WaitForExit returning false after 5 s means the first copy is still running,
                // which the second copy must find.
                Assert.False(first.WaitForExit(5000));
                using (var second = Process.Start(new ProcessStartInfo("mono", $"\"{program}\"") { UseShellExecute = false }))
                {
                    // The second copy must exit by itself within 20 s with code 0 while the first
                    // stays up.
                    Assert.True(second.WaitForExit(20000));
                    Assert.Equal(0, second.ExitCode);
                }

                Assert.False(first.HasExited);
                first.Kill();
            }
        }

        [Fact]
        public void ErrorReportShowsTitleVersionErrorInnerErrorAndData() => FormsThread.Run(() =>
        {
            var error = new InvalidOperationException("outer failure", new TimeoutException("inner failure"));
            error.Data["Adapter"] = "PLR-000001";
            // The answer is queued before ShowException because the message box blocks until
            // answered.
            var text = AnswerMessageBox("Wireless Configuration Application");
            Program.ShowException(error);
            Assert.StartsWith("Wireless Configuration Application Version 1.0.0.0", text());
            Assert.Contains("outer failure", text());
            Assert.Contains("inner failure", text());
            Assert.Contains("Adapter : PLR-000001", text());
        });

        [Fact]
        public void SearchListsTheAdaptersAndDiagnosticsShowsTheLog() => FormsThread.Run(() =>
        {
            var form = ShowMainWindow();
            Click(form, "diagnostics");
            var diagnostics = Pelroria.Windows.Forms.Mediator.GetForm("FormDiagnostics");
            Click(form, "search");
            var list = Find<ListView>(form, "deviceListView");
            // The test treats the search button being enabled again as the end of the search; one
            // more DoEvents lets pending list updates land.
            PumpUntil(() => form.Controls.OfType<ToolStrip>().Single().Items["searchToolStripButton"].Enabled);
            Application.DoEvents();

            // Rows are keyed by MAC address, and their subitems run name, IP address, MAC and
            // status.
            var row = list.Items["00:50:C2:A0:00:02"];
            Assert.Equal(new[] { "PLR-NET-A", "10.77.0.2", "00:50:C2:A0:00:02", "Online" }, row.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(s => s.Text));
            Assert.Equal(3, list.Items.Count);
            Assert.Contains("Interface information for", diagnostics.Controls[0].Text);
            Assert.Contains("Search Finished.", diagnostics.Controls[0].Text);
        });

        [Fact]
        public void FavoritesAreAddedOnceRemovedAfterYesAndSaved() => FormsThread.Run(() =>
        {
            // Seeds the favorites file with one address before the window loads it.
            new FavoritesManager(Favorites).SaveFavorites(new[] { "10.77.0.6" });
            var form = ShowMainWindow();
            var closed = false;
            WhenShown("FavoritesForm", favorites =>
            {
                var list = Find<ListView>(favorites, "favoritesListView");
                var newButton = favorites.Controls.OfType<ToolStrip>().Single().Items["newToolStripButton"];
                foreach (var address in new[] { "10.77.0.9", "10.77.0.9", "10.77.0.6" })
                {
                    WhenShown("NewFavoriteAdapterForm", dialog =>
                    {
                        Find<TextBox>(dialog, "txtIPAddress").Text = address;
                        Find<Button>(dialog, "btnOk").PerformClick();
                    });
                    newButton.PerformClick();
                }

                Assert.Equal(new[] { "10.77.0.6", "10.77.0.9" }, list.Items.Cast<ListViewItem>().Select(i => i.Text));
                Assert.True(list.Items["10.77.0.6"].Selected);
                Assert.Equal(new[] { "10.77.0.6", "10.77.0.9" }, new FavoritesManager(Favorites).LoadFavorites());

                list.Items["10.77.0.9"].Selected = true;
                // With both items selected, removal asks for confirmation: No keeps both, Yes
                // removes both.
                AnswerMessageBox("Delete Multiple Items", DialogResult.No);
                favorites.Controls.OfType<ToolStrip>().Single().Items["removeToolStripButton"].PerformClick();
                Assert.Equal(2, list.Items.Count);
                AnswerMessageBox("Delete Multiple Items", DialogResult.Yes);
                favorites.Controls.OfType<ToolStrip>().Single().Items["removeToolStripButton"].PerformClick();
                Assert.Empty(list.Items);
                favorites.Close();
                closed = true;
            });
            // The favorites form is modal, so the callback above runs inside its loop and this
            // click returns only after the form is closed.
            Click(form, "favorites");
            Assert.True(closed);
            Assert.Empty(new FavoritesManager(Favorites).LoadFavorites());
        });

        /// <summary>Configure: the settings shown are changed, and OK saves them to the adapter.</summary>
        private void Configure(Form1 form, Action<Murata1ZMSettings> change)
        {
            var saved = false;
            WhenShown("ConfigurationDialog", dialog =>
            {
                // The property grid edits the settings object in place, so the changes made here
                // are what OK saves.
                change((Murata1ZMSettings)Find<PropertyGrid>(dialog, "propertyGrid").SelectedObject);
                Find<Button>(dialog, "btnOk").PerformClick();
                saved = true;
            });
            Click(form, "configure");
            // After OK is clicked, the sleep and extra pump give the asynchronous save time to
            // reach the adapter.
            PumpUntil(() => saved);
            Thread.Sleep(500);
            Application.DoEvents();
        }

        private static Murata1ZMSettings AdapterSettings()
        {
            var device = new Murata1ZMDevice(Vendor, new Murata1ZMSettings());
            // Task.Run keeps the awaited work off the forms thread, so Wait cannot block the
            // thread its continuations need.
            Task.Run(device.GetConfigurationAsync).Wait();
            return device.Settings;
        }

        [Fact]
        public void ConfigureSavesResetsAndMovesIntoPairing() => FormsThread.Run(() =>
        {
            var form = ShowMainWindow();
            Configure(form, settings => settings.SSID = "Garage");
            Assert.Equal("Garage", AdapterSettings().SSID);

            Configure(form, settings => settings.ResetToDefaultSettings = true);
            Assert.Equal(string.Empty, AdapterSettings().SSID);

            string prompt = null;
            // Saving Bluetooth mode opens the pairing dialog; its label is read and the dialog
            // closed.
            WhenShown("BluetoothPairingDialog", dialog =>
            {
                prompt = Find<Label>(dialog, "label1").Text;
                dialog.Close();
            });
            Configure(form, settings => settings.SecurityType = SecurityType.Bluetooth);
            PumpUntil(() => prompt != null);
            Assert.Equal("Settings saved successfully!", prompt);
            Assert.Equal(SecurityType.Bluetooth, AdapterSettings().SecurityType);
        });

        private string Pair()
        {
            // The dialog gets this test's network settings path, so pairing writes to the file
            // checked afterwards.
            var dialog = new BluetoothPairingDialog(Vendor, false, _networkSettings);
            dialog.Show();
            // Both outcomes are queued because only one box appears; the unanswered timer stays
            // until Dispose.
            var success = AnswerMessageBox("Success");
            var error = AnswerMessageBox("Error");
            Find<Button>(dialog, "btnPair").PerformClick();
            PumpUntil(() => success() != null || error() != null);
            return success() ?? error();
        }

        private static void SetBluetoothMode()
        {
            // Starts from the adapter's current settings so only the security type changes.
            var device = new Murata1ZMDevice(Vendor, AdapterSettings());
            device.Settings.SecurityType = SecurityType.Bluetooth;
            Task.Run(device.SetConfigurationAsync).Wait();
        }

        [Fact]
        public void PairingWritesTheNetworkSettingsFile() => FormsThread.Run(() =>
        {
            SetBluetoothMode();
            Assert.StartsWith("Pairing completed successfully!", Pair());
            Assert.Equal("0", AdapterState("pairing"));
            Assert.Equal("020000000002 PLR-000001", File.ReadAllText(Pairings).Trim());
            Assert.Equal("[WirelessMode]\r\nMode=Bluetooth\r\n[Bluetooth]\r\nName=PLR-000001\r\nMacAddress=02:00:00:00:00:02\r\n",
                File.ReadAllText(_networkSettings));
        });

        [Fact]
        public void PairingRefusesAnAdapterNotInBluetoothModeOrNeverSeen() => FormsThread.Run(() =>
        {
            // Without SetBluetoothMode the adapter is not in Bluetooth mode, so pairing is
            // refused.
            Assert.StartsWith("The adapter is not configured for Bluetooth.", Pair());

            SetBluetoothMode();
            // With this bt_mac entry appended to the state file, pairing fails and no network
            // settings file is written.
            File.AppendAllText(State, "bt_mac=000000000000\n");
            Assert.Equal("Failed to pair the adapter.", Pair());
            Assert.False(File.Exists(_networkSettings));
        });
    }
}
