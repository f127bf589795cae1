/*
 * Shows a fixed-size prompt with one text box and OK/Cancel buttons whose DialogResult closes the
 * form, with Enter and Esc mapped to them; after ShowDialog the caller reads IPAddress.
 */
using System.Drawing;
using System.Windows.Forms;

namespace WirelessConfigurationApplication
{
	/// <summary>
	/// Asks for the IP address of a new favourite adapter.
	/// </summary>
	public class NewFavoriteAdapterForm : Form
	{
		/// <summary>
		/// Read through IPAddress, which trims surrounding whitespace but does not parse the text,
		/// so the caller receives whatever was typed.
		/// </summary>
		private readonly TextBox txtIPAddress;

		public NewFavoriteAdapterForm()
		{
			var label = new Label { Text = "IP Address:", Location = new Point(12, 15), AutoSize = true };
			txtIPAddress = new TextBox { Name = "txtIPAddress", Location = new Point(90, 12), Size = new Size(180, 20) };
			var btnOk = new Button { Name = "btnOk", Text = "&OK", DialogResult = DialogResult.OK, Location = new Point(114, 45), Size = new Size(75, 23) };
			var btnCancel = new Button { Name = "btnCancel", Text = "&Cancel", DialogResult = DialogResult.Cancel, Location = new Point(195, 45), Size = new Size(75, 23) };
			Controls.AddRange(new Control[] { label, txtIPAddress, btnOk, btnCancel });
			AcceptButton = btnOk;
			CancelButton = btnCancel;
			ClientSize = new Size(284, 80);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "NewFavoriteAdapterForm";
			Text = "New Favorite Adapter";
		}

		/// <summary>The IP address entered.</summary>
		public string IPAddress => txtIPAddress.Text.Trim();
	}
}
