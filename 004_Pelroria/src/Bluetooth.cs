/*
 * Enumerates local Bluetooth radios and the remote devices each radio reports, by calling the
 * Windows Bluetooth API in bthprops.cpl through P/Invoke. FindAllRadios wraps each native radio
 * handle in a BluetoothRadio, which owns that handle until Dispose closes it with CloseHandle.
 * FindAllDevices then searches with that handle and wraps each BLUETOOTH_DEVICE_INFO it receives
 * in a BluetoothDevice tied to the radio. Both searches follow the native first/next/close
 * pattern. The marshalled structs must keep their field order and their dwSize for the API to
 * accept them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;

namespace Pelroria
{
    /// <summary>
    /// A local Bluetooth radio, found through the Windows Bluetooth API.
    /// </summary>
    public class BluetoothRadio : IDisposable
    {
        /// <summary>
        /// Private, so radios come from FindAllRadios, the only caller here.
        /// </summary>
        private BluetoothRadio(IntPtr handle)
        {
            Handle = handle;
        }

        /// <summary>
        /// The radio handle, freed by Dispose.
        /// </summary>
        public IntPtr Handle { get; private set; }

        /// <summary>
        /// All the radios of this PC.
        /// </summary>
        public static List<BluetoothRadio> FindAllRadios()
        {
            var radios = new List<BluetoothRadio>();
            // The API needs dwSize set to the struct's marshalled size before the first call.
            var parameters = new BLUETOOTH_FIND_RADIO_PARAMS { dwSize = Marshal.SizeOf<BLUETOOTH_FIND_RADIO_PARAMS>() };
            var find = NativeBluetoothMethods.BluetoothFindFirstRadio(ref parameters, out var radio);
            // A zero find handle means no radio was found. The result is then an empty list, and
            // there is no find handle to close.
            if (find == IntPtr.Zero)
            {
                return radios;
            }

            // A do/while loop, because the first radio already came from BluetoothFindFirstRadio.
            // Each handle returned becomes a BluetoothRadio that the caller must dispose.
            do
            {
                radios.Add(new BluetoothRadio(radio));
            }
            while (NativeBluetoothMethods.BluetoothFindNextRadio(find, out radio));

            // Closes only the enumeration handle; the radio handles stay open inside the returned
            // objects.
            NativeBluetoothMethods.BluetoothFindRadioClose(find);
            return radios;
        }

        /// <summary>
        /// The devices this radio knows or finds, as the flags select.
        /// </summary>
        public BluetoothDevice[] FindAllDevices(bool returnAuthenticated, bool returnRemembered, bool returnUnknown,
            bool returnConnected, bool issueInquiry, byte timeoutMultiplier)
        {
            var parameters = new BLUETOOTH_DEVICE_SEARCH_PARAMS
            {
                dwSize = Marshal.SizeOf<BLUETOOTH_DEVICE_SEARCH_PARAMS>(),
                fReturnAuthenticated = returnAuthenticated,
                fReturnRemembered = returnRemembered,
                fReturnUnknown = returnUnknown,
                fReturnConnected = returnConnected,
                fIssueInquiry = issueInquiry,
                cTimeoutMultiplier = timeoutMultiplier,
                hRadio = Handle
            };
            var devices = new List<BluetoothDevice>();
            // Create sets dwSize. The struct is passed by ref and filled in by each native call.
            var info = BLUETOOTH_DEVICE_INFO.Create();
            var find = NativeBluetoothMethods.BluetoothFindFirstDevice(ref parameters, ref info);
            if (find == IntPtr.Zero)
            {
                return devices.ToArray();
            }

            do
            {
                devices.Add(new BluetoothDevice(this, info));
                // The stored device keeps its own copy of the struct. A fresh struct resets dwSize
                // and clears the fields before the next call fills it.
                info = BLUETOOTH_DEVICE_INFO.Create();
            }
            while (NativeBluetoothMethods.BluetoothFindNextDevice(find, ref info));

            NativeBluetoothMethods.BluetoothFindDeviceClose(find);
            return devices.ToArray();
        }

        public void Dispose()
        {
            // Guarded and zeroed so that a second Dispose does not close the handle again.
            if (Handle != IntPtr.Zero)
            {
                NativeBluetoothMethods.CloseHandle(Handle);
                Handle = IntPtr.Zero;
            }
        }
    }

    /// <summary>
    /// A remote Bluetooth device that a radio found.
    /// </summary>
    public class BluetoothDevice
    {
        internal BluetoothDevice(BluetoothRadio radio, BLUETOOTH_DEVICE_INFO info)
        {
            Radio = radio;
            Info = info;
        }

        public BluetoothRadio Radio { get; }

        /// <summary>
        /// The device as the Bluetooth API describes it.
        /// </summary>
        public BLUETOOTH_DEVICE_INFO Info { get; }

        public string Name => Info.szName;

        /// <summary>
        /// The address as six hex bytes, most significant first: "00:1A:2B:3C:4D:5E".
        /// </summary>
        public string AddressString =>
            string.Join(":", BitConverter.GetBytes(Info.Address).Take(6).Reverse().Select(b => b.ToString("X2")));
    }

    /// <summary>
    /// Sequential layout keeps the fields in declaration order, as the native struct expects.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BLUETOOTH_FIND_RADIO_PARAMS
    {
        public int dwSize;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct BLUETOOTH_DEVICE_SEARCH_PARAMS
    {
        public int dwSize;
        /// <summary>
        /// C# bool fields marshal as four-byte Win32 BOOL values by default, matching the native
        /// struct.
        /// </summary>
        public bool fReturnAuthenticated;
        public bool fReturnRemembered;
        public bool fReturnUnknown;
        public bool fReturnConnected;
        public bool fIssueInquiry;
        public byte cTimeoutMultiplier;
        public IntPtr hRadio;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SYSTEMTIME
    {
        public ushort wYear, wMonth, wDayOfWeek, wDay, wHour, wMinute, wSecond, wMilliseconds;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct BLUETOOTH_DEVICE_INFO
    {
        public int dwSize;
        /// <summary>
        /// AddressString gets the bytes of this value from BitConverter, lowest first on
        /// little-endian Windows. It keeps the six address bytes with Take(6) and reverses them so
        /// the most significant byte comes first.
        /// </summary>
        public ulong Address;
        public uint ulClassofDevice;
        public bool fConnected;
        public bool fRemembered;
        public bool fAuthenticated;
        public SYSTEMTIME stLastSeen;
        public SYSTEMTIME stLastUsed;
        /// <summary>
        /// The name is marshalled inline as 248 UTF-16 characters under CharSet.Unicode, which
        /// keeps the struct's size and offsets equal to the native ones.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 248)]
        public string szName;

        public static BLUETOOTH_DEVICE_INFO Create() =>
            new BLUETOOTH_DEVICE_INFO { dwSize = Marshal.SizeOf<BLUETOOTH_DEVICE_INFO>() };
    }

    internal static class NativeBluetoothMethods
    {
        /// <summary>
        /// SetLastError lets a caller read the Win32 error after a failed call through
        /// Marshal.GetLastWin32Error.
        /// </summary>
        [DllImport("bthprops.cpl", SetLastError = true)]
        internal static extern IntPtr BluetoothFindFirstRadio(ref BLUETOOTH_FIND_RADIO_PARAMS pbtfrp, out IntPtr phRadio);

        [DllImport("bthprops.cpl", SetLastError = true)]
        internal static extern bool BluetoothFindNextRadio(IntPtr hFind, out IntPtr phRadio);

        [DllImport("bthprops.cpl", SetLastError = true)]
        internal static extern bool BluetoothFindRadioClose(IntPtr hFind);

        [DllImport("bthprops.cpl", SetLastError = true)]
        internal static extern IntPtr BluetoothFindFirstDevice(ref BLUETOOTH_DEVICE_SEARCH_PARAMS pbtsp, ref BLUETOOTH_DEVICE_INFO pbtdi);

        [DllImport("bthprops.cpl", SetLastError = true)]
        internal static extern bool BluetoothFindNextDevice(IntPtr hFind, ref BLUETOOTH_DEVICE_INFO pbtdi);

        [DllImport("bthprops.cpl", SetLastError = true)]
        internal static extern bool BluetoothFindDeviceClose(IntPtr hFind);

        /// <summary>
        /// Frees the radio handles that BluetoothRadio keeps; the search handles are closed by the
        /// Bluetooth close functions above.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);
    }
}
