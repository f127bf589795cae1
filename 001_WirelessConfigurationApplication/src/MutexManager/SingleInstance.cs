using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace MutexManager
{
	/// <summary>
	/// Keeps one copy of the program running. The first copy holds a loopback port named by the
	/// program's Guid, which reaches across processes on Windows and Mono alike (a named Mutex does
	/// not under Mono); a second copy finds it taken and asks the first to come forward.
	/// </summary>
	internal static class SingleInstance
	{
		private static TcpListener _listener;

		private static int Port => 49152 + BitConverter.ToUInt16(Guid.Parse(ProgramInfo.AssemblyGuid).ToByteArray(), 0) % 16000;

		/// <summary>Takes the single instance; false when another copy holds it.</summary>
		internal static bool Start()
		{
			var listener = new TcpListener(IPAddress.Loopback, Port) { ExclusiveAddressUse = true };
			try
			{
				listener.Start();
			}
			catch (SocketException)
			{
				return false;
			}

			_listener = listener;
			_listener.BeginAcceptTcpClient(OnSignal, listener);
			return true;
		}

		/// <summary>Asks the first copy to bring its window forward.</summary>
		internal static void ShowFirstInstance()
		{
			using (var client = new TcpClient())
			{
				client.Connect(IPAddress.Loopback, Port);
				var title = Encoding.UTF8.GetBytes(ProgramInfo.AssemblyTitle);
				client.GetStream().Write(title, 0, title.Length);
			}
		}

		/// <summary>Releases the single instance.</summary>
		internal static void Stop()
		{
			_listener?.Stop();
			_listener = null;
		}

		private static void OnSignal(IAsyncResult result)
		{
			var listener = (TcpListener)result.AsyncState;
			try
			{
				using (var client = listener.EndAcceptTcpClient(result))
				{
					var buffer = new byte[256];
					var length = client.GetStream().Read(buffer, 0, buffer.Length);
					if (Encoding.UTF8.GetString(buffer, 0, length) == ProgramInfo.AssemblyTitle)
					{
						var form = Application.OpenForms.Cast<Form>().FirstOrDefault();
						form?.BeginInvoke((MethodInvoker)(() => BringForward(form)));
					}
				}

				listener.BeginAcceptTcpClient(OnSignal, listener);
			}
			catch (ObjectDisposedException)
			{
				// Stop closed the listener.
			}
		}

		private static void BringForward(Form form)
		{
			if (form.WindowState == FormWindowState.Minimized)
			{
				form.WindowState = FormWindowState.Normal;
			}

			form.Show();
			form.Activate();
			form.BringToFront();
		}
	}
}
