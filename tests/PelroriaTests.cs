/*
 * Tests the device library against the adapter memory file that AdapterTest prepares. It covers
 * USB detection and its errors; reading, writing and resetting the wireless module's settings;
 * module control commands; the favourites INI file; the subnet helpers; and the byte layouts of
 * the discovery reply and the saved configuration. Each test starts from empty adapter state and
 * changes it only through SetAdapterState.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace Pelroria.Tests
{
    /// <summary>
    /// The device library on the RP1210 stand-in's wireless module and the kernel32 INI stand-in.
    /// </summary>
    public class PelroriaTests : AdapterTest
    {
        [Fact]
        public async Task UsbDetectionFindsTheMurataModule()
        {
            var device = await UsbDeviceFactory.GetAttachedUsbDeviceAsync(Vendor);
            Assert.IsType<Murata1ZMDevice>(device);
            Assert.Equal(WiFiDeviceType.Murata1ZM, device.Type);

            // Writing the state replaces the whole file, so only the type key is set here. The
            // detected type comes back as the raw enum value 0xFE (254) instead of being rejected.
            SetAdapterState("type=254");
            Assert.Equal((WiFiDeviceType)0xFE, (await UsbDeviceFactory.GetAttachedUsbDeviceAsync(Vendor)).Type);
        }

        [Theory]
        [InlineData("present=0", "Failed to connect to the device.", "(142) The adapter is not responding")]
        [InlineData("type=0", "Device does not contain a WiFi module.", "")]
        [InlineData("type=7", "Received invalid wireless module type value (7)", "")]
        public async Task UsbDetectionErrors(string state, string message, string detail)
        {
            SetAdapterState(state);
            var error = await Assert.ThrowsAsync<ApplicationException>(() => UsbDeviceFactory.GetAttachedUsbDeviceAsync(Vendor));
            Assert.StartsWith(message, error.Message);
            Assert.Contains(detail, error.Message);
        }

        [Fact]
        public async Task SettingsAreSavedReadBackAndReset()
        {
            // Version and Bluetooth MAC keys are set up front because
            // ReadWirelessModuleMacAddressAndVersionInfo reports them further down.
            SetAdapterState("firmware=FW 2.1", "wifi_driver=WD 7", "bt_driver=BD 3", "bt_mac=001A2B3C4D5F");
            var device = new Murata1ZMDevice(Vendor, new Murata1ZMSettings());
            await device.GetConfigurationAsync();
            Assert.Equal("PLR-000001", device.Settings.DeviceName);
            Assert.Equal(SecurityType.Disabled, device.Settings.SecurityType);

            device.Settings.SSID = "Workshop";
            device.Settings.DeviceMode = DeviceMode.AccessPoint;
            device.Settings.AccessPointIpAddress = IPAddress.Parse("192.168.7.1");
            await device.SetConfigurationAsync();

            // A second device object reads the values back, so the assertions check what reached
            // the adapter and not the first object's settings.
            var reread = new Murata1ZMDevice(Vendor, new Murata1ZMSettings());
            await reread.GetConfigurationAsync();
            Assert.Equal("Workshop", reread.Settings.SSID);
            Assert.Equal(DeviceMode.AccessPoint, reread.Settings.DeviceMode);
            Assert.Equal(IPAddress.Parse("192.168.7.1"), reread.Settings.AccessPointIpAddress);

            reread.ReadWirelessModuleMacAddressAndVersionInfo(out var name, out var wifiMac, out var wifiDriver,
                out var firmware, out var bluetoothMac, out var bluetoothDriver);
            // The Bluetooth MAC, stored as twelve hex digits, comes back colon-separated. The name
            // and Wi-Fi MAC come from state that this test never set.
            Assert.Equal("PLR-000001|02:00:00:00:00:01|WD 7|FW 2.1|00:1A:2B:3C:4D:5F|BD 3",
                string.Join("|", name, wifiMac, wifiDriver, firmware, bluetoothMac, bluetoothDriver));

            // The reset is written through one object and read through the other, which must see
            // the SSID emptied and the mode back at Station.
            reread.Settings.ResetToDefaultSettings = true;
            await reread.SetConfigurationAsync();
            await device.GetConfigurationAsync();
            Assert.Equal(string.Empty, device.Settings.SSID);
            Assert.Equal(DeviceMode.Station, device.Settings.DeviceMode);
        }

        [Fact]
        public async Task ModuleControlReachesTheAdapter()
        {
            var device = new Murata1ZMDevice(Vendor, new Murata1ZMSettings());
            await device.EnableWiFiAsync();
            Assert.Equal("1", AdapterState("wifi"));
            await device.DisableWiFiAsync();
            Assert.Equal("0", AdapterState("wifi"));
            await device.EnablePairBluetoothAsync();
            Assert.Equal("1", AdapterState("pairing"));
            await device.DisablePairBluetoothAsync();
            Assert.Equal("0", AdapterState("pairing"));
            // Pairing is enabled again so that CycleDeviceAsync can be seen to clear it.
            await device.EnablePairBluetoothAsync();
            await device.CycleDeviceAsync();
            Assert.Equal("0", AdapterState("pairing"));
        }

        [Fact]
        public void FavoritesAreSavedAndLoaded()
        {
            var manager = new FavoritesManager(Favorites);
            Assert.Empty(manager.LoadFavorites());
            // A file holding only another section yields no favourites, and the save below must
            // keep that section while adding [Favorites].
            File.WriteAllText(Favorites, "[Other]\r\nIpAddresses=10.0.0.1\r\n");
            Assert.Empty(manager.LoadFavorites());

            Assert.True(manager.SaveFavorites(new[] { "10.0.0.5", "10.0.0.6" }));
            Assert.Equal(new[] { "10.0.0.5", "10.0.0.6" }, manager.LoadFavorites());
            // Favourites are stored as one comma-separated IpAddresses value under [Favorites],
            // with CRLF line endings.
            Assert.Contains("[Favorites]\r\nIpAddresses=10.0.0.5,10.0.0.6", File.ReadAllText(Favorites));
            Assert.Contains("[Other]", File.ReadAllText(Favorites));
        }

        [Fact]
        public void SubnetsFromMasksAndClasses()
        {
            Assert.Equal(8, SubnetConverter.GetHostBits(IPAddress.Parse("10.1.2.3"), IPAddress.Parse("255.255.255.0")));
            Assert.Equal(0, SubnetConverter.GetHostBits(IPAddress.Parse("10.1.2.3"), IPAddress.Parse("0.0.0.0")));
            Assert.Equal(IPAddress.Parse("255.255.240.0"), SubnetConverter.GetSubnetAddress(IPAddress.Parse("10.1.2.3"), 12));
            Assert.Equal(IPAddress.Parse("255.0.0.0"), SubnetConverter.GetSubnetAddress(IPAddress.Parse("10.1.2.3"), 0));
            Assert.Equal(IPAddress.Parse("255.255.0.0"), SubnetConverter.GetSubnetAddress(IPAddress.Parse("172.16.2.3"), 32));
            Assert.Equal(IPAddress.Parse("255.255.255.0"), SubnetConverter.GetSubnetAddress(IPAddress.Parse("192.168.2.3"), 0));
        }

        [Fact]
        public void ParseReadsTheDiscoveryReply()
        {
            var reply = new MemoryStream();
            // A twelve-byte header whose third byte, 0x2A, is 42, the OEMID expected below, and
            // whose last six bytes are the expected WiFiHardwareAddress. After it come 33 name
            // bytes, two driver version bytes and 159 zero bytes.
            reply.Write(new byte[] { 0x00, 0xF7, 0x2A, 0, 0, 0, 0x00, 0x1a, 0x2b, 0x3c, 0x4d, 0x5e }, 0, 12);
            // 'A' + i % 26 runs from A to Z and then A to G, so the name keeps all 33 characters.
            reply.Write(new byte[33].Select((b, i) => (byte)('A' + i % 26)).ToArray(), 0, 33);
            reply.Write(new byte[] { (byte)'D', (byte)'1' }, 0, 2);
            reply.Write(new byte[31 + 128], 0, 159);

            var settings = new Murata1ZMSettings();
            settings.Parse(IPAddress.Parse("10.9.0.2"), reply.ToArray());
            Assert.Equal(42, settings.OEMID);
            Assert.Equal("00:1A:2B:3C:4D:5E", settings.WiFiHardwareAddress);
            Assert.Equal(33, settings.DeviceName.Length);
            Assert.Equal("D1", settings.WiFiDriverVersion);
            Assert.Equal(OnlineStatus.Online, settings.OnlineStatus);
            Assert.Equal(IPAddress.Parse("10.9.0.2"), settings.IPAddress);

            // The same object parses a reply cut just after the version bytes. The test expects
            // this to leave WiFiDriverVersion null rather than keep "D1" from the first parse.
            settings.Parse(IPAddress.Parse("10.9.0.2"), reply.ToArray().Take(12 + 33 + 2).ToArray());
            Assert.Null(settings.WiFiDriverVersion);
        }

        [Fact]
        public void ConfigurationLayoutAndFallbacks()
        {
            var settings = new Murata1ZMSettings
            {
                SecurityType = SecurityType.Bluetooth, EncryptionKey = "secret", DeviceMode = DeviceMode.AccessPoint,
                AccessPointChannel = 6, AccessPointIpAddress = IPAddress.Parse("192.168.7.1")
            };
            var stream = new MemoryStream();
            settings.SaveConfiguration(stream);
            var record = stream.ToArray();
            // A second save into the same stream, on another thread and within ten seconds, must
            // leave identical contents, so saving rewrites the record from the start rather than
            // appending.
            Assert.True(Task.Run(() => settings.SaveConfiguration(stream)).Wait(10000));
            Assert.Equal(record, stream.ToArray());
            // These checks fix the record at 350 bytes with fields at offsets 66 and 326. The
            // bytes 192, 168, 7, 1 in the second run are the access point address set above.
            Assert.Equal(350, record.Length);
            Assert.Equal(new byte[] { 2, 0, 6, 0 }, record.Skip(66).Take(4));
            Assert.Equal(new byte[] { 2, 6, 0, 192, 168, 7, 1, 1 }, record.Skip(326).Take(8));
            // The unset device name is saved as 33 zero bytes, and loading such a name gives
            // "Unknown".
            Assert.All(record.Take(33), b => Assert.Equal(0, b));

            // Writes 5 and 9 into the first and third bytes of the block at 326. The test expects
            // loading to fall back to Station mode and the US region for them.
            record[326] = 5;
            record[328] = 9;
            var loaded = new Murata1ZMSettings();
            loaded.LoadConfiguration(new MemoryStream(record));
            Assert.Equal(DeviceMode.Station, loaded.DeviceMode);
            Assert.Equal(AccessPointRegion.US, loaded.AccessPointRegion);
            Assert.Equal("secret", loaded.EncryptionKey);
            Assert.Equal("Unknown", loaded.DeviceName);
        }
    }
}
