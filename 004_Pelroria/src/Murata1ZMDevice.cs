/*
 * Drives a wireless module through an RP1210 link. Every public operation builds its own
 * RP1210Impl from the stored vendor id and connects with the wireless-config protocol string and
 * device id. It then issues SendCommand or IoctlSetConfig requests and disposes the session
 * through a using block, so no connection is shared between calls. The async methods only move
 * that blocking work onto a thread-pool task, while the MAC and version read runs on the caller's
 * thread. Configuration passes through the shared Settings object: SetConfigurationAsync
 * serializes it and sends the bytes, or sends a factory reset and then a device reset, and
 * GetConfigurationAsync fills it from the reply. Most private helpers wrap failures in
 * ApplicationException with the original as inner exception, but CycleDevice swallows them.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Pelroria.RP1210.Communication;


namespace Pelroria
{
    /// <summary>
    ///  Murata 1ZM wireless module.
    /// </summary>
    public class Murata1ZMDevice : IDevice
    {
        /// <summary>
        /// Cast to byte and sent as the SCONFIG value of the Bluetooth pairing ioctl, so 0 and 1
        /// are what the module receives.
        /// </summary>
        private enum BluetoothPairingState : byte
        {
            Disable = 0,
            Enable = 1
        }

        /// <summary>
        /// Cast to byte and sent as the single payload byte of WLAN_MODULE_CONTROL, so 0 and 1 are
        /// the values on the wire.
        /// </summary>
        private enum ModuleControlState : byte
        {
            Disable = 0,
            Enable = 1
        }

        /// <summary>
        /// Every session opens with this protocol string and device id, and UsbDeviceFactory
        /// connects with the same pair. The short values below are command numbers passed to
        /// SendCommand and to IsSendCommandReturnCodeValid.
        /// </summary>
        private const string WEB_CONFIG_PROTOCOL_STR = "WIRELESS_CONFIG";
        private const short WEB_CONFIG_DEVICEID = 100;
        private const short GET_WIFI_CONFIG = 304;
        private const short RESET_WIFI_CONFIG = 306;
        private const short SET_WIFI_CONFIG = 307;
        private const short WLAN_MODULE_CONTROL = 309;
        private const short GET_WIFI_MAC_AND_VERSION = 310;

        /// <summary>
        /// Widths of the fixed fields in the GET_WIFI_MAC_AND_VERSION reply: 33 bytes for the name
        /// and each driver version, 128 for the firmware version and 6 for each MAC.
        /// </summary>
        private const int FIRMWAREINFOLENGTH = 33;
        private const int WLANVERLENGTH = 128;
        private const int MACLENGTH = 6;

        private readonly string _rp1210VendorId;

        /// <summary>
        /// The wireless module settings.
        /// </summary>
        public Murata1ZMSettings Settings { get; }

        /// <summary>
        /// The device type.
        /// </summary>
        public WiFiDeviceType Type { get; set; }

        /// <summary>
        /// Constructor for Murata1ZMDevice
        /// </summary>
        /// <param name="rp1210VendorId">The wireless module's RP1210 vendor id.</param>
        /// <param name="settings">The wireless module's <see cref="Murata1ZMSettings"/>.</param>
        public Murata1ZMDevice(string rp1210VendorId, Murata1ZMSettings settings)
        {
            // Both arguments are required, because every operation builds an RP1210Impl from the
            // vendor id and the configuration methods read and write Settings.
            _rp1210VendorId = rp1210VendorId ?? throw new ArgumentNullException(nameof(rp1210VendorId));
            Settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>
        /// Enable the wireless DUT's WiFi module.
        /// </summary>
        public async Task EnableWiFiAsync()
        {
            // Task.Run only moves the blocking RP1210 calls off the caller's thread. Awaiting it
            // rethrows any exception from Connect or WifiModuleControlImpl.
            await Task.Run(() =>
            {
                using (var rp1210 = new RP1210Impl(_rp1210VendorId))
                {
                    Connect(rp1210, WEB_CONFIG_DEVICEID, WEB_CONFIG_PROTOCOL_STR);
                    WifiModuleControlImpl(rp1210, ModuleControlState.Enable);
                    // Disconnect runs only when both earlier steps succeed; on an exception the
                    // using block still disposes the session.
                    Disconnect(rp1210);
                }
            });
        }

        /// <summary>
        /// Disable the wireless DUT's WiFi module.
        /// </summary>
        public async Task DisableWiFiAsync()
        {
            await Task.Run(() =>
            {
                using (var rp1210 = new RP1210Impl(_rp1210VendorId))
                {
                    Connect(rp1210, WEB_CONFIG_DEVICEID, WEB_CONFIG_PROTOCOL_STR);
                    WifiModuleControlImpl(rp1210, ModuleControlState.Disable);
                    Disconnect(rp1210);
                }
            });
        }

        /// <summary>
        /// Enable the wireless DUT's Bluetooth module pairing.
        /// </summary>
        /// <remarks>
        /// Note: it appears as if there is a small delay between the enable command and the wireless module returning into a pairing state.
        /// </remarks>
        public async Task EnablePairBluetoothAsync()
        {
            await Task.Run(() =>
            {
                using (var rp1210 = new RP1210Impl(_rp1210VendorId))
                {
                    Connect(rp1210, WEB_CONFIG_DEVICEID, WEB_CONFIG_PROTOCOL_STR);
                    // Pairing is switched through IoctlSetConfig rather than through a SendCommand
                    // command number.
                    PairBluetoothControl(rp1210, BluetoothPairingState.Enable);
                    Disconnect(rp1210);
                }
            });
        }

        /// <summary>
        /// Disable the wireless DUT's Bluetooth pairing.
        /// </summary>
        /// <remarks>
        /// Note: it appears as if there is a small delay between the disable command and the wireless module returning into a connectable state.
        /// </remarks>
        public async Task DisablePairBluetoothAsync()
        {
            await Task.Run(() =>
            {
                using (var rp1210 = new RP1210Impl(_rp1210VendorId))
                {
                    Connect(rp1210, WEB_CONFIG_DEVICEID, WEB_CONFIG_PROTOCOL_STR);
                    PairBluetoothControl(rp1210, BluetoothPairingState.Disable);
                    Disconnect(rp1210);
                }
            });
        }

        /// <summary>
        /// Power cycle the wireless DUT.
        /// </summary>
        public async Task CycleDeviceAsync()
        {
            await Task.Run(() =>
            {
                using (var rp1210 = new RP1210Impl(_rp1210VendorId))
                {
                    Connect(rp1210, WEB_CONFIG_DEVICEID, WEB_CONFIG_PROTOCOL_STR);
                    // No Disconnect follows, because CycleDevice resets the module and ignores any
                    // error from the lost link, leaving the session to the using block.
                    CycleDevice(rp1210);
                }
            });
        }

        /// <summary>
        /// Read the wireless module's network MAC addresses and driver versions.
        /// </summary>
        /// <param name="deviceName">The wireless DUT's device name.</param>
        /// <param name="wifiMacAddress">The WiFi module's network MAC address as a 48-bit hexadecimal string. (EUI-48, not EUI-64)</param>
        /// <param name="wifiDriverVersion">The wlan driver version.</param>
        /// <param name="wirelessFirmwareVersion">The wireless module's firmware version.</param>
        /// <param name="bluetoothMacAddress">The Bluetooth module's network MAC address as a 48-bit hexadecimal string. (EUI-48, not EUI-64)</param>
        /// <param name="bluetoothDriverVersion">The Bluetooth module's driver version.</param>
        public void ReadWirelessModuleMacAddressAndVersionInfo(
            out string deviceName,
            out string wifiMacAddress, out string wifiDriverVersion, out string wirelessFirmwareVersion,
            out string bluetoothMacAddress, out string bluetoothDriverVersion)
        {
            // Runs synchronously on the caller's thread and does not call Disconnect, so the
            // session ends when the using block disposes it.
            using (var rp1210 = new RP1210Impl(_rp1210VendorId))
            {
                Connect(rp1210, WEB_CONFIG_DEVICEID, WEB_CONFIG_PROTOCOL_STR);

                var buffer = new byte[256];
                // The zero-filled array is passed by ref to SendCommand and is read as the reply
                // afterwards.
                var returnCode = rp1210.SendCommand(GET_WIFI_MAC_AND_VERSION, ref buffer, (short)buffer.Length);
                rp1210.IsSendCommandReturnCodeValid(GET_WIFI_MAC_AND_VERSION, returnCode);

                // The first two bytes hold the reply length in the machine's byte order, and the
                // payload starts at offset 2. A length above 254 or below zero makes the
                // MemoryStream constructor throw.
                var len = BitConverter.ToInt16(buffer, 0);
                // The stream is a window over buffer from index 2 with length len, so position 0
                // is buffer[2] and reads stop at the reported length.
                using (var stream = new MemoryStream(buffer, 2, len, true, true))
                {
                    stream.Seek(0, SeekOrigin.Begin);

                    using (var br = new BinaryReader(stream))
                    {
                        // Fields are read in wire order, which differs from the out-parameter
                        // order: name (33), firmware version (128), WiFi MAC (6), WiFi driver
                        // version (33), Bluetooth MAC (6) and Bluetooth driver version (33), 239
                        // bytes in all. ReadString and br.ReadBytes both advance the same stream
                        // position. When len is too short, ReadString can return null and
                        // ReadBytes fewer than six bytes.
                        deviceName = br.BaseStream.ReadString(FIRMWAREINFOLENGTH);

                        wirelessFirmwareVersion = br.BaseStream.ReadString(WLANVERLENGTH);

                        // Six bytes become colon-separated uppercase hex; for example, 00 1A 2B 3C
                        // 4D 5E gives "00:1A:2B:3C:4D:5E".
                        wifiMacAddress = BitConverter.ToString(br.ReadBytes(MACLENGTH)).Replace('-', ':');

                        wifiDriverVersion = br.BaseStream.ReadString(FIRMWAREINFOLENGTH);

                        bluetoothMacAddress = BitConverter.ToString(br.ReadBytes(MACLENGTH)).Replace('-', ':');

                        bluetoothDriverVersion = br.BaseStream.ReadString(FIRMWAREINFOLENGTH);
                    }
                }
            }
        }

        /// <summary>
        /// Set the wireless DUT's configuration and optionally reset to factory default settings.
        /// </summary>
        public async Task SetConfigurationAsync()
        {
            await Task.Run(() =>
            {
                using (var rp1210 = new RP1210Impl(_rp1210VendorId))
                {
                    Connect(rp1210, WEB_CONFIG_DEVICEID, WEB_CONFIG_PROTOCOL_STR);

                    // When the flag is set, the factory reset replaces the save, and the current
                    // Settings values are not sent at all.
                    if (Settings.ResetToDefaultSettings)
                    {
                        ResetWirelessSettingsToFactoryDefaults(rp1210);
                        // Returning here skips the Disconnect below, which therefore runs only
                        // after a save. ResetWirelessSettingsToFactoryDefaults ends with a device
                        // reset.
                        return;
                    }
                    else
                    {
                        using (var stream = new MemoryStream())
                        {
                            // SaveConfiguration writes into an empty stream, so its zero-fill loop
                            // does nothing. It produces a 350-byte record: 33 name, 33 SSID, 1
                            // security type, 1 key type, 2 key length, 256 key, 1 mode, 1 channel,
                            // 1 region, 4 access point address, 1 DHCP flag and four 4-byte
                            // station addresses.
                            Settings.SaveConfiguration(stream);
                            SetConfigurationImpl(rp1210, stream.ToArray());
                        }
                    }

                    Disconnect(rp1210);
                }
            });
        }
        
        /// <summary>
        /// Get the wireless DUT's configuration.
        /// </summary>
        public async Task GetConfigurationAsync()
        {
            await Task.Run(() =>
            {
                using (var rp1210 = new RP1210Impl(_rp1210VendorId))
                {
                    Connect(rp1210, WEB_CONFIG_DEVICEID, WEB_CONFIG_PROTOCOL_STR);
                    // The returned stream is a window over the reply buffer. LoadConfiguration
                    // seeks to its start and reads the fields in the order SaveConfiguration
                    // writes them. A reply too short for those reads makes BinaryReader throw, and
                    // that exception is not wrapped here.
                    var stream = GetConfigurationImpl(rp1210);
                    Settings.LoadConfiguration(stream);
                }
            });
        }

        /// <summary>
        /// The SCONFIG carries the pairing parameter and the state byte. A nonzero return code
        /// becomes an RP1210Exception with the driver's error text, and the catch below wraps it
        /// together with any other failure.
        /// </summary>
        private void PairBluetoothControl(IRP1210 rp1210, BluetoothPairingState bluetoothPairingState)
        {
            try
            {
                const uint CONFIG_COMMAND = (uint)RP1210IoctlConfigs.BLUETOOTH_PAIRING_MODE;
                var sc = new SCONFIG
                {
                    Parameter = CONFIG_COMMAND,
                    Value = (byte)bluetoothPairingState
                };

                var returnCode = rp1210.IoctlSetConfig(sc);

                if (returnCode != 0)
                {
                    var errorText = rp1210.GetErrorText(returnCode);
                    throw new RP1210Exception(returnCode, $"RP1210 IoctlSetConfig failed. Error: ({returnCode}) {errorText}");
                }
            }
            catch (Exception exception)
            {
                // The message names the requested direction; a failed Disable reads "Failed to
                // disable Bluetooth pairing." with the cause as inner exception.
                throw new ApplicationException($"Failed to {(bluetoothPairingState == BluetoothPairingState.Disable ? "disable" : "enable")} Bluetooth pairing.", exception);
            }
        }

        /// <summary>
        /// Sends the reset ioctl with a fixed value. The return code is discarded and every
        /// exception is swallowed, so this method reports no failure to its callers.
        /// </summary>
        private void CycleDevice(IRP1210 rp1210)
        {
            try
            {
                const uint CONFIG_COMMAND = (uint)RP1210IoctlConfigs.DEVICE_RESET;
                const uint CONFIG_VALUE = 0xDEADBEEF;

                var sc = new SCONFIG
                {
                    Parameter = CONFIG_COMMAND,
                    Value = CONFIG_VALUE
                };

                rp1210.IoctlSetConfig(sc);
            }
            catch (Exception)
            {
                // this connection is suppose to be cut (RESET command)
            }
        }
        
        /// <summary>
        /// Follows the same request pattern as PairBluetoothControl, with the test parameter and a
        /// fixed value. A nonzero return code becomes an RP1210Exception, which is wrapped with a
        /// test-specific message.
        /// </summary>
        private void StartBluetoothTest(IRP1210 rp1210)
        {
            try
            {
                const uint CONFIG_COMMAND = (uint)RP1210IoctlConfigs.BLUETOOTH_TEST;
                const uint CONFIG_VALUE = 0x0BADBEEF;

                var sc = new SCONFIG
                {
                    Parameter = CONFIG_COMMAND,
                    Value = CONFIG_VALUE
                };

                var returnCode = rp1210.IoctlSetConfig(sc);

                if (returnCode != 0)
                {
                    var errorText = rp1210.GetErrorText(returnCode);
                    throw new RP1210Exception(returnCode, $"RP1210 IoctlSetConfig failed. Error: ({returnCode}) {errorText}");
                }
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Failed to start the Bluetooth test.", exception);
            }
        }
        
        /// <summary>
        /// The payload is one byte, the enum value 0 or 1. Any failure is wrapped with a message
        /// naming the requested state.
        /// </summary>
        private void WifiModuleControlImpl(IRP1210 rp1210, ModuleControlState moduleControlState)
        {
            try
            {
                byte[] sendBuffer = { (byte)moduleControlState };
                var returnCode = rp1210.SendCommand(WLAN_MODULE_CONTROL, ref sendBuffer, (short)sendBuffer.Length);
                rp1210.IsSendCommandReturnCodeValid(WLAN_MODULE_CONTROL, returnCode);
            }
            catch (Exception exception)
            {
                throw new ApplicationException($"Failed to {(moduleControlState == ModuleControlState.Disable ? "disable" : "enable")} the WiFi module.", exception);
            }
        }

        /// <summary>
        /// Sends the serialized record unchanged, with the array length as the command length. Any
        /// failure is wrapped as a write failure.
        /// </summary>
        private void SetConfigurationImpl(IRP1210 rp1210, byte[] commandRequest)
        {
            try
            {
                var returnCode = rp1210.SendCommand(SET_WIFI_CONFIG, ref commandRequest, (short)commandRequest.Length);
                rp1210.IsSendCommandReturnCodeValid(SET_WIFI_CONFIG, returnCode);
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Failed to write the configuration.", exception);
            }
        }

        /// <summary>
        /// Receives the reply into a 2048-byte buffer whose first two bytes give the payload
        /// length. The returned MemoryStream shares that buffer from offset 2, so a length above
        /// 2046 or below zero throws inside the try and is reported as a read failure.
        /// </summary>
        private Stream GetConfigurationImpl(IRP1210 rp1210)
        {
            try
            {
                var buffer = new byte[2048];
                var returnCode = rp1210.SendCommand(GET_WIFI_CONFIG, ref buffer, (short)buffer.Length);

                rp1210.IsSendCommandReturnCodeValid(GET_WIFI_CONFIG, returnCode);

                var responseLength = BitConverter.ToInt16(buffer, 0);
                return new MemoryStream(buffer, 2, responseLength, true, true);
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Failed to read the WiFi configuration.", exception);
            }
        }

        private void ResetWirelessSettingsToFactoryDefaults(IRP1210 rp1210)
        {
            try
            {
                byte[] buffer = Array.Empty<byte>();
                // The reset command is sent with an empty payload and length 0.
                var returnCode = rp1210.SendCommand(RESET_WIFI_CONFIG, ref buffer, (short)buffer.Length);
                rp1210.IsSendCommandReturnCodeValid(RESET_WIFI_CONFIG, returnCode);
                // CycleDevice swallows its own errors, so only the reset command can produce the
                // wrapped failure.
                CycleDevice(rp1210);
            }
            catch (Exception exception)
            {
                throw new ApplicationException("Failed to reset wireless settings.", exception);
            }
        }

        /// <summary>
        /// Takes the concrete RP1210Impl and hands Connect's return code to
        /// IsConnectReturnCodeValid. Every public operation calls this before any command.
        /// </summary>
        private void Connect(RP1210Impl rp1210, short deviceId, string protocol)
        {
            var returnCode = rp1210.Connect(deviceId, protocol);
            rp1210.IsConnectReturnCodeValid(returnCode);
        }

        private void Disconnect(IRP1210 rp1210)
        {
            rp1210.Disconnect();
        }
    }
}
