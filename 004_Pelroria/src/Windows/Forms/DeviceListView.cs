using System.Windows.Forms;

namespace Pelroria.Windows.Forms
{
    /// <summary>
    /// The list of adapters that the forms show.
    /// </summary>
    public class DeviceListView : ListView
    {
        /// <summary>
        /// Adds a row for a found device, keyed by its WiFi MAC address: name, IP address, MAC
        /// address, status.
        /// </summary>
        public ListViewItem AddDevice(IWiFiSettings settings)
        {
            var item = new ListViewItem(settings.DeviceName) { Name = settings.WiFiHardwareAddress, Tag = settings };
            item.SubItems.Add(settings.IPAddress?.ToString() ?? string.Empty);
            item.SubItems.Add(settings.WiFiHardwareAddress);
            item.SubItems.Add(settings.OnlineStatus.ToString());
            return Items.Add(item);
        }
    }
}
