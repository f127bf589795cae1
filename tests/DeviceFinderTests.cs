/*
 * Runs a full DeviceFinder search with a diagnostics window open and checks the results. Every
 * adapter, whether found over USB, Bluetooth, broadcast or favourites, must be reported once with
 * the expected status. Search drives the finder while pumping the WinForms message loop. The
 * theory first sets the USB adapter's security type and the favourites file, then calls Search.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Pelroria.Windows.Forms;
using Xunit;

namespace Pelroria.Tests
{
    /// <summary>
    /// DeviceFinder inside the project's network namespace (scripts/netns.sh), where the network
    /// adapter stand-in answers with stubs/network-adapters.txt, on the Bluetooth and RP1210 stand-ins.
    /// </summary>
    public class DeviceFinderTests : AdapterTest
    {
        /// <summary>
        /// Named through PELRORIA_BT_DEVICES, which this constructor sets after the base
        /// constructor has cleared it.
        /// </summary>
        private readonly string _bluetoothDevices = Path.GetTempFileName();

        public DeviceFinderTests()
        {
            // Searching broadcasts: never outside the search namespace, where the host is 10.77.0.1.
            Assert.Contains(IPAddress.Parse("10.77.0.1"), Dns.GetHostEntry(Dns.GetHostName()).AddressList);
            // Two devices, one named with the finder's prefix and one without, so the expected
            // results show which names the finder keeps.
            File.WriteAllLines(_bluetoothDevices, new[] { "001A2B3C4D01 PLR-BT-1", "001A2B3C4D02 Headset" });
            Environment.SetEnvironmentVariable("PELRORIA_BT_DEVICES", _bluetoothDevices);
        }

        public override void Dispose()
        {
            base.Dispose();
            File.Delete(_bluetoothDevices);
        }

        internal static List<IWiFiSettings> Search(DeviceFinder finder, FormDiagnostics diagnostics)
        {
            var found = new List<IWiFiSettings>();
            var completions = 0;
            var searchedAgain = false;
            finder.DeviceFound += settings => found.Add(settings);
            finder.FindComplete += _ => completions++;
            finder.FindDevices();
            // Polls every 100 ms for up to a minute. DoEvents lets the diagnostics window process
            // messages and update its text while this thread waits.
            for (var waited = 0; completions == 0 && waited < 60000; waited += 100)
            {
                System.Windows.Forms.Application.DoEvents();
                if (!searchedAgain && diagnostics.Controls[0].Text.Contains("Searching interface"))
                {
                    // A second call while the search walks the interfaces is answered by that search.
                    finder.FindDevices();
                    searchedAgain = true;
                }
                Thread.Sleep(100);
            }

            // The extra wait gives a late second FindComplete time to arrive, so a count of one
            // shows the repeated call did not finish a search of its own.
            Thread.Sleep(300);
            Assert.Equal(1, completions);
            return found;
        }

        [Theory]
        [InlineData(SecurityType.Disabled)]
        [InlineData(SecurityType.Bluetooth)]
        public void FindDevicesReportsEachAdapterOnce(SecurityType usbSecurity) => FormsThread.Run(() =>
        {
            var usb = new Murata1ZMDevice(Vendor, new Murata1ZMSettings());
            Task.Run(usb.GetConfigurationAsync).Wait();
            usb.Settings.SecurityType = usbSecurity;
            Task.Run(usb.SetConfigurationAsync).Wait();
            var favorites = new FavoritesManager(Favorites);
            favorites.SaveFavorites(new[] { "10.77.0.6", "10.77.0.2" });

            var finder = new DeviceFinder(7, "PLR", Vendor, favorites);
            // With no FormDiagnostics open yet, the test expects FindDevices to throw
            // ApplicationException.
            Assert.Throws<ApplicationException>(() => finder.FindDevices());
            List<IWiFiSettings> found;
            using (var diagnostics = new FormDiagnostics())
            {
                diagnostics.Show();
                found = Search(finder, diagnostics);
                System.Windows.Forms.Application.DoEvents();
                Assert.Contains("Interface information for", diagnostics.Controls[0].Text);
                Assert.Contains("pel-search", diagnostics.Controls[0].Text);
                Assert.Contains("Search Finished.", diagnostics.Controls[0].Text);
                // Exactly one "Search Started" line shows that the second FindDevices call started
                // no new search.
                Assert.Single(diagnostics.Controls[0].Text.Split('\n'), line => line.StartsWith("Search Started"));
            }

            var expected = new Dictionary<string, OnlineStatus>
            {
                ["PLR-BT-1"] = OnlineStatus.Bluetooth,
                ["PLR-NET-A"] = OnlineStatus.Online,
                ["PLR-FAVORITE"] = OnlineStatus.Online,
                ["PLR-WRONG-SUBNET"] = OnlineStatus.Unreachable
            };
            // The USB adapter is expected in the results only while its security type is Disabled.
            if (usbSecurity == SecurityType.Disabled)
            {
                expected["PLR-000001"] = OnlineStatus.Usb;
            }

            // ToDictionary throws on a repeated name, so an adapter reported twice fails here
            // before the comparison. Both sides are sorted by name, so the order of reports does
            // not matter.
            Assert.Equal(expected.OrderBy(e => e.Key), found.ToDictionary(d => d.DeviceName, d => d.OnlineStatus).OrderBy(e => e.Key));
            Assert.Equal(IPAddress.Parse("10.77.0.2"), found.Single(d => d.DeviceName == "PLR-NET-A").IPAddress);
        });
    }
}
