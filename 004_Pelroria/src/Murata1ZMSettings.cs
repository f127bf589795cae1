using System;
using System.ComponentModel;
using System.IO;
using System.Net;
using Pelroria.Network;


namespace Pelroria
{
    /// <summary>
    /// Murata 1ZM wireless module.
    /// </summary>
    public class Murata1ZMSettings : IWiFiSettings
    {
        private string _deviceName;
        private string _wifiHardwareAddress;
        private string _bluetoothHardwareAddress;

        /// <summary>
        /// The constructor for Murata1ZMSettings.
        /// </summary>
        public Murata1ZMSettings()
        {
            // Zero addresses stand for unset values until a configuration is loaded or parsed.
            IPAddress = new IPAddress(0);
            AccessPointRegion = AccessPointRegion.US;
            AccessPointChannel = 0;
            AccessPointIpAddress = new IPAddress(0);

            StationEnableDhcp = true;
            StationIpAddress = new IPAddress(0);
            StationSubnetMask = new IPAddress(0);
            StationGatewayIpAddress = new IPAddress(0);
            StationDnsServerIpAddress = new IPAddress(0);

            OnlineStatus = OnlineStatus.Unreachable;
            SecurityType = SecurityType.None;
            SecurityKeyType = SecurityKeyType.Passphrase;
            ResetToDefaultSettings = false;
        }
        
        /// <summary>
        /// The type of WiFi device.
        /// </summary>
        [Browsable(false)]
        [Description("The type of WiFi device.")]
        public WiFiDeviceType WiFiDeviceType => WiFiDeviceType.Murata1ZM;

        /// <summary>
        /// The WiFi DUT's name.
        /// </summary>
        public string DeviceName
        {
            get
            {
                // An empty or null name is stored as "Unknown", so the getter never returns empty
                // and SaveConfiguration then writes "Unknown".
                if (string.IsNullOrEmpty(_deviceName))
                {
                    _deviceName = "Unknown";
                }

                return _deviceName;
            }
            set { _deviceName = value; }
        }

        /// <summary>
        /// The actual network IP address of the device.
        /// </summary>
        [Description("The actual network IP address of the device.")]
        public IPAddress IPAddress { get; set; }

        /// <summary>
        /// The current device mode. Can be Access Point = 2 or Station Mode = 0
        /// </summary>
        [Description("The current device mode. Can be Access Point = 2 or Station Mode = 0")]
        public DeviceMode DeviceMode { get; set; }

        /// <summary>
        /// The AP access channel.
        /// </summary>
        public byte AccessPointChannel { get; set; }

        /// <summary>
        /// Region code which indicates the area where radios are used and this determines the allowed channel values in the region. 
        /// </summary>
        public AccessPointRegion AccessPointRegion { get; set; }

        /// <summary>
        /// SSID of the WiFi network.
        /// </summary>
        public string SSID { get; set; }

        /// <summary>
        /// The configured Access Point IP address.
        /// </summary>
        [Description("The configured Access Point IP address.")]
        [DefaultValue(0)]
        public IPAddress AccessPointIpAddress { get; set; }

        /// <summary>
        /// Station enable DHCP 
        /// </summary>
        public bool StationEnableDhcp { get; set; }

        /// <summary>
        /// The configured Station static IP address.
        /// </summary>
        [Browsable(false)]
        [Description("The configured Station static IP address.")]
        [DefaultValue(0)]
        public IPAddress StationIpAddress { get; set; }

        /// <summary>
        /// Station Subnet Mask 
        /// </summary>
        public IPAddress StationSubnetMask { get; set; }

        /// <summary>
        /// The configured Station Gateway address.
        /// </summary>
        [Description("The configured Station Gateway address.")]
        [DefaultValue(0)]
        public IPAddress StationGatewayIpAddress { get; set; }

        /// <summary>
        /// The configured Station DNS Server address.
        /// </summary>
        [Description("The configured Station DNS Server address.")]
        [DefaultValue(0)]
        public IPAddress StationDnsServerIpAddress { get; set; }
        
        /// <summary>
        /// The Wi-Fi hardware address of the device. Also referred to as its Ethernet address or MAC address.
        /// </summary>
        [Description("The Wi-Fi hardware address of the device. Also referred to as its Ethernet address or MAC address.")]
        public string WiFiHardwareAddress
        {
            get
            {
                if (_wifiHardwareAddress != null)
                {
                    // Returned upper-case, and empty when unset, so callers never receive null.
                    return _wifiHardwareAddress.ToUpper();
                }

                return string.Empty;
            }
            set
            {
                _wifiHardwareAddress = value;
            }
        }

        /// <summary>
        /// The Bluetooth hardware address of the device. Also referred to as its Ethernet address or MAC address.
        /// </summary>
        [Description("The Bluetooth hardware address of the device. Also referred to as its Ethernet address or MAC address.")]
        public string BluetoothHardwareAddress {
            get
            {
                if (_bluetoothHardwareAddress != null)
                {
                    return _bluetoothHardwareAddress.ToUpper();
                }

                return string.Empty;
            }
            set
            {
                _bluetoothHardwareAddress = value;
            }
        }

        /// <summary>
        /// Online Status of the wireless DUT.
        /// </summary>
        public OnlineStatus OnlineStatus { get; set; }

        /// <summary>
        /// The network Adapter of the WiFi hotspot to which the device is connected.
        /// </summary>
        public AdapterInfo AdapterInfo { get; set; }

        /// <summary>
        /// The OEM vendor id.
        /// </summary>
        public int OEMID { get; set; }
        
        /// <summary>
        /// WiFi network security type.
        /// </summary>
        public SecurityType SecurityType { get; set; }

        /// <summary>
        /// WiFi security key type.
        /// </summary>
        public SecurityKeyType SecurityKeyType { get; set; }

        /// <summary>
        /// The WiFi security key.
        /// </summary>
        public string EncryptionKey { get; set; }

        /// <summary>
        /// The wireless module's firmware version.
        /// </summary>
        public string WirelessFirmwareVersion { get; set; }

        /// <summary>
        /// The wireless DUT's WiFi driver version.
        /// </summary>
        public string WiFiDriverVersion { get; set; }

        /// <summary>
        /// The wireless DUT's Bluetooth driver version.
        /// </summary>
        public string BluetoothDriverVersion { get; set; }
        
        /// <summary>
        /// Reset wireless settings to factory default values.
        /// </summary>
        public bool ResetToDefaultSettings { get; set; }
        
        /// <summary>
        /// Parse the WiFi initialization data.
        /// </summary>
        /// <param name="ipaddr"> Wireless module's network IP address.</param>
        /// <param name="initdata"> Initialization data read from the wireless device.</param>
        public void Parse(IPAddress ipaddr, byte[] initdata)
        {
            // Any adapter from an earlier parse is dropped, and the device is marked Online
            // because it sent this data.
            AdapterInfo = null;
            IPAddress = ipaddr;
            OnlineStatus = OnlineStatus.Online;

            using (var br = new BinaryReader(new MemoryStream(initdata)))
            {
                // Layout after the two skipped bytes: OEM id (4), WiFi MAC (6), name (33), driver
                // version (33), firmware (128).
                br.BaseStream.Position += 2;// skip over ethernet type

                OEMID = br.ReadInt32();
                // The hardware address is stored with ':' between bytes and upper-cased only when
                // read through the property.
                _wifiHardwareAddress = BitConverter.ToString(br.ReadBytes(6)).Replace("-", ":");

                _deviceName = br.BaseStream.ReadString(32 + 1);
                WiFiDriverVersion = br.BaseStream.ReadString(32 + 1);
                WirelessFirmwareVersion = br.BaseStream.ReadString(128);
            }
        }

        /// <summary>
        /// Load the WiFi DUT's configuration parameters from the given <see cref="Stream"/>.
        /// </summary>
        /// <param name="stream">A stream containing a WiFi DUT's configuration</param>
        public void LoadConfiguration(Stream stream)
        {
            // The reader is not disposed, so the caller's stream stays open.
            var br = new BinaryReader(stream);

            // Layout: name 33, SSID 33, security type 1, key type 1, key length 2 (skipped), key
            // 256, mode 1, channel 1, region 1, AP IP 4, DHCP 1, then station IP, gateway, DNS and
            // mask at 4 each, 342 bytes in all.
            stream.Seek(0, SeekOrigin.Begin);
            _deviceName = stream.ReadString(33);
            SSID = stream.ReadString(33);

            SecurityType = (SecurityType)br.ReadByte();
            SecurityKeyType = (SecurityKeyType)br.ReadByte();
            br.ReadInt16();
            EncryptionKey = stream.ReadString(256);

            var mode = br.ReadByte();
            // A mode that DeviceMode does not define falls back to 0 (Station).
            if (!Enum.IsDefined(typeof(DeviceMode), mode))
            {
                mode = 0;
            }

            DeviceMode = (DeviceMode)mode;

            AccessPointChannel = br.ReadByte();

            var region = br.ReadByte();
            // Any region code above 4 falls back to 0.
            if (region > 4)
            {
                region = 0;
            }

            AccessPointRegion = (AccessPointRegion)region;
            // A raw little-endian uint becomes the address, so bytes on the wire keep their
            // network order; this matches how SaveConfiguration writes them.
            AccessPointIpAddress = new IPAddress(br.ReadUInt32());

            StationEnableDhcp = br.ReadBoolean();
            StationIpAddress = new IPAddress(br.ReadUInt32());
            StationGatewayIpAddress = new IPAddress(br.ReadUInt32());
            StationDnsServerIpAddress = new IPAddress(br.ReadUInt32());
            StationSubnetMask = new IPAddress(br.ReadUInt32());
        }
        
        /// <summary>
        /// Save the WiFi DUT's configuration parameters to the given <see cref="Stream"/>.
        /// </summary>
        /// <param name="stream">Stream to write the WiFi DUT's configuration.</param>
        public void SaveConfiguration(Stream stream)
        {
            var bw = new BinaryWriter(stream);

            // Zeroes any bytes already in the stream before the fields are written over them from
            // position 0.
            stream.Seek(0, SeekOrigin.Begin);
            for (int i = 0; i < stream.Length; i++)
            {
                stream.WriteByte(0);
            }

            stream.Seek(0, SeekOrigin.Begin);
            // Uses the field, not the property, so an unset name is written as 33 zero bytes.
            stream.WriteString(_deviceName, 0, 33);
            stream.WriteString(SSID, 0, 33);

            bw.Write(Convert.ToByte(SecurityType));
            bw.Write(Convert.ToByte(SecurityKeyType));
            // The length prefix counts characters, while the key field is always 256 bytes, padded
            // or cut.
            bw.Write(Convert.ToInt16(EncryptionKey?.Length ?? 0));
            stream.WriteString(EncryptionKey, 0, 256);

            bw.Write(Convert.ToByte(DeviceMode));
            bw.Write(AccessPointChannel);
            bw.Write(Convert.ToByte(AccessPointRegion));
            // GetAddressBytes only gives 4 bytes for IPv4; the layout has exactly 4 bytes for each
            // address.
            bw.Write(BitConverter.ToUInt32(AccessPointIpAddress.GetAddressBytes(), 0));

            bw.Write(StationEnableDhcp);
            bw.Write(BitConverter.ToUInt32(StationIpAddress.GetAddressBytes(), 0));
            bw.Write(BitConverter.ToUInt32(StationGatewayIpAddress.GetAddressBytes(), 0));
            bw.Write(BitConverter.ToUInt32(StationDnsServerIpAddress.GetAddressBytes(), 0));
            bw.Write(BitConverter.ToUInt32(StationSubnetMask.GetAddressBytes(), 0));
            // Leaves the position at the end, so a following ToArray or append covers the whole
            // record.
            stream.Seek(0, SeekOrigin.End);
        }
    }
}
