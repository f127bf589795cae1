using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Pelroria;

namespace WirelessConfigurationApplication.Bluetooth
{
	/// <summary>
	/// The Bluetooth steps of pairing an adapter, over the Windows Bluetooth API.
	/// </summary>
	internal static class BluetoothMethods
	{
		/// <summary>The remembered device with the given address ("00:1A:2B:3C:4D:5E"), or null.</summary>
		internal static Task<BluetoothDevice> FindCachedDeviceByMacAddressAsync(string macAddress, List<BluetoothRadio> radios)
		{
			return Task.Run(() => radios.SelectMany(radio => radio.FindAllDevices(true, true, false, false, false, 0))
				.FirstOrDefault(device => string.Equals(device.AddressString, macAddress, StringComparison.OrdinalIgnoreCase)));
		}

		/// <summary>Forgets the device's pairing; nothing to do for null.</summary>
		internal static Task RemoveDeviceAsync(BluetoothDevice device)
		{
			if (device == null)
			{
				return Task.CompletedTask;
			}

			return Task.Run(() =>
			{
				var address = device.Info.Address;
				BluetoothRemoveDevice(ref address);
			});
		}

		/// <summary>A device in range with the given name, found by an inquiry, or null.</summary>
		internal static Task<BluetoothDevice> FindDeviceByNameAsync(string name, List<BluetoothRadio> radios, int timeoutMultiplier)
		{
			return Task.Run(() => radios.SelectMany(radio => radio.FindAllDevices(false, false, true, false, true, (byte)timeoutMultiplier))
				.FirstOrDefault(device => device.Name == name));
		}

		/// <summary>Pairs with the device; true when it paired.</summary>
		internal static Task<bool> PairAsync(BluetoothDevice device)
		{
			return Task.Run(() =>
			{
				var info = device.Info;
				return BluetoothAuthenticateDeviceEx(IntPtr.Zero, device.Radio.Handle, ref info, IntPtr.Zero, MitmProtectionNotRequired) == 0;
			});
		}

		private const int MitmProtectionNotRequired = 0;

		[DllImport("bthprops.cpl")]
		private static extern uint BluetoothRemoveDevice(ref ulong pAddress);

		[DllImport("bthprops.cpl")]
		private static extern uint BluetoothAuthenticateDeviceEx(IntPtr hwndParentIn, IntPtr hRadioIn, ref BLUETOOTH_DEVICE_INFO pbtdiInout,
			IntPtr pbtOobData, int authenticationRequirement);
	}
}
