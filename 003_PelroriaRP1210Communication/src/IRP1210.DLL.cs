using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Permissions;

namespace Pelroria.RP1210.Communication
{
	/// <summary>
	/// Represents the possible configurations for blocking send messages and blocking receive messages
	/// </summary>
	public enum BlockStatus : short
	{
		/// <summary>
		/// Transmit or receive without blocking
		/// </summary>
		Off = 0,

		/// <summary>
		/// Block while transmitting or receiving
		/// </summary>
		On = 1
	}

	/// <summary>
	/// Represents the possible configurations for echoing transmitted messages
	/// </summary>
	public enum EchoStatus : short
	{
		/// <summary>
		/// Echoing transmitted messages is off
		/// </summary>
		Off = 0,

		/// <summary>
		/// Echoing transmitted messages is on
		/// </summary>
		On = 1
	}

	/// <summary>
	/// Represents the possible app packetization statuses
	/// </summary>
	public enum AppPacketizingStatus : short
	{
		/// <summary>
		/// App packetization is off
		/// </summary>
		Off = 0,

		/// <summary>
		/// App packetization is on
		/// </summary>
		On = 1
	}

	/// <summary>
	/// The RP1210 return codes that this implementation checks or returns, with the values of <see cref="RP1210ErrorCodes"/>.
	/// </summary>
	public static class RP1210Constants
	{
		public const short RP1210_NO_ERRORS = (short)RP1210ErrorCodes.NoErrors;
		public const short RP1210_SUCCESS = (short)RP1210ErrorCodes.NoErrors;
		public const short ERR_DLL_NOT_INITIALIZED = (short)RP1210ErrorCodes.DllNotInitialized;
		public const short ERR_CLIENT_ALREADY_CONNECTED = (short)RP1210ErrorCodes.ClientAlreadyConnected;
		public const short ERR_COMMAND_NOT_SUPPORTED = (short)RP1210ErrorCodes.CommandNotSupported;
		public const short ERR_INVALID_COMMAND = (short)RP1210ErrorCodes.InvalidCommand;
		public const short ERR_CLIENT_DISCONNECTED = (short)RP1210ErrorCodes.ClientDisconnected;
	}

	/// <summary>
	/// A byte array passed to RP1210_Ioctl: the byte count and a pointer to an unmanaged copy of the
	/// bytes, which the caller frees with <see cref="Marshal.FreeHGlobal"/>.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SBYTE_ARRAY
	{
		public uint NumOfBytes;
		public IntPtr BytePtr;

		public SBYTE_ARRAY(List<byte> bytes)
		{
			NumOfBytes = (uint)bytes.Count;
			BytePtr = Marshal.AllocHGlobal(bytes.Count);
			Marshal.Copy(bytes.ToArray(), 0, BytePtr, bytes.Count);
		}
	}

	/// <summary>
	/// A list of <see cref="SSTATUS"/> entries passed to RP1210_Ioctl; the caller frees StatusPtr.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SSTATUS_LIST
	{
		public uint NumOfStatus;
		public IntPtr StatusPtr;

		public SSTATUS_LIST(SSTATUS[] statuses)
		{
			NumOfStatus = (uint)statuses.Length;
			StatusPtr = CopyToUnmanaged(statuses);
		}

		internal static IntPtr CopyToUnmanaged<T>(T[] items) where T : struct
		{
			var size = Marshal.SizeOf<T>();
			var ptr = Marshal.AllocHGlobal(size * items.Length);
			for (var i = 0; i < items.Length; i++)
			{
				Marshal.StructureToPtr(items[i], ptr + (i * size), false);
			}

			return ptr;
		}
	}

	/// <summary>
	/// A list of <see cref="SCONFIG"/> entries passed to RP1210_Ioctl; the caller frees ConfigPtr.
	/// </summary>
	[StructLayout(LayoutKind.Sequential)]
	public struct SCONFIG_LIST
	{
		public uint NumOfParams;
		public IntPtr ConfigPtr;

		public SCONFIG_LIST(SCONFIG[] configs)
		{
			NumOfParams = (uint)configs.Length;
			ConfigPtr = SSTATUS_LIST.CopyToUnmanaged(configs);
		}
	}

	/// <summary>
	/// Implements the IRP1210 interface.
	/// Provides a managed interface to the unmanaged RP1210 dynamic link library
	/// </summary>
	/// <seealso cref="IRP1210"/>
	/// <seealso cref="IDisposable"/>
	public class RP1210Impl : IRP1210, IDisposable
	{
		#region "Native Calls"

		internal delegate short RP1210ClientConnectDelegate(IntPtr hwnd, short deviceId, [MarshalAs(UnmanagedType.LPStr)]string protocol,
			int txBufferSize, int rxBufferSize, short packetizingIncomingMessages);
		internal delegate short RP1210ClientDisconnectDelegate(short clientId);
		internal delegate short RP1210SendMessageDelegate(short clientId, [In, MarshalAs(UnmanagedType.LPArray)]byte[] message, short messageSize, short notifyStatusOnTx, short blockOnSend);
		internal delegate short RP1210ReadMessageDelegate(short clientId, [In, Out, MarshalAs(UnmanagedType.LPArray)]byte[] message, short bufferSize, short blockOnRead);
		internal delegate short RP1210SendCommandDelegate(short commandNumber, short clientId, [In, Out, MarshalAs(UnmanagedType.LPArray)]byte[] buffer, short size);
		internal delegate short RP1210ReadSerialNumberDelegate(short clientId, StringBuilder fpchSerialNumber);
		internal delegate void RP1210ReadVersionDelegate(StringBuilder fpchDllMajorVersion, StringBuilder fpchDllMinorVersion, StringBuilder fpchApiMajorVersion, StringBuilder fpchApiMinorVersion);
		internal delegate short RP1210ReadDetailedVersionDelegate(short clientId, StringBuilder fpchApiVersionInfo, StringBuilder fpchDllVersionInfo, StringBuilder fpchFirmwareVersionInfo);
		internal delegate short RP1210GetErrorMsgDelegate(short errorCode, StringBuilder fpchDescription);
		internal delegate short RP1210GetLastErrorMsgDelegate(short errorCode, ref int subErrorCode, StringBuilder fpchDescription, short clientId);
		internal delegate short RP1210GetHardwareStatusDelegate(short clientId, [In, Out, MarshalAs(UnmanagedType.LPArray)]byte[] buffer, short bufferSize, short blockOnRequest);
		internal delegate short SOFTRP32ReadDatabusStatsDelegate(short clientId, ref int errorFrames, ref float errorFramesPerSec, ref float busLoadPercent, ref float busLoadPeak);
		internal delegate short RP1210IoctlSbyteArrayRefInputRefOutputDelegate(short clientId, uint ioctlId, ref SBYTE_ARRAY pInput, ref SBYTE_ARRAY pOutput);
		internal delegate short RP1210IoctlSbyteArrayValInputRefOutputDelegate(short clientId, uint ioctlId, IntPtr pInput, ref SBYTE_ARRAY pOutput);
		internal delegate short RP1210IoctlSbyteArrayRefInputValOutputDelegate(short clientId, uint ioctlId, ref SBYTE_ARRAY pInput, IntPtr pOutput);
		internal delegate short RP1210IoctlSstatusListRefInputValOutputDelegate(short clientId, uint ioctlId, ref SSTATUS_LIST pInput, IntPtr pOutput);
		internal delegate short RP1210IoctlSconfigListRefInputValOutputDelegate(short clientId, uint ioctlId, ref SCONFIG_LIST pInput, IntPtr pOutput);
		internal delegate short RP1210IoctlGetPinVoltageDelegate(short clientId, uint ioctlId, ref PIN_VOLTAGE pInput, IntPtr pOutput);

		#endregion

		/// <summary>
		/// A 32-bit Windows specific helper wrapper class around the native calls
		/// </summary>
		private UnmanagedDllLoader _mDll;
		// Set for the SOFTRP32 vendor library; CAN statistics are then read through its own functions
		readonly bool _bUseSoftingForCanStatistics;
		private RP1210ClientConnectDelegate _mFpConnect;
		private RP1210ClientDisconnectDelegate _mFpDisconnect;
		private RP1210GetErrorMsgDelegate _mFpGetErrorMsg;
		private RP1210GetLastErrorMsgDelegate _mFpGetLastErrorMsg;
		private RP1210GetHardwareStatusDelegate _mFpGetHardwareStatus;
		private RP1210ReadMessageDelegate _mFpReadMessage;
		private RP1210ReadVersionDelegate _mFpReadVersion;
		private RP1210ReadDetailedVersionDelegate _mFpReadDetailedVersion;
		private RP1210SendCommandDelegate _mFpSendCommand;
		private RP1210ReadSerialNumberDelegate _mFpReadSerialNumber;
		private RP1210SendMessageDelegate _mFpSendMessage;
		private SOFTRP32ReadDatabusStatsDelegate _mFpReadDatabusStats;
		private RP1210IoctlSbyteArrayRefInputRefOutputDelegate _mFpIoctlSbyteRefRefArray;
		private RP1210IoctlSbyteArrayRefInputValOutputDelegate _mFpIoctlSbyteRefValArray;
		private RP1210IoctlSbyteArrayValInputRefOutputDelegate _mFpIoctlSbyteValRefArray;
		private RP1210IoctlSstatusListRefInputValOutputDelegate _mFpIoctlSstatusList;
		private RP1210IoctlSconfigListRefInputValOutputDelegate _mFpIoctlSconfigList;
		private RP1210IoctlGetPinVoltageDelegate _mFpIoctlGetPinVoltage;

		/// <summary>
		/// Initializes a new instance of the <see cref="RP1210Impl"/> class.
		/// </summary>
		/// <param name="strVendor">The name of the RP1210 dynamic link library.</param>
		public RP1210Impl(string strVendor)
		{
			if (string.IsNullOrEmpty(strVendor))
			{
				throw new ArgumentNullException(strVendor);
			}

			// 128 is never a valid client id (valid ids are 0 to 127), so it marks "not connected"
			// until Connect succeeds.
			ClientId = RP1210Constants.ERR_DLL_NOT_INITIALIZED;
			Vendor = strVendor;

			string strLibraryName = strVendor;

			// The suffix test ignores case, so "softrp32.dll" is not given a second extension.
			if (!strLibraryName.EndsWith(".DLL", StringComparison.InvariantCultureIgnoreCase))
			{
				strLibraryName += ".DLL";
			}
			_mDll = new UnmanagedDllLoader(strLibraryName);

			// Delegates must be bound before the SOFTRP32 commands below, because SendCommand
			// returns 128 without calling anything while its delegate is null.
			PopulateDelegates();

			if (Vendor.Equals("SOFTRP32", StringComparison.InvariantCultureIgnoreCase))
			{
				_bUseSoftingForCanStatistics = true;
			}

			// On SOFTRP32 the commands 304 and 305 are sent once at construction with a one-byte
			// payload of 1; ClearCANBusStats sends the same pair. They go out before any Connect,
			// so ClientId is still the value left by PopulateDelegates.
			if (_bUseSoftingForCanStatistics)
			{
				byte[] aryOne = {1};
				SendCommand(304, ref aryOne, 1);
				SendCommand(305, ref aryOne, 1);
			}
		}

		#region IDisposable

		private const int DisposedFlag = 1;
		private int _isDisposed;

		/// <summary>
		/// Disposes this instance.
		/// </summary>
		public void Dispose()
		{
			// Reads the flag and then tries to swap it in, and only the caller that saw 0 runs the
			// cleanup, so a second Dispose does nothing.
			var wasDisposed = _isDisposed;
			Interlocked.CompareExchange(ref _isDisposed, DisposedFlag, wasDisposed);
			if (wasDisposed == 0)
			{
				Dispose(true);
				GC.SuppressFinalize(this);
			}
		}

		/// <summary>
		/// Disposes the resources used by this instance.
		/// </summary>
		/// <param name="bDisposeManagedObjectsAlso">
		/// if set to <c>true</c> disposes resources used by managed object in addition to resources used by unmanaged objects.
		/// if set to <c>false</c> only disposes resources used by unmanaged objects.
		/// </param>
		protected virtual void Dispose(bool bDisposeManagedObjectsAlso)
		{
			if (bDisposeManagedObjectsAlso)
			{
				// Disconnect must run while the library is still loaded; Unload nulls the
				// delegates and frees the module, after which the disconnect function can no
				// longer be reached.
				DisconnectImpl();
				Unload();
			}
		}

		/// <summary>
		/// Determines whether this instance has been disposed and if so, throws an <see cref="ObjectDisposedException"/>.
		/// </summary>
		private void CheckIfDisposed()
		{
			// The barrier keeps the read of _isDisposed from being served from a stale value when
			// Dispose ran on another thread.
			Thread.MemoryBarrier();

			if (_isDisposed == DisposedFlag)
			{
				throw new ObjectDisposedException("This " + nameof(RP1210Impl) + " instance has been disposed.");
			}
		}

		private void Unload()
		{
			// Back to the "not connected" marker, so any call made after unloading does not pass a
			// stale client id to native code.
			ClientId = RP1210Constants.ERR_DLL_NOT_INITIALIZED;
			_mFpConnect = null;
			_mFpDisconnect = null;
			_mFpSendMessage = null;
			_mFpReadMessage = null;
			_mFpSendCommand = null;
			_mFpReadSerialNumber = null;
			_mFpReadVersion = null;
			_mFpReadDetailedVersion = null;
			_mFpGetErrorMsg = null;
			_mFpGetLastErrorMsg = null;
			_mFpGetHardwareStatus = null;
			_mFpReadDatabusStats = null;
			_mFpIoctlSbyteRefValArray = null;
			_mFpIoctlSbyteRefRefArray = null;
			_mFpIoctlSbyteValRefArray = null;
			_mFpIoctlSstatusList = null;
			_mFpIoctlSconfigList = null;
			_mFpIoctlGetPinVoltage = null;
			// The delegates are cleared first so nothing can call into the module after it has
			// been freed.
			if (_mDll != null)
			{
				_mDll.Dispose();
				_mDll = null;
			}
		}

		#endregion

		#region IRP1210 Members

		/// <summary>
		/// Gets a value indicating whether this <see cref="RP1210Impl"/> is connected.
		/// </summary>
		/// <value><c>true</c> if connected; otherwise, <c>false</c>.</value>
		public bool IsConnected { get; private set; }

		/// <summary>
		/// Gets the client id.
		/// </summary>
		/// <value>
		/// A value from 0 to 127, or an error code.
		/// </value>
		public short ClientId { get; private set; }

		/// <summary>
		/// Gets the vendor name.
		/// </summary>
		/// <value>The vendor.</value>
		public string Vendor { get; }

		/// <summary>
		/// Connects the specified device id.
		/// </summary>
		/// <param name="deviceId">The device id.</param>
		/// <param name="protocol">The protocol.</param>
		/// <returns>
		/// The client id (a value from 0 to 127) on success,
		/// otherwise <see langword="RP1210_ERRORS"/>.
		/// </returns>
		public short Connect(short deviceId, string protocol)
		{
			CheckIfDisposed();
			return Connect(IntPtr.Zero, deviceId, protocol, 0, 0, AppPacketizingStatus.Off);
		}

		/// <summary>
		/// Connects the specified device id.
		/// </summary>
		/// <param name="deviceId">The device id.</param>
		/// <param name="protocol">The protocol.</param>
		/// <param name="txBufferSize">Size of the tx buffer.</param>
		/// <param name="rxBufferSize">Size of the rx buffer.</param>
		/// <returns>
		/// The client id (a value from 0 to 127) on success,
		/// otherwise <see langword="RP1210_ERRORS"/>.
		/// </returns>
		public short Connect(short deviceId, string protocol, int txBufferSize, int rxBufferSize)
		{
			CheckIfDisposed();
			return Connect(IntPtr.Zero, deviceId, protocol, txBufferSize, rxBufferSize, AppPacketizingStatus.Off);
		}

		/// <summary>
		/// Connects the specified device id with the specified client window handle.
		/// </summary>
		/// <param name="hwnd">The window handle.</param>
		/// <param name="deviceId">The device id.</param>
		/// <param name="protocol">The protocol.</param>
		/// <param name="txBufferSize">Size of the tx buffer.</param>
		/// <param name="rxBufferSize">Size of the rx buffer.</param>
		/// <param name="packetizingIncomingMessages">The packetizing incoming messages flag.</param>
		/// <returns>
		/// The client id (a value from 0 to 127) on success,
		/// otherwise <see langword="RP1210_ERRORS"/>.
		/// </returns>
		public short Connect(IntPtr hwnd,
			short deviceId,
			string protocol,
			int txBufferSize,
			int rxBufferSize,
			AppPacketizingStatus packetizingIncomingMessages)
		{
			CheckIfDisposed();
			// A second Connect on the same instance is refused without calling native code; the
			// client id of the existing connection is kept.
			if (IsConnected)
			{
				return RP1210Constants.ERR_CLIENT_ALREADY_CONNECTED;
			}

			// If the library does not export RP1210_ClientConnect, the caller gets 128 back and
			// IsConnected stays false.
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;
			ClientId = retVal;

			if (_mFpConnect != null)
			{
				retVal = _mFpConnect(hwnd, deviceId, protocol, txBufferSize, rxBufferSize, (short)packetizingIncomingMessages);
				// Only 0 to 127 count as a client id; a return of 128 or above is an error code
				// and leaves the instance disconnected.
				if ((retVal >= RP1210Constants.RP1210_NO_ERRORS) && (retVal < 128))
				{
					IsConnected = true;
					ClientId = retVal;
				}
			}

			return retVal;
		}

		private short DisconnectImpl()
		{
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (_mFpDisconnect != null)
			{
				try
				{
					// IsConnected is cleared even when the native call throws, so the instance
					// never reports a connection it may no longer have.
					retVal = _mFpDisconnect(ClientId);
				}
				finally
				{
					IsConnected = false;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Disconnects the specified client (<see cref="ClientId"/>).
		/// </summary>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/>.</returns>
		public short Disconnect()
		{
			CheckIfDisposed();
			return DisconnectImpl();
		}

		/// <summary>
		/// Sends a message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="messageSize">Size of the message.</param>
		/// <param name="notifyStatusOnTx">The configuration for the status of message transmission.</param>
		/// <param name="blockOnSend">The configuration for either allowing sending a message to block or not block.</param>
		/// <returns>
		/// <see cref="RP1210Constants.RP1210_NO_ERRORS"/> for success, otherwise <see langword="RP1210_ERRORS"/>.
		/// </returns>
		public short SendMessage(byte[] message, short messageSize, TransmitNotifyStatus notifyStatusOnTx, BlockStatus blockOnSend)
		{
			CheckIfDisposed();
			// 128 is returned when the function is not exported, the same value used as the "not
			// connected" client id.
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;
			if (_mFpSendMessage != null)
			{
				retVal = _mFpSendMessage(ClientId, message, messageSize, (short)notifyStatusOnTx, (short)blockOnSend);
			}

			return retVal;
		}

		/// <summary>
		/// Reads a message.
		/// </summary>
		/// <param name="message">The message.</param>
		/// <param name="bufferSize">Size of the buffer.</param>
		/// <param name="blockOnRead">The configuration for the type of reading, either blocking or not blocking.</param>
		/// <returns>
		/// The message length on success, otherwise <see langword="RP1210_ERRORS"/>.
		/// </returns>
		public short ReadMessage(ref byte[] message, short bufferSize, BlockStatus blockOnRead)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (_mFpReadMessage != null)
			{
				// The array is marshalled in and out, so the native side writes straight into the
				// caller's buffer; bufferSize must not exceed its length.
				retVal = _mFpReadMessage(ClientId, message, bufferSize, (short)blockOnRead);
			}

			return retVal;
		}

		/// <summary>
		/// Sends a command.
		/// </summary>
		/// <param name="commandNumber">The command number.  For ease of use there is an enumeration
		/// of <see cref="RP1210SendCommands"/> define included with this implementation.  However, some
		/// vendors developed command numbers far outside of the defined range.  For those cases, passing
		/// in the value as an int is what is expected.</param>
		/// <param name="buffer">The buffer.</param>
		/// <param name="size">The size.</param>
		public short SendCommand(RP1210SendCommands commandNumber, ref byte[] buffer, short size)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (_mFpSendCommand != null)
			{
				// The enum is narrowed to short; vendor command numbers outside the enum go
				// through the short overload instead.
				retVal = _mFpSendCommand((short)commandNumber, ClientId, buffer, size);
			}

			return retVal;
		}

		/// <summary>
		/// Sends a command.
		/// </summary>
		/// <param name="commandNumber">The command number.</param>
		/// <param name="buffer">The buffer.</param>
		/// <param name="size">The size.</param>
		/// <remarks>For ease of use there is an enumeration
		/// of <see cref="RP1210SendCommands"/> define included with this implementation.  However, some
		/// vendors developed command numbers far outside of the defined range.  For those cases, passing
		/// in the value as an int is what is expected.
		/// <para/>This overload of <see cref="SendCommand(RP1210SendCommands,ref byte[],short)"/> is necessary
		/// for calling <see cref="IRP1210.SendCommand(short,ref byte[],short)"/> which is declared
		/// in the <see cref="IRP1210"/> interface.
		/// </remarks>
		public short SendCommand(short commandNumber, ref byte[] buffer, short size)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (_mFpSendCommand != null)
			{
				retVal = _mFpSendCommand(commandNumber, ClientId, buffer, size);
			}

			return retVal;
		}

		/// <summary>
		/// Reads the serial number of the attached device.
		/// </summary>
		/// <param name="serialNumberString">Return value: The device's serial number.</param>
		/// <returns>
		/// The result of the native call; 128 when not connected, 143 when the library does not export the function.
		/// </returns>
		public short ReadSerialNumber(out string serialNumberString)
		{
			CheckIfDisposed();
			serialNumberString = string.Empty;
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			// Unlike the other reads, this one checks the connection first and returns 128 without
			// calling native code.
			if (!IsConnected)
			{
				return RP1210Constants.ERR_DLL_NOT_INITIALIZED;
			}

			// 143 is returned when the library lacks RP1210_ReadSerialNumber.
			if (_mFpReadSerialNumber == null)
			{
				return RP1210Constants.ERR_COMMAND_NOT_SUPPORTED;
			}

			// The native side writes into a 17-character buffer, filled with NULs so that nothing
			// stray is left in the part it does not fill.
			var localSerialNumberString = new StringBuilder(new string('\x0', 17));
			retVal = _mFpReadSerialNumber(ClientId, localSerialNumberString);

			// Trim removes surrounding whitespace only; any NULs left by the native side remain in
			// the string.
			serialNumberString = localSerialNumberString.ToString().Trim();
			return retVal;
		}

		/// <summary>
		/// Reads the version number of the dynamic link library.
		/// </summary>
		/// <param name="fpchDllMajorVersion">Return value: The dynamic link library's major version information.</param>
		/// <param name="fpchDllMinorVersion">Return value: The dynamic link library's minor version information.</param>
		/// <param name="fpchApiMajorVersion">Return value: The RP1210 API's major version information.</param>
		/// <param name="fpchApiMinorVersion">Return value: The RP1210 API's minor version information.</param>
		public void ReadVersion(out string fpchDllMajorVersion,
			out string fpchDllMinorVersion,
			out string fpchApiMajorVersion,
			out string fpchApiMinorVersion)
		{
			CheckIfDisposed();
			fpchDllMajorVersion = string.Empty;
			fpchDllMinorVersion = string.Empty;
			fpchApiMajorVersion = string.Empty;
			fpchApiMinorVersion = string.Empty;

			// When the function is missing, all four outputs stay empty and the caller gets no
			// error value.
			if (_mFpReadVersion == null)
			{
				return;
			}

			// Each buffer holds 80 spaces so that the native side has room to write; Trim later
			// strips any unused padding.
			var localFpchDllMajorVersion = new StringBuilder(new string(' ', 80));
			var localFpchDllMinorVersion = new StringBuilder(new string(' ', 80));
			var localFpchApiMajorVersion = new StringBuilder(new string(' ', 80));
			var localFpchApiMinorVersion = new StringBuilder(new string(' ', 80));
			_mFpReadVersion(localFpchDllMajorVersion, localFpchDllMinorVersion, localFpchApiMajorVersion, localFpchApiMinorVersion);

			fpchDllMajorVersion = localFpchDllMajorVersion.ToString().Trim();
			fpchDllMinorVersion = localFpchDllMinorVersion.ToString().Trim();
			fpchApiMajorVersion = localFpchApiMajorVersion.ToString().Trim();
			fpchApiMinorVersion = localFpchApiMinorVersion.ToString().Trim();
		}

		/// <summary>
		/// Reads the version number of the dynamic link library, API, current connection firmware.
		/// </summary>
		/// <param name="fpchApiVersionInfo">Return value: The API version of the attached device.</param>
		/// <param name="fpchDllVersionInfo">Return value: The dynamic link library version of the attached device.</param>
		/// <param name="fpchFirmwareVersionInfo">Return value: The firmware version of the attached device.</param>
		/// <returns>
		/// The result of the native call, or 128 when the library does not export the function.
		/// </returns>
		public short ReadDetailedVersion(out string fpchApiVersionInfo,
			out string fpchDllVersionInfo,
			out string fpchFirmwareVersionInfo)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;
			fpchApiVersionInfo = string.Empty;
			fpchDllVersionInfo = string.Empty;
			fpchFirmwareVersionInfo = string.Empty;
			if (_mFpReadDetailedVersion == null)
			{
				return retVal;
			}

			var localFpchApiVersionInfo = new StringBuilder(new string(' ', 80));
			var localFpchDllVersionInfo = new StringBuilder(new string(' ', 80));
			var localFpchFirmwareVersionInfo = new StringBuilder(new string(' ', 80));
			retVal = _mFpReadDetailedVersion(ClientId,
				localFpchApiVersionInfo,
				localFpchDllVersionInfo,
				localFpchFirmwareVersionInfo);

			fpchApiVersionInfo = localFpchApiVersionInfo.ToString().Trim();
			fpchDllVersionInfo = localFpchDllVersionInfo.ToString().Trim();
			fpchFirmwareVersionInfo = localFpchFirmwareVersionInfo.ToString().Trim();

			return retVal;
		}

		/// <summary>
		/// Gets an error message for the specified error code.  Can only be used before calling <see cref="Connect(short,string)"/>.
		/// </summary>
		/// <param name="errorCode">The error code.</param>
		/// <param name="fpchDescription">Return value: The description of the specified error code.</param>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short GetErrorMsg(short errorCode, out string fpchDescription)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;
			fpchDescription = string.Empty;
			if (_mFpGetErrorMsg == null)
			{
				return retVal;
			}

			// The description buffer holds 2048 characters, prefilled with NULs.
			var localFpchDescription = new StringBuilder(new string('\x0', 2048));
			retVal = _mFpGetErrorMsg(errorCode, localFpchDescription);

			fpchDescription = localFpchDescription.ToString().Trim();
			return retVal;
		}

		/// <summary>
		/// Gets an error message for the last API call sequence that returned the specified error code.
		/// Can only be used after the client has successfully connected with <see cref="Connect(short,string)"/>.
		/// </summary>
		/// <param name="errorCode">The error code.</param>
		/// <param name="subErrorCode">Return value: The sub error code.</param>
		/// <param name="fpchDescription">Return value: The description of the specified error code.</param>
		/// <returns>
		/// <see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/>.
		/// If there is a non zero value returned for the sub error code, this indicates vendor specific
		/// information available for the last known error.
		/// </returns>
		public short GetLastErrorMsg(short errorCode, ref int subErrorCode, out string fpchDescription)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;
			fpchDescription = string.Empty;
			if (_mFpGetLastErrorMsg == null)
			{
				return retVal;
			}

			var localFpchDescription = new StringBuilder(new string('\x0', 2048));
			// This call takes the client id as its last argument, unlike the other RP1210
			// functions, which take it first.
			retVal = _mFpGetLastErrorMsg(errorCode, ref subErrorCode, localFpchDescription, ClientId);

			fpchDescription = localFpchDescription.ToString().Trim();
			return retVal;
		}

		/// <summary>
		/// Gets the hardware status.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="bufferSize">Size of the buffer.</param>
		/// <param name="blockOnRequest">The type of request, either blocking or not blocking.</param>
		/// <returns>
		/// The number of bytes in the user-specified buffer is returned.
		/// </returns>
		public short GetHardwareStatus(ref byte[] buffer, short bufferSize, BlockStatus blockOnRequest)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (_mFpGetHardwareStatus != null)
			{
				retVal = _mFpGetHardwareStatus(ClientId, buffer, bufferSize, (short)blockOnRequest);
			}

			return retVal;
		}

		/// <summary>
		/// Gets the CAN bus load.
		/// </summary>
		/// <param name="canBusLoad">Return value: The CAN bus load.</param>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short GetCANBusLoad(ref uint canBusLoad)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			// Non-SOFTRP32 libraries are queried through RP1210_Ioctl with a one-entry status list
			// for parameter 80; the SOFTRP32 path uses its own statistics function instead.
			if (!_bUseSoftingForCanStatistics)
			{
				if (_mFpIoctlSstatusList != null)
				{
					// Create a SSTATUS_LIST structure.
					var lstSStatus = new SSTATUS[1];
					lstSStatus[0].ParameterID = 80u;
					lstSStatus[0].Value = 0;

					var sstatusList = new SSTATUS_LIST(lstSStatus);
					// Ioctl id 65536 reads the listed status parameters. The SSTATUS_LIST holds
					// unmanaged memory that must be freed whatever the result.
					retVal = _mFpIoctlSstatusList(ClientId, (uint)RP1210IoctlCommands.GetBusStats, ref sstatusList,
						IntPtr.Zero);
					if (retVal == RP1210Constants.RP1210_SUCCESS)
					{
						// The adapter wrote the value into the unmanaged list, so it is read back
						// from there before the list is freed.
						canBusLoad = Marshal.PtrToStructure<SSTATUS>(sstatusList.StatusPtr).Value;
					}
					Marshal.FreeHGlobal(sstatusList.StatusPtr);
				}
			}
			else // Using SOFTRP32
			{
				var fpulErrorFrames = 0;
				float fpulErrorFramesPerSec = 0;
				float fpfBusLoadPercent = 0;
				float fpfBusLoadPeak = 0;
				byte[] aryOne = { 1 };
				// Command 307 is sent before the statistics are read; its result is not checked,
				// and this branch always reports success.
				SendCommand(307, ref aryOne, (short)aryOne.Length);
				ReadDatabusStats(ref fpulErrorFrames, ref fpulErrorFramesPerSec, ref fpfBusLoadPercent, ref fpfBusLoadPeak);
				// The percentage is scaled by 10 and rounded to a whole number, so 37.46 percent
				// becomes 375.
				canBusLoad = Convert.ToUInt32(fpfBusLoadPercent * 10);
				retVal = RP1210Constants.RP1210_NO_ERRORS;
			}
			return retVal;
		}

		/// <summary>
		/// Gets the CAN error frame count.
		/// </summary>
		/// <param name="canErrorFrameCount">Return value: The CAN error frame count.</param>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short GetCANErrorFrameCount(ref uint canErrorFrameCount)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (!_bUseSoftingForCanStatistics)
			{
				if (_mFpIoctlSstatusList != null)
				{
					// Create a SSTATUS_LIST structure.
					var lstSStatus = new SSTATUS[1];
					// Same query as GetCANBusLoad, but for status parameter 7.
					lstSStatus[0].ParameterID = 7u;
					lstSStatus[0].Value = 0;

					var sstatusList = new SSTATUS_LIST(lstSStatus);
					retVal = _mFpIoctlSstatusList(ClientId, (uint)RP1210IoctlCommands.GetBusStats, ref sstatusList,
						IntPtr.Zero);
					if (retVal == RP1210Constants.RP1210_SUCCESS)
					{
						canErrorFrameCount = Marshal.PtrToStructure<SSTATUS>(sstatusList.StatusPtr).Value;
					}
					Marshal.FreeHGlobal(sstatusList.StatusPtr);
				}
			}
			else // Using SOFTRP32
			{
				var fpulErrorFrames = 0;
				float fpulErrorFramesPerSec = 0;
				float fpfBusLoadPercent = 0;
				float fpfBusLoadPeak = 0;
				byte[] aryOne = { 1 };
				// Here the result of command 306 is returned; the read of the statistics that
				// follows is not checked.
				retVal = SendCommand(306, ref aryOne, (short)aryOne.Length);
				ReadDatabusStats(ref fpulErrorFrames, ref fpulErrorFramesPerSec, ref fpfBusLoadPercent, ref fpfBusLoadPeak);
				canErrorFrameCount = Convert.ToUInt32(fpulErrorFrames);
			}
			return retVal;
		}

		/// <summary>
		/// Clears the CAN bus statistics.
		/// </summary>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short ClearCANBusStats()
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (!_bUseSoftingForCanStatistics)
			{
				if (_mFpIoctlSstatusList != null)
				{
					// Create a SSTATUS_LIST structure.
					var lstSStatus = new SSTATUS[2];
					lstSStatus[0].ParameterID = 7u;
					lstSStatus[0].Value = 0;
					lstSStatus[1].ParameterID = 80u;
					lstSStatus[1].Value = 0;

					var sstatusList = new SSTATUS_LIST(lstSStatus);
					retVal = _mFpIoctlSstatusList(ClientId, (uint)RP1210IoctlCommands.ClearBusStats, ref sstatusList,
						IntPtr.Zero);
					Marshal.FreeHGlobal(sstatusList.StatusPtr);
				}
			}
			else // Using SOFTRP32
			{
				byte[] aryOne = { 1 };
				// Only the result of the second command is returned; a failure of 304 is
				// overwritten.
				retVal = SendCommand(304, ref aryOne, (short)aryOne.Length);
				retVal = SendCommand(305, ref aryOne, (short)aryOne.Length);
			}

			return retVal;
		}

		/// <summary>
		/// Perform a Fast Init as per the ISO protocol.
		/// </summary>
		/// <param name="input">
		/// Array of bytes comprising the WakeUp message to be sent.
		/// </param>
		/// <param name="output">
		/// Array of bytes comprising the response (if any) sent by the ECU.
		/// </param>
		/// <returns>
		/// The result of the message send request.
		/// </returns>
		public short IoctlFastInit(byte[] input, ref byte[] output)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (_mFpIoctlSbyteRefRefArray != null)
			{
				var pInput = new SBYTE_ARRAY(input.ToList());
				// The output list is sized from the caller's array, so its length is the most the
				// native side can return.
				var pOutput = new SBYTE_ARRAY(output.ToList());

				retVal = _mFpIoctlSbyteRefRefArray(ClientId, (uint)RP1210IoctlCommands.FastInit, ref pInput, ref pOutput);
				Marshal.FreeHGlobal(pInput.BytePtr);
				if (retVal == RP1210Constants.RP1210_SUCCESS)
				{
					// The caller gets the byte count that the native side reported, read from the
					// unmanaged output before it is freed, e.g. a 64-byte buffer with 6 reported
					// bytes becomes a 6-byte array.
					var tempOutput = new byte[pOutput.NumOfBytes];
					Marshal.Copy(pOutput.BytePtr, tempOutput, 0, tempOutput.Length);
					output = tempOutput;
				}
				Marshal.FreeHGlobal(pOutput.BytePtr);
			}

			return retVal;
		}

		/// <summary>
		/// Perform a Five Baud Init as per the ISO protocol.
		/// </summary>
		/// <param name="input">
		/// Array of bytes comprising the WakeUp message to be sent.
		/// </param>
		/// <param name="output">
		/// Array of bytes comprising the response (if any) sent by the ECU.
		/// </param>
		/// <returns>
		/// The result of the message send request.
		/// </returns>
		public short IoctlFiveBaud(byte[] input, ref byte[] output)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (_mFpIoctlSbyteRefRefArray != null)
			{
				var pInput = new SBYTE_ARRAY(input.ToList());
				var pOutput = new SBYTE_ARRAY(output.ToList());

				// Ioctl id 4 here, where Fast Init uses 5; the rest of the handling is the same.
				retVal = _mFpIoctlSbyteRefRefArray(ClientId, (uint)RP1210IoctlCommands.FiveBaudInit, ref pInput, ref pOutput);
				Marshal.FreeHGlobal(pInput.BytePtr);
				if (retVal == RP1210Constants.RP1210_SUCCESS)
				{
					var tempOutput = new byte[pOutput.NumOfBytes];
					Marshal.Copy(pOutput.BytePtr, tempOutput, 0, tempOutput.Length);
					output = tempOutput;
				}
				Marshal.FreeHGlobal(pOutput.BytePtr);
			}

			return retVal;
		}

		/// <summary>
		/// Set the type of care for KLine that the ISO protocol should take.
		/// </summary>
		/// <param name="option">
		/// A <see cref="Iso9141KLineOnly"/> value that represents the scope of KLine care</param>
		/// <returns>
		/// The result of the native call, or 128 when the library does not export the function.
		/// </returns>
		public short IoctlKLineOnly(Iso9141KLineOnly option)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (_mFpIoctlSbyteRefValArray != null)
			{
				// The option is sent as a single byte through ioctl id 6, with no output buffer.
				byte[] input = { (byte)option };
				var pInput = new SBYTE_ARRAY(input.ToList());

				retVal = _mFpIoctlSbyteRefValArray(ClientId, (uint)RP1210IoctlCommands.ISO9141KLineOnly, ref pInput, IntPtr.Zero);
				Marshal.FreeHGlobal(pInput.BytePtr);
			}

			return retVal;
		}

		/// <summary>
		/// Sets the config for the specified configuration input.
		/// </summary>
		/// <example><code>
		/// var sCfgFlagWord =	new SCONFIG
		///							{
		///   							Parameter = (int)ConfigParam.ISO_CONFIG_PARAM.IP_FLAG_WORD2, 
		///   							Value = 0x7e89
		///   						};
		/// var retVal = IoctlSetConfig(sCfgFlagWord);
		/// </code></example>
		/// <param name="input">The <see cref="SCONFIG"/> input.</param>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short IoctlSetConfig(SCONFIG input)
		{
			CheckIfDisposed();
			// Wraps the one entry in an array so that the list overload handles all marshalling
			// and freeing.
			return IoctlSetConfig(new[] { input });
		}

		/// <summary>
		/// Sets the configs for the specified configuration inputs.
		/// </summary>
		/// <example><code>
		/// var sCfgFlagWord =	new SCONFIG
		///							{
		///   							Parameter = (int)ConfigParam.ISO_CONFIG_PARAM.IP_FLAG_WORD1, 
		///   							Value = 0x7e89
		///   						};
		/// var ioctlSetEcu =	new SCONFIG
		///   						{
		///   							Parameter = (int)ConfigParam.ISO_CONFIG_PARAM.IP_TESTER_ADDRESS,
		///   							Value = 0xf9
		///   						};
		/// var retVal = IoctlSetConfig(new[] { sCfgFlagWord, ioctlSetEcu });
		/// </code></example>
		/// <param name="input">The <see cref="SCONFIG"/> input.</param>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short IoctlSetConfig(SCONFIG[] input)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (_mFpIoctlSconfigList != null)
			{
				var pInput = new SCONFIG_LIST(input);

				// Ioctl id 2 sets the listed parameters; the unmanaged copy of the list is freed
				// afterwards.
				retVal = _mFpIoctlSconfigList(ClientId, (uint)RP1210IoctlCommands.SetConfig, ref pInput, IntPtr.Zero);
				Marshal.FreeHGlobal(pInput.ConfigPtr);
			}

			return retVal;
		}

		/// <summary>
		/// Gets the config for the specified configuration input.
		/// </summary>
		/// <example><code>
		/// var sCfgFlagWord =	new SCONFIG
		///							{
		///   							Parameter = (int)ConfigParam.ISO_CONFIG_PARAM.IP_FLAG_WORD2, 
		///   							Value = 0x7e89
		///   						};
		/// var retVal = IoctlGetConfig(ref sCfgFlagWord);
		/// </code></example>
		/// <param name="input">The <see cref="SCONFIG"/> input/output.</param>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short IoctlGetConfig(ref SCONFIG input)
		{
			CheckIfDisposed();
			var configList = new[] { input };
			var retVal = IoctlGetConfig(ref configList);
			// Only the Value field is copied back; the Parameter field of the caller's entry is
			// left as it was.
			if (retVal == RP1210Constants.RP1210_NO_ERRORS)
			{
				input.Value = configList[0].Value;
			}

			return retVal;
		}

		/// <summary>
		/// Gets the configs for the specified configuration inputs.
		/// </summary>
		/// <example><code>
		/// var sCfgFlagWord =	new SCONFIG
		///							{
		///   							Parameter = (int)ConfigParam.ISO_CONFIG_PARAM.IP_FLAG_WORD1, 
		///   							Value = 0x7e89
		///   						};
		/// var ioctlSetEcu =	new SCONFIG
		///   						{
		///   							Parameter = (int)ConfigParam.ISO_CONFIG_PARAM.IP_TESTER_ADDRESS,
		///   							Value = 0xf9
		///   						};
		/// var configList = new[] { sCfgFlagWord, ioctlSetEcu };
		/// var retVal = IoctlGetConfig(ref configList);
		/// </code></example>
		/// <param name="input">The <see cref="SCONFIG"/> input/output.</param>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short IoctlGetConfig(ref SCONFIG[] input)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (_mFpIoctlSconfigList != null)
			{
				var pInput = new SCONFIG_LIST(input);

				// Ioctl id 1 fills each entry's Value in the unmanaged list. The values must be
				// read back before ConfigPtr is freed.
				retVal = _mFpIoctlSconfigList(ClientId, (uint)RP1210IoctlCommands.GetConfig, ref pInput, IntPtr.Zero);
				if (retVal == RP1210Constants.RP1210_SUCCESS)
				{
					// Entries are laid out one after another, so entry i starts at ConfigPtr plus
					// i times the struct size; an empty input array would throw here.
					var sizeOfSconfig = Marshal.SizeOf(input[0]);
					for (var i = 0; i < pInput.NumOfParams; i++)
					{
						var config = Marshal.PtrToStructure<SCONFIG>(pInput.ConfigPtr + (i * sizeOfSconfig));
						input[i].Value = config.Value;
					}
				}

				Marshal.FreeHGlobal(pInput.ConfigPtr);
			}

			return retVal;
		}

		/// <summary>
		/// Perform the specified EOL configuration operation
		/// </summary>
		/// <param name="input">
		/// The bytes to write; empty to read.</param>
		/// <param name="output">
		/// The buffer to read into; must be empty when writing.</param>
		/// <returns>
		/// The result of the native call, 144 when both buffers are non-empty,
		/// or 128 when the library does not export the function.
		/// </returns>
		public short IoctlEolConfig(ref byte[] input, ref byte[] output)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			// An empty input means read, a non-empty input with an empty output means write, and
			// both non-empty gives 144. All three use ioctl id 65538.
			if (input.Length == 0)
			{
				if (_mFpIoctlSbyteValRefArray != null)
				{
					var pOutput = new SBYTE_ARRAY(output.ToList());

					retVal = _mFpIoctlSbyteValRefArray(ClientId, (uint)RP1210IoctlCommands.EOLConfig, IntPtr.Zero, ref pOutput);
					if (retVal == RP1210Constants.RP1210_SUCCESS)
					{
						// As in the init ioctls, the output holds the byte count that the native
						// side reported, read before the unmanaged copy is freed.
						var tempOutput = new byte[pOutput.NumOfBytes];
						Marshal.Copy(pOutput.BytePtr, tempOutput, 0, tempOutput.Length);
						output = tempOutput;
					}
					Marshal.FreeHGlobal(pOutput.BytePtr);
				}
			}
			else
			{
				if (output.Length == 0)
				{
					if (_mFpIoctlSbyteRefValArray != null)
					{
						var pInput = new SBYTE_ARRAY(input.ToList());

						retVal = _mFpIoctlSbyteRefValArray(ClientId, (uint)RP1210IoctlCommands.EOLConfig, ref pInput,
							IntPtr.Zero);
						Marshal.FreeHGlobal(pInput.BytePtr);
					}
				}
				else
				{
					retVal = RP1210Constants.ERR_INVALID_COMMAND;
				}
			}

			return retVal;
		}

		/// <summary>
		/// Gets the voltage across the specified pins on the J1939/J1708 plug.
		/// </summary>
		/// <param name="pinVoltage">Return value: The J1939/J1708 plug voltages.</param>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short IoctlGetPinVoltage(ref PIN_VOLTAGE pinVoltage)
		{
			CheckIfDisposed();
			short retVal = RP1210Constants.ERR_DLL_NOT_INITIALIZED;

			if (_mFpIoctlGetPinVoltage != null)
			{
				// The caller's struct is passed by reference as the ioctl input (id 65552), so the
				// voltages arrive in place.
				retVal = _mFpIoctlGetPinVoltage(ClientId, (uint)RP1210IoctlCommands.GetPinVoltage, ref pinVoltage, IntPtr.Zero);
			}

			return retVal;
		}

		#endregion

		/// <summary>
		/// Gets the databus statistics for a CAN bus - only available with the SOFTRP32 dll
		/// </summary>
		/// <param name="fpulErrorFrames">Return value: The error frame count.</param>
		/// <param name="fpulErrorFramesPerSec">Return value: The error frames per second.</param>
		/// <param name="fpfBusLoadPercent">Return value: The bus load percent.</param>
		/// <param name="fpfBusLoadPeak">Return value: The peak bus load.</param>
		public void ReadDatabusStats(ref int fpulErrorFrames, ref float fpulErrorFramesPerSec, ref float fpfBusLoadPercent, ref float fpfBusLoadPeak)
		{
			CheckIfDisposed();
			// For other libraries this does nothing and the ref values are left as they came in.
			if (_bUseSoftingForCanStatistics)
			{
				if (_mFpReadDatabusStats != null)
				{
					_mFpReadDatabusStats(ClientId, ref fpulErrorFrames, ref fpulErrorFramesPerSec, ref fpfBusLoadPercent,
						ref fpfBusLoadPeak);
				}
			}
		}

		/// <summary>
		/// Callback Procedure: Sets the all filter states to pass.
		/// </summary>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short SetAllFilterStatesToPass()
		{
			CheckIfDisposed();
			var data = Array.Empty<byte>();
			return SendCommand(RP1210SendCommands.SetAllFilterStatesToPass, ref data, (short)data.Length);
		}

		/// <summary>
		/// Callback Procedure: Sets the all filters states to discard.
		/// </summary>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short SetAllFiltersStatesToDiscard()
		{
			CheckIfDisposed();
			var data = Array.Empty<byte>();
			return SendCommand(RP1210SendCommands.SetAllFiltersStatesToDiscard, ref data, (short)data.Length);
		}

		/// <summary>
		/// Callback Procedure: Sets the echo transmitted messages state.
		/// </summary>
		/// <param name="echoStatus">The echo status.</param>
		/// <returns><see cref="RP1210Constants.RP1210_NO_ERRORS"/> on success, otherwise <see langword="RP1210_ERRORS"/></returns>
		public short SetEcho(EchoStatus echoStatus)
		{
			CheckIfDisposed();
			byte[] data = {(byte)echoStatus};
			return SendCommand(RP1210SendCommands.EchoTransmittedMessages, ref data, (short)data.Length);
		}

		/// <summary>
		/// Gets the RP1210 error message for the specified return code.
		/// </summary>
		/// <param name="returnCode">The return code.</param>
		/// <returns>The description, empty when the library gives none.</returns>
		public string GetErrorText(short returnCode)
		{
			GetErrorMsg(returnCode, out var errorText);
			return errorText;
		}

		/// <summary>
		/// Checks the return code of a Connect call.
		/// </summary>
		/// <param name="returnCode">The return code.</param>
		/// <returns><c>true</c> for a client id (0 to 127).</returns>
		/// <exception cref="RP1210Exception">The return code is an error code.</exception>
		public bool IsConnectReturnCodeValid(short returnCode)
		{
			if (returnCode >= RP1210Constants.RP1210_NO_ERRORS && returnCode < 128)
			{
				return true;
			}

			throw new RP1210Exception(returnCode, $"RP1210 Connect failed. Error: ({returnCode}) {GetErrorText(returnCode)}");
		}

		/// <summary>
		/// Checks the return code of a SendCommand call.
		/// </summary>
		/// <param name="commandNumber">The command number that was sent.</param>
		/// <param name="returnCode">The return code.</param>
		/// <returns><c>true</c> for <see cref="RP1210Constants.RP1210_SUCCESS"/>.</returns>
		/// <exception cref="RP1210Exception">The return code is an error code.</exception>
		public bool IsSendCommandReturnCodeValid(short commandNumber, short returnCode)
		{
			if (returnCode == RP1210Constants.RP1210_SUCCESS)
			{
				return true;
			}

			throw new RP1210Exception(returnCode, $"RP1210 SendCommand {commandNumber} failed. Error: ({returnCode}) {GetErrorText(returnCode)}");
		}

		private void PopulateDelegates()
		{
			// 148 is set as the client id while the functions are bound; Connect replaces it with
			// 128 before connecting.
			ClientId = RP1210Constants.ERR_CLIENT_DISCONNECTED;

			// Get the functions.
			_mFpConnect = _mDll.GetDelegateForFunction<RP1210ClientConnectDelegate>("RP1210_ClientConnect");
			_mFpDisconnect = _mDll.GetDelegateForFunction<RP1210ClientDisconnectDelegate>("RP1210_ClientDisconnect");
			_mFpSendMessage = _mDll.GetDelegateForFunction<RP1210SendMessageDelegate>("RP1210_SendMessage");
			_mFpReadMessage = _mDll.GetDelegateForFunction<RP1210ReadMessageDelegate>("RP1210_ReadMessage");
			_mFpSendCommand = _mDll.GetDelegateForFunction<RP1210SendCommandDelegate>("RP1210_SendCommand");
			_mFpReadSerialNumber = _mDll.GetDelegateForFunction<RP1210ReadSerialNumberDelegate>("RP1210_ReadSerialNumber");
			_mFpReadVersion = _mDll.GetDelegateForFunction<RP1210ReadVersionDelegate>("RP1210_ReadVersion");
			_mFpReadDetailedVersion = _mDll.GetDelegateForFunction<RP1210ReadDetailedVersionDelegate>("RP1210_ReadDetailedVersion");
			_mFpGetErrorMsg = _mDll.GetDelegateForFunction<RP1210GetErrorMsgDelegate>("RP1210_GetErrorMsg");
			_mFpGetLastErrorMsg = _mDll.GetDelegateForFunction<RP1210GetLastErrorMsgDelegate>("RP1210_GetLastErrorMsg");
			_mFpGetHardwareStatus = _mDll.GetDelegateForFunction<RP1210GetHardwareStatusDelegate>("RP1210_GetHardwareStatus");
			// ReadDataBusStats has no RP1210 prefix and may be missing from other libraries, in
			// which case the delegate stays null.
			_mFpReadDatabusStats = _mDll.GetDelegateForFunction<SOFTRP32ReadDatabusStatsDelegate>("ReadDataBusStats");
			// All six ioctl delegates bind the same RP1210_Ioctl export; each one gives a
			// different marshalling signature for its input and output.
			_mFpIoctlSbyteRefRefArray = _mDll.GetDelegateForFunction<RP1210IoctlSbyteArrayRefInputRefOutputDelegate>("RP1210_Ioctl");
			_mFpIoctlSbyteRefValArray = _mDll.GetDelegateForFunction<RP1210IoctlSbyteArrayRefInputValOutputDelegate>("RP1210_Ioctl");
			_mFpIoctlSbyteValRefArray = _mDll.GetDelegateForFunction<RP1210IoctlSbyteArrayValInputRefOutputDelegate>("RP1210_Ioctl");
			_mFpIoctlSstatusList = _mDll.GetDelegateForFunction<RP1210IoctlSstatusListRefInputValOutputDelegate>("RP1210_Ioctl");
			_mFpIoctlSconfigList = _mDll.GetDelegateForFunction<RP1210IoctlSconfigListRefInputValOutputDelegate>("RP1210_Ioctl");
			_mFpIoctlGetPinVoltage = _mDll.GetDelegateForFunction<RP1210IoctlGetPinVoltageDelegate>("RP1210_Ioctl");
		}


	}
}
