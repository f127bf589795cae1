/*
 * Detects which wireless module is attached over the RP1210 USB link and builds the matching
 * IDevice. It connects with the same wireless-config protocol string and device id as
 * Murata1ZMDevice, asks for the module type with a one-byte command and maps that byte to a
 * device. The probing session is disposed before the device is returned, and the Murata1ZMDevice
 * later opens its own sessions from the same vendor id.
 */
using System;
using System.Threading.Tasks;
using Pelroria.RP1210.Communication;


namespace Pelroria
{
    /// <summary>
    /// Utility class for connecting DUTs via USB.
    /// </summary>
    public static class UsbDeviceFactory
    {
        private static readonly string _nl = Environment.NewLine;

        /// <summary>
        /// These are the same values that Murata1ZMDevice connects with.
        /// </summary>
        private const string WEB_CONFIG_PROTOCOL_STR = "WIRELESS_CONFIG";
        private const short WEB_CONFIG_DEVICEID = 100;

        /// <summary>
        /// Asynchronously get the type of WiFi device connected via USB.
        /// </summary>
        /// <param name="rp1210VendorId">The RP1210 vendor id.</param>
        public static async Task<IDevice> GetAttachedUsbDeviceAsync(string rp1210VendorId)
        {
            // Because the method is async, this exception is placed on the returned task rather
            // than thrown at the call.
            if (rp1210VendorId == null)
            {
                throw new ArgumentNullException(nameof(rp1210VendorId));
            }

            return await Task.Run(() =>
            {
                IDevice device;
                using (var rp1210 = new RP1210Impl(rp1210VendorId))
                {
                    var returnCode = rp1210.Connect(WEB_CONFIG_DEVICEID, WEB_CONFIG_PROTOCOL_STR);

                    // Success is judged by IsConnected, and the return code only supplies the
                    // error text.
                    if(!rp1210.IsConnected)
                    {
                        throw new ApplicationException(
                            $"Failed to connect to the device.{_nl}{_nl}" +
                            $"Check your USB connection.{_nl}{_nl}" +
                            $"Error: ({returnCode}) {rp1210.GetErrorText(returnCode)}");
                    }

                    var buffer = new byte[1];
                    // The one-byte buffer is passed by ref and holds the module type afterwards.
                    returnCode = rp1210.SendCommand(RP1210SendCommands.GetWlanModuleType, ref buffer, Convert.ToInt16(buffer.Length));

                    if (returnCode != 0)
                    {
                        throw new ApplicationException(
                            $"Failed to detect wireless module type.{_nl}{_nl}" +
                            $"Error: ({returnCode}) {rp1210.GetErrorText(returnCode)}");
                    }

                    // Three byte values produce a Murata1ZMDevice: the Murata1ZM enum value, 0xFD
                    // and 0xFE. Type keeps the raw byte, so callers can still tell them apart.
                    // None and any other value throw.
                    switch ((WiFiDeviceType)buffer[0])
                    {
                        case WiFiDeviceType.None:
                            throw new ApplicationException("Device does not contain a WiFi module.");

                        case WiFiDeviceType.Murata1ZM:
                        case (WiFiDeviceType)0xFD:
                        case (WiFiDeviceType)0xFE:
                            {
                                device = new Murata1ZMDevice(rp1210VendorId, new Murata1ZMSettings());
                                device.Type = (WiFiDeviceType)buffer[0];
                            }
                            break;

                        default:
                            throw new ApplicationException($"Received invalid wireless module type value ({buffer[0]})");
                    }
                }

                return device;
            });
        }
    }
}
