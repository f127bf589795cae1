using System;
using System.ComponentModel;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Security.Permissions;

namespace Pelroria.RP1210.Communication
{
	/// <summary>
	/// A <see cref="SafeHandle"/> zero or minus one is invalid derived class.
	/// </summary>
	/// <seealso cref="SafeHandleZeroOrMinusOneIsInvalid" />
	[SecurityPermission(SecurityAction.LinkDemand, UnmanagedCode = true)]
	class SafeDllHandle : SafeHandleZeroOrMinusOneIsInvalid
	{
		public SafeDllHandle(IntPtr preexistingHandle, bool ownsHandle) : base(ownsHandle)
		{
			SetHandle(preexistingHandle);
		}

		protected override bool ReleaseHandle()
		{
			// FreeLibrary returns nonzero on success, which is what ReleaseHandle has to report.
			return NativeWin32Methods.FreeLibrary(handle) != 0;
		}
	}

	/// <summary>
	/// The kernel32 library loading functions.
	/// </summary>
	internal static class NativeWin32Methods
	{
		[DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
		internal static extern IntPtr LoadLibraryW(string lpFileName);

		[DllImport("kernel32.dll", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
		internal static extern IntPtr GetProcAddress(IntPtr hModule, string procName);

		[DllImport("kernel32.dll", SetLastError = true)]
		internal static extern int FreeLibrary(IntPtr hModule);

		[DllImport("kernel32.dll")]
		internal static extern int GetLastError();
	}

	/// <summary>
	/// A helper wrapper class around native calls mostly related to DLL loading
	/// </summary>
	/// <seealso cref="System.IDisposable" />
	public class UnmanagedDllLoader : IDisposable
	{
		/// <summary>
		/// The DLL module handle
		/// </summary>
		private SafeDllHandle _handle;

		/// <summary>
		/// Initializes a new instance of the <see cref="UnmanagedDllLoader"/> class.
		/// </summary>
		/// <param name="strPath">The DLL path.</param>
		public UnmanagedDllLoader(string strPath)
		{
			Load(strPath);
		}

		/// <summary>
		/// Finalizes an instance of the <see cref="UnmanagedDllLoader"/> class.
		/// </summary>
		~UnmanagedDllLoader()
		{
			Dispose(true);
		}

		/// <summary>
		/// Loads the DLL at the specified path.
		/// </summary>
		/// <param name="strPath">The DLL path.</param>
		/// <exception cref="System.ArgumentNullException">strPath or file path</exception>
		public void Load(string strPath)
		{
			if (string.IsNullOrEmpty(strPath))
			{
				throw new ArgumentNullException("strPath");
			}

			// Any module already loaded is released first, so reloading does not leak the old
			// handle.
			Unload();
			var ptrHandle = NativeWin32Methods.LoadLibraryW(strPath);
			// A failed LoadLibraryW gives a zero handle, which SafeHandleZeroOrMinusOneIsInvalid
			// reports as invalid.
			_handle = new SafeDllHandle(ptrHandle, true);
			if (_handle.IsInvalid)
			{
				// GetLastError must be read before any other Win32 call can overwrite it. It gives a
				// Win32 error code, not an HRESULT, so it is thrown as a Win32Exception.
				throw new Win32Exception(NativeWin32Methods.GetLastError());
			}
		}

		/// <summary>
		/// Unloads the loaded DLL.
		/// </summary>
		public void Unload()
		{
			if (_handle == null)
			{
				return;
			}

			_handle.Close();
			_handle = null;
		}

		/// <summary>
		/// Determines whether a dynamic link library (DLL) is loaded.
		/// </summary>
		/// <returns>
		///   <c>true</c> if this instance is loaded; otherwise, <c>false</c>.
		/// </returns>
		public bool IsLoaded()
		{
			return _handle != null && !_handle.IsInvalid;
		}

		/// <summary>
		/// Gets the delegate for function within the DLL.
		/// </summary>
		/// <typeparam name="TDelegate">The type of the delegate.</typeparam>
		/// <param name="functionName">Name of the function.</param>
		/// <returns>An instance of the delegate for the specified function</returns>
		public TDelegate GetDelegateForFunction<TDelegate>(string functionName) where TDelegate : class
		{
			var pProc = IntPtr.Zero;
			TDelegate method = null;
			if (IsLoaded())
			{
				// A missing export gives IntPtr.Zero, and the method then returns null instead of
				// throwing.
				pProc = NativeWin32Methods.GetProcAddress(_handle.DangerousGetHandle(), functionName);
			}

			if (pProc != IntPtr.Zero)
			{
				method = Marshal.GetDelegateForFunctionPointer(pProc, typeof(TDelegate)) as TDelegate;
			}

			return method;
		}

		/// <summary>
		/// Retrieves the address of an exported function or variable from this instance's DLL module.
		/// </summary>
		/// <param name="strFunctionName">Name of the function or variable</param>
		/// <exception cref="System.InvalidOperationException">No DLL is loaded when calling GetProcAddress</exception>
		/// <returns>address of the specified function or variable</returns>
		public IntPtr GetProcAddress(string strFunctionName)
		{
			if (IsLoaded())
			{
				return NativeWin32Methods.GetProcAddress(_handle.DangerousGetHandle(), strFunctionName);
			}

			// Unlike GetDelegateForFunction, this throws when no module is loaded.
			throw new InvalidOperationException();
		}

		#region IDisposable Members

		/// <summary>
		/// Performs application-defined tasks associated with freeing, releasing, or resetting unmanaged resources.
		/// </summary>
		public void Dispose()
		{
			Dispose(true);
		}

		/// <summary>
		/// Disposes unmanaged and managed resources.
		/// </summary>
		/// <param name="disposing">if set to <c>true</c> disposes unmanaged and managed resources, otherwise <c>false</c> to dispose unmanaged resources only.</param>
		protected virtual void Dispose(bool disposing)
		{
			// Only explicit disposal frees the module here; a call with false does nothing.
			if (!disposing)
			{
				return;
			}

			Unload();
		}

		#endregion
	}
}
