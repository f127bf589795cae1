/*
 * Hosts the main window, whose toolbar starts each workflow. Search builds a DeviceFinder from the
 * application settings and fills the list as adapters are reported. Configure reads the attached
 * USB adapter, lets the user edit its settings and writes them back. Pair, Favorites and
 * Diagnostics open their own windows. Settings.Default supplies the vendor id and file paths to
 * every workflow, and each handler reads it afresh when clicked. Only the search button is kept in
 * a field, because the search handlers must disable it and re-enable it from the finder's
 * completion event.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using Pelroria;
using Pelroria.Windows.Forms;
using WirelessConfigurationApplication.Properties;

namespace WirelessConfigurationApplication
{
	/// <summary>
	/// The main window: a toolbar for the workflows and the list of adapters a search finds.
	/// </summary>
	public class Form1 : Form
	{
		/// <summary>
		/// Disabled while a search runs and enabled again when the finder reports completion.
		/// </summary>
		private readonly ToolStripButton searchButton;
		private readonly DeviceListView deviceListView;

		public Form1()
		{
			var toolStrip = new ToolStrip { Name = "toolStrip", GripStyle = ToolStripGripStyle.Hidden };
			searchButton = AddButton(toolStrip, "&Search", SearchClick);
			AddButton(toolStrip, "&Configure", ConfigureClick);
			AddButton(toolStrip, "&Pair", PairClick);
			AddButton(toolStrip, "&Favorites", FavoritesClick);
			AddButton(toolStrip, "&Diagnostics", DiagnosticsClick);

			deviceListView = new DeviceListView
			{
				Name = "deviceListView",
				Dock = DockStyle.Fill,
				FullRowSelect = true,
				GridLines = true,
				View = View.Details
			};
			deviceListView.Columns.Add("Name", 180);
			deviceListView.Columns.Add("IP Address", 120);
			deviceListView.Columns.Add("MAC Address", 130);
			deviceListView.Columns.Add("Status", 90);

			// The list is added before the toolbar on purpose: WinForms docks the last-added
			// control first, so the toolbar takes the top edge and the Fill list gets the rest.
			// The other order would put the list's first rows under the toolbar.
			Controls.Add(deviceListView);
			Controls.Add(toolStrip);
			ClientSize = new Size(560, 320);
			Name = "Form1";
			Text = $"{Program.GetAppName()} {Program.GetVersion()}";
		}

		private static ToolStripButton AddButton(ToolStrip toolStrip, string text, EventHandler click)
		{
			// Strips the mnemonic ampersand and lowercases the label, so "&Diagnostics" gives
			// "diagnosticsToolStripButton".
			var button = new ToolStripButton(text) { Name = text.TrimStart('&').ToLowerInvariant() + "ToolStripButton" };
			button.Click += click;
			toolStrip.Items.Add(button);
			return button;
		}

		private void SearchClick(object sender, EventArgs e)
		{
			var settings = Settings.Default;
			// A new finder is built for every search, so each search starts with its own event
			// subscriptions and the current settings.
			var finder = new DeviceFinder(settings.OemId, settings.BluetoothNamePrefix, settings.RP1210VendorId,
				new FavoritesManager(Path.GetFullPath(settings.FavoritesFile)));
			// The finder raises its events on its own thread.
			finder.DeviceFound += device => BeginInvoke((MethodInvoker)(() => deviceListView.AddDevice(device)));
			finder.FindComplete += _ => BeginInvoke((MethodInvoker)(() => searchButton.Enabled = true));
			// Handlers are attached and the list is cleared before FindDevices, so a device
			// reported early is neither missed nor wiped.
			deviceListView.Items.Clear();
			searchButton.Enabled = false;
			finder.FindDevices();
		}

		private async void ConfigureClick(object sender, EventArgs e)
		{
			var settings = Settings.Default;
			try
			{
				Cursor = Cursors.WaitCursor;
				var device = await UsbDeviceFactory.GetAttachedUsbDeviceAsync(settings.RP1210VendorId);
				await device.GetConfigurationAsync();
				// The wait cursor is dropped before the modal settings dialog opens.
				Cursor = Cursors.Default;
				// Any device other than a Murata1ZMDevice, or a dialog closed without OK, ends the
				// flow here with nothing written to the adapter.
				if (!(device is Murata1ZMDevice murataDevice) || ShowSettings(murataDevice.Settings) != DialogResult.OK)
				{
					return;
				}

				Cursor = Cursors.WaitCursor;
				await murataDevice.SetConfigurationAsync();
				Cursor = Cursors.Default;
				// After a factory reset the pairing step is skipped. Otherwise a Bluetooth
				// security type leads straight into pairing, with true as the second dialog
				// argument where the Pair button passes false.
				if (!murataDevice.Settings.ResetToDefaultSettings && murataDevice.Settings.SecurityType == SecurityType.Bluetooth)
				{
					using (var dialog = new BluetoothPairingDialog(settings.RP1210VendorId, true, Path.GetFullPath(settings.NetworkSettingsFile)))
					{
						dialog.ShowDialog(this);
					}
				}
			}
			catch (Exception exception)
			{
				// Failures in reading, writing or pairing all land here. In an async void handler
				// an uncaught exception would have no caller to reach.
				MessageBox.Show(this, exception.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}
			finally
			{
				// Also covers an exception thrown while the wait cursor is on.
				Cursor = Cursors.Default;
			}
		}

		/// <summary>
		/// Shows the adapter's settings in a PropertyGrid; ResetToDefaultSettings asks for a factory reset.
		/// </summary>
		private DialogResult ShowSettings(Murata1ZMSettings adapterSettings)
		{
			// The PropertyGrid edits adapterSettings in place, so Cancel does not undo changes
			// made in the grid. Those changes are simply not written, because ConfigureClick
			// writes only after OK.
			using (var dialog = new Form { Name = "ConfigurationDialog", Text = "Adapter Configuration", ClientSize = new Size(420, 480) })
			{
				var grid = new PropertyGrid { Name = "propertyGrid", Dock = DockStyle.Fill, SelectedObject = adapterSettings };
				// Right-to-left flow with Cancel added first puts Cancel at the right edge and OK
				// beside it.
				var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 34 };
				var cancel = new Button { Name = "btnCancel", Text = "&Cancel", DialogResult = DialogResult.Cancel };
				var ok = new Button { Name = "btnOk", Text = "&OK", DialogResult = DialogResult.OK };
				buttons.Controls.AddRange(new Control[] { cancel, ok });
				dialog.Controls.Add(grid);
				dialog.Controls.Add(buttons);
				dialog.AcceptButton = ok;
				dialog.CancelButton = cancel;
				// Each button's DialogResult closes the dialog with that result, and Enter and Esc
				// reach the buttons through AcceptButton and CancelButton.
				return dialog.ShowDialog(this);
			}
		}

		private void PairClick(object sender, EventArgs e)
		{
			var settings = Settings.Default;
			using (var dialog = new BluetoothPairingDialog(settings.RP1210VendorId, false, Path.GetFullPath(settings.NetworkSettingsFile)))
			{
				dialog.ShowDialog(this);
			}
		}

		private void FavoritesClick(object sender, EventArgs e)
		{
			using (var dialog = new FavoritesForm(new FavoritesManager(Path.GetFullPath(Settings.Default.FavoritesFile))))
			{
				dialog.ShowDialog(this);
			}
		}

		private void DiagnosticsClick(object sender, EventArgs e)
		{
			// Reuses the diagnostics window Mediator returns under that name, if there is one,
			// instead of opening a second window. Show is modeless, so the main window stays
			// usable.
			var diagnostics = Mediator.GetForm("FormDiagnostics") ?? new FormDiagnostics();
			diagnostics.Show();
			diagnostics.BringToFront();
		}
	}
}
