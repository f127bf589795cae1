using System.Configuration;

namespace WirelessConfigurationApplication.Properties
{
	/// <summary>
	/// The program's settings, read from the applicationSettings of its App.config.
	/// </summary>
	internal sealed class Settings : ApplicationSettingsBase
	{
		public static Settings Default { get; } = (Settings)Synchronized(new Settings());

		/// <summary>The RP1210 vendor library of the USB adapter.</summary>
		[ApplicationScopedSetting, DefaultSettingValue("PLRWIR32")]
		public string RP1210VendorId => (string)this[nameof(RP1210VendorId)];

		/// <summary>The OEM id that found adapters must carry.</summary>
		[ApplicationScopedSetting, DefaultSettingValue("7")]
		public int OemId => (int)this[nameof(OemId)];

		/// <summary>What the names of the program's Bluetooth adapters hold.</summary>
		[ApplicationScopedSetting, DefaultSettingValue("PLR")]
		public string BluetoothNamePrefix => (string)this[nameof(BluetoothNamePrefix)];

		/// <summary>The INI file of the favourite adapters.</summary>
		[ApplicationScopedSetting, DefaultSettingValue("favorites.ini")]
		public string FavoritesFile => (string)this[nameof(FavoritesFile)];

		/// <summary>The INI file that a pairing writes the wireless mode to.</summary>
		[ApplicationScopedSetting, DefaultSettingValue("network-settings.ini")]
		public string NetworkSettingsFile => (string)this[nameof(NetworkSettingsFile)];
	}
}
