/*
 * Pairs a wireless adapter attached over USB with this PC over Bluetooth, and records the result
 * in a profile-style settings file. Clicking Pair reads the adapter's settings over USB and checks
 * that its security type is Bluetooth. It then removes any cached device with the adapter's
 * Bluetooth MAC, puts the adapter into pairing mode, searches for it by device name and pairs it.
 * Pairing mode is switched off and the radios are disposed whatever the outcome. Only a successful
 * pairing writes the mode, name and MAC to the file, and every exit from the click handler
 * restores the cursor, button, instructions label and header text.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Pelroria;
using WirelessConfigurationApplication.Bluetooth;

namespace WirelessConfigurationApplication
{
	public class BluetoothPairingDialog : Form
	{
		/// <summary>
		/// Passed to both the USB device factory and the device constructor to pick which attached
		/// adapter is used.
		/// </summary>
		private readonly string _rp1210VendorId;
		/// <summary>
		/// Target file for the WritePrivateProfileString calls after a successful pairing; the
		/// constructor rejects null.
		/// </summary>
		private readonly string _networkSettingsFilePath;
		/// <summary>
		/// Header text as designed, captured so the click handler's outer finally can restore it
		/// after the continuation message has replaced it.
		/// </summary>
		private readonly string _originalLabelText;

		private IContainer components;
		private Panel formBottomPanel;
		private Button btnCancel;
		private Label label1;
		private Label label2;
		private Button btnPair;
		private Label lblPairInstructions;
		private Label label4;

		#region DLLImports

		/// <summary>
		/// Writes Key=Value under [Section] in the named file; the calls below do not read its
		/// return value.
		/// </summary>
		[DllImport("kernel32.dll")]
		private static extern bool WritePrivateProfileString(string lpAppName, string lpKeyName, string lpString, string lpFileName);

		#endregion

		#region Constructors

		/// <summary>Initializes a new instance of the <see cref="BluetoothPairingDialog"/> class.</summary>
		/// <param name="rp1210VendorId">The RP1210 vendor id.</param>
		/// <param name="isContinuationFromSaveConfiguration">Used to know if we are jumping from another workflow</param>
		/// <param name="networkSettingsFilePath">The network settings file path.</param>
		/// <exception cref="ArgumentNullException">Thrown if a null argument passed</exception>
		public BluetoothPairingDialog(string rp1210VendorId, bool isContinuationFromSaveConfiguration, string networkSettingsFilePath)
		{
			InitializeComponent();
			_rp1210VendorId = rp1210VendorId ?? throw new ArgumentNullException("rp1210VendorId");
			_networkSettingsFilePath = networkSettingsFilePath ?? throw new ArgumentNullException("networkSettingsFilePath");
			// Must run after InitializeComponent has created label1 and before the continuation
			// message overwrites its text.
			_originalLabelText = label1.Text;

			if (isContinuationFromSaveConfiguration)
			{
				label1.Text = "Settings saved successfully!";
			}
		}

		#endregion

		private void BluetoothPairing_Load(object sender, EventArgs e)
		{
			// The designer leaves this label visible with sample text, so it is hidden until a
			// pairing attempt starts.
			lblPairInstructions.Visible = false;
		}

		private async void btnPair_Click(object sender, EventArgs e)
		{
			try
			{
				Cursor = Cursors.AppStarting;
				// Disabled so a second click cannot start an overlapping attempt while this async
				// handler awaits; the outer finally re-enables it.
				btnPair.Enabled = false;

				var adapterSettings = await LoadUsbConnectedAdapterSettings();
				// Null means the read failed (the error was already shown) or the device was not
				// the expected type; returning here still runs the outer finally.
				if (adapterSettings == null)
					return;

				if (adapterSettings.SecurityType != SecurityType.Bluetooth)
				{
					MessageBox.Show("The adapter is not configured for Bluetooth.\r\n\r\nTo change the adapter configuration, click Configure on the application toolbar.",
									"Error",
									MessageBoxButtons.OK, MessageBoxIcon.Stop);

					Close();
					return;
				}

				lblPairInstructions.Text = "The adapter is now in pairing mode.\r\n\r\nSearching for Bluetooth signal...";
				lblPairInstructions.Visible = true;
				
				// Used only for the enable and disable pairing-mode calls below.
				var device = new Murata1ZMDevice(_rp1210VendorId, adapterSettings);
				string errorText = null;
				bool pairingWasSuccessful = false;

				// Discover and remove device, discover and add device...
				var radios = BluetoothRadio.FindAllRadios();

				// Any exception from removal, search or pairing is caught so its message can be
				// shown. The finally leaves pairing mode and disposes the radios before the result
				// dialog appears.
				try
				{
					// Finds the cached entry by the Bluetooth MAC that the USB read supplied, so
					// it can be removed and pairing can start from a clean state.
					BluetoothDevice btDevice = await BluetoothMethods.FindCachedDeviceByMacAddressAsync(adapterSettings.BluetoothHardwareAddress, radios);
					await BluetoothMethods.RemoveDeviceAsync(btDevice);

					// NPC-111 - Give some time for the device to be removed otherwise, it can stay there resulting in error when
					//           later trying to pair on a clean state.
					await Task.Delay(TimeSpan.FromSeconds(5));
					
					// NPC-110 - Ensure at least 500ms between operations for the pairing
					await device.EnablePairBluetoothAsync();
					await Task.Delay(TimeSpan.FromMilliseconds(500));

					// Searching for pairing device
					int retryCount = 5;
					// Up to five searches, each passing 5 to FindDeviceByNameAsync; the loop stops
					// at the first non-null device. If all five fail, btDevice stays null and
					// pairingWasSuccessful stays false.
					for (var retry = 0; retry < retryCount; retry++)
					{
						btDevice = await BluetoothMethods.FindDeviceByNameAsync(adapterSettings.DeviceName, radios, 5);
						
						if (btDevice != null)
							break;
					}
					
					if (btDevice != null)
					{
						lblPairInstructions.Text = "Device found.\r\n\r\nWhen prompted by Microsoft Windows, accept the new Bluetooth® device.";

						pairingWasSuccessful = await BluetoothMethods.PairAsync(btDevice);
					}
				}
				catch (Exception exception)
				{
					Console.WriteLine(exception);
					// A pairing that returns false without throwing leaves this null, so only the
					// generic failure text is shown.
					errorText = exception.Message;
				}
				finally
				{
					// In success or error, we need to disable the Pair Bluetooth mode
					try
					{
						// Errors from leaving pairing mode are swallowed so they cannot hide the
						// pairing outcome or skip the radio disposal.
						await device.DisablePairBluetoothAsync();
					}
					catch {}
					
					// Free unmanaged resources
					foreach (var radio in radios)
					{
						radio.Dispose();
					}
				}

				// Writes three keys: Mode=Bluetooth under [WirelessMode], and Name and MacAddress
				// under [Bluetooth], both taken from the USB-read settings.
				if (pairingWasSuccessful)
				{
					// It was successful. We want to save the wireless mode and bluetooth info to the network settings file
					WritePrivateProfileString("WirelessMode",
					                          "Mode",
					                          "Bluetooth",
					                          _networkSettingsFilePath);

					WritePrivateProfileString("Bluetooth",
					                          "Name",
					                          adapterSettings.DeviceName, 
					                          _networkSettingsFilePath);

					WritePrivateProfileString("Bluetooth",
					                          "MacAddress",
					                          adapterSettings.BluetoothHardwareAddress,
					                          _networkSettingsFilePath);

					var message = $"Pairing completed successfully!{Environment.NewLine}" +
					              $"{Environment.NewLine}{Environment.NewLine}" +
					              $"Unplug USB and connect the DLA+ 3.0 to a vehicle to enable Bluetooth.{Environment.NewLine}" +
					              $"{Environment.NewLine}Click search to find and select your adapter.";
					
					// Show the user the instructions for going on with Bluetooth
					MessageBox.Show(message, "Success", MessageBoxButtons.OK, MessageBoxIcon.Information);
				}
				else
				{
					string message = "Failed to pair the adapter.";

					// For example, errorText "Timeout" produces: Failed to pair the adapter., a
					// blank line, then Error: "Timeout".
					if (!string.IsNullOrEmpty(errorText))
						message += Environment.NewLine + Environment.NewLine + "Error: \"" + errorText + "\"";

					MessageBox.Show(message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
				}
			}
			finally
			{
				// Runs on every exit, including the early return on null settings and the Close
				// for a non-Bluetooth adapter.
				Cursor = Cursors.Default;
				btnPair.Enabled = true;
				lblPairInstructions.Visible = false;
				label1.Text = _originalLabelText;
			}
		}

		/// <summary>
		/// Reads the attached adapter over USB, refreshes its configuration, then stores the MAC
		/// addresses and version strings read from the wireless module in its Settings. Returns
		/// null if the device is not a Murata1ZMDevice, or if any step throws, in which case the
		/// message is shown first.
		/// </summary>
		private async Task<Murata1ZMSettings> LoadUsbConnectedAdapterSettings()
		{
			Murata1ZMSettings destinationSettings = null;
			
			try
			{
				// get the device attached over USB
				IDevice attachedDevice = await UsbDeviceFactory.GetAttachedUsbDeviceAsync(_rp1210VendorId);

				// update the values from the attached device
				await attachedDevice.GetConfigurationAsync();
				if (attachedDevice is Murata1ZMDevice murataDevice)
				{
					// The first out value is discarded; only the Wi-Fi and Bluetooth addresses and
					// versions and the firmware version are kept.
					murataDevice.ReadWirelessModuleMacAddressAndVersionInfo(out _, out string wiFiMacAddress, out string wiFiDriverVersion,
					                                                        out string wirelessFirmwareVersion, out string btMacAddress,
					                                                        out string btDriverVersion);

					murataDevice.Settings.WirelessFirmwareVersion = wirelessFirmwareVersion;
					murataDevice.Settings.WiFiHardwareAddress = wiFiMacAddress;
					murataDevice.Settings.WiFiDriverVersion = wiFiDriverVersion;
					murataDevice.Settings.BluetoothHardwareAddress = btMacAddress;
					murataDevice.Settings.BluetoothDriverVersion = btDriverVersion;
					
					destinationSettings = murataDevice.Settings;
				}
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Stop);
			}

			return destinationSettings;
		}

		#region Windows Form Designer generated code

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// btnCancel carries DialogResult.Cancel, so it closes the dialog without a click handler
		/// when the dialog is shown modally.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(BluetoothPairingDialog));
			formBottomPanel = new Panel();
			label4 = new Label();
			btnCancel = new Button();
			label1 = new Label();
			label2 = new Label();
			btnPair = new Button();
			lblPairInstructions = new Label();
			formBottomPanel.SuspendLayout();
			SuspendLayout();
			// 
			// formBottomPanel
			// 
			formBottomPanel.Controls.Add(label4);
			formBottomPanel.Controls.Add(btnCancel);
			formBottomPanel.Dock = DockStyle.Bottom;
			formBottomPanel.Location = new Point(0, 135);
			formBottomPanel.Name = "formBottomPanel";
			formBottomPanel.Padding = new Padding(3);
			formBottomPanel.Size = new Size(465, 42);
			formBottomPanel.TabIndex = 6;
			// 
			// label4
			// 
			label4.BorderStyle = BorderStyle.Fixed3D;
			label4.Dock = DockStyle.Top;
			label4.Location = new Point(3, 3);
			label4.Name = "label4";
			label4.Size = new Size(459, 2);
			label4.TabIndex = 2;
			// 
			// btnCancel
			// 
			btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(378, 11);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new Size(75, 23);
			btnCancel.TabIndex = 1;
			btnCancel.Text = "&Close";
			btnCancel.UseVisualStyleBackColor = true;
			// 
			// label1
			// 
			label1.AutoSize = true;
			label1.Location = new Point(12, 9);
			label1.Name = "label1";
			label1.Size = new Size(419, 13);
			label1.TabIndex = 7;
			label1.Text = "Connect the DLA+ 3.0 Wireless Adapter that you want to pair to this PC via Bluetooth®.";
			// 
			// label2
			// 
			label2.AutoSize = true;
			label2.Location = new Point(12, 36);
			label2.Name = "label2";
			label2.Size = new Size(270, 13);
			label2.TabIndex = 8;
			label2.Text = "Click the Pair button when you are ready to start pairing.";
			// 
			// btnPair
			// 
			btnPair.Location = new Point(12, 66);
			btnPair.Name = "btnPair";
			btnPair.Size = new Size(75, 23);
			btnPair.TabIndex = 9;
			btnPair.Text = "Pair";
			btnPair.UseVisualStyleBackColor = true;
			btnPair.Click += btnPair_Click;
			// 
			// lblPairInstructions
			// 
			lblPairInstructions.AutoSize = true;
			lblPairInstructions.Location = new Point(93, 66);
			lblPairInstructions.Name = "lblPairInstructions";
			lblPairInstructions.Size = new Size(364, 39);
			lblPairInstructions.TabIndex = 10;
			lblPairInstructions.Text = "The adapter is now in pairing mode.\r\n\r\nWhen prompted by Microsoft Windows, accept the new Bluetooth® device.";
			// 
			// BluetoothPairingDialog
			// 
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new Size(465, 177);
			Controls.Add(lblPairInstructions);
			Controls.Add(btnPair);
			Controls.Add(label2);
			Controls.Add(label1);
			Controls.Add(formBottomPanel);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			Icon = (Icon)resources.GetObject("$this.Icon");
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "BluetoothPairingDialog";
			ShowInTaskbar = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "Bluetooth® Pairing";
			Load += BluetoothPairing_Load;
			formBottomPanel.ResumeLayout(false);
			ResumeLayout(false);
			PerformLayout();
		}

		#endregion
	}
}
