using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace Pelroria
{
    /// <summary>
    /// A wireless device attached over USB.
    /// </summary>
    public interface IDevice
    {
        /// <summary>
        /// The type of WiFi module.
        /// </summary>
        WiFiDeviceType Type { get; set; }

        /// <summary>
        /// Reads the device's configuration into its settings.
        /// </summary>
        Task GetConfigurationAsync();
    }

    /// <summary>
    /// The settings of a wireless device as a search finds it.
    /// </summary>
    public interface IWiFiSettings
    {
        string DeviceName { get; }
        IPAddress IPAddress { get; }
        string WiFiHardwareAddress { get; }
        OnlineStatus OnlineStatus { get; }
        int OEMID { get; }
    }

    /// <summary>
    /// Loads and saves the IP addresses of favourite adapters.
    /// </summary>
    public interface IFavoritesManager
    {
        IEnumerable<string> LoadFavorites();
        bool SaveFavorites(IEnumerable<string> favoriteList);
    }

    /// <summary>
    /// Raised for each device a search finds.
    /// </summary>
    public delegate void DeviceFoundHandler(IWiFiSettings settings);

    /// <summary>
    /// Raised once when a search has finished.
    /// </summary>
    public delegate void FindCompleteHandler(DeviceFinder finder);

    /// <summary>
    /// The WiFi module type byte that the adapter reports.
    /// </summary>
    public enum WiFiDeviceType : byte
    {
        None = 0,
        Murata1ZM = 1
    }

    public enum SecurityType : byte
    {
        None = 0,
        Disabled = 1,
        Bluetooth = 2
    }

    public enum SecurityKeyType : byte
    {
        Passphrase = 0
    }

    public enum OnlineStatus
    {
        Unreachable,
        Online,
        Bluetooth,
        Usb
    }

    public enum DeviceMode : byte
    {
        Station = 0,
        AccessPoint = 2
    }

    public enum AccessPointRegion : byte
    {
        US = 0
    }
}
