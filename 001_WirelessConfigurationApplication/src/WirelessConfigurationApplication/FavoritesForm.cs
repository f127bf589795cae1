/*
 * Dialog that edits a list of favorite adapter IP addresses, filled from the injected favorites
 * manager when the form loads. New opens an entry dialog and appends the address unless it is
 * already listed, in which case the existing row is selected. Remove asks for confirmation and
 * deletes the selected rows. After each change the whole list is read back from the list view and
 * handed to the manager, so the list view is the working copy and the manager receives full
 * snapshots.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Pelroria;
using Pelroria.Windows.Forms;

namespace WirelessConfigurationApplication
{
	/// <summary>
	/// Provides the Favorite Adapters dialog
	/// </summary>
	public class FavoritesForm : Form
	{
		/// <summary>
		/// Not checked for null in the constructor, so a null manager throws on the first load.
		/// </summary>
		private readonly IFavoritesManager _favoritesManager;

		private IContainer components;
		private ToolStrip toolStrip1;
		private ToolStripButton newToolStripButton;
		private ToolStripButton removeToolStripButton;
		private Panel panel3;
		private Panel panel1;
		private Button btnOk;
		private DeviceListView favoritesListView;
		private ColumnHeader columnHeader1;
		
		#region Constructors

		/// <summary>Initializes a new instance of the <see cref="FavoritesForm"/> class.</summary>
		/// <param name="manager">The manager to use to load and save adapter favorites</param>
		public FavoritesForm(IFavoritesManager manager)
		{
			InitializeComponent();
			_favoritesManager = manager;
		}
		#endregion

		#region Event Handlers

		void FavoritesFormLoad(object sender, EventArgs e)
		{
			LoadFavorites();
		}

		#endregion

		#region Private Methods

		void LoadFavorites()
		{
			// load our favorites into the list view
			favoritesListView.Items.Clear();
			foreach (string address in _favoritesManager.LoadFavorites())
			{
				// Key and text are both the address, which lets Items.Find in the New handler
				// detect duplicates by key.
				favoritesListView.Items.Add(address, address, -1);
			}
		}

		void SaveFavorites()
		{
			// save our favorites from the list view
			var list = new List<string>();
			for (int index = 0; index < favoritesListView.Items.Count; index++)
			{
				list.Add(favoritesListView.Items[index].Text);
			}
			
			// On a false result only a message is shown; the list view keeps the change that was
			// made.
			if (!_favoritesManager.SaveFavorites(list))
			{
				MessageBox.Show("Failed to update the Favorites List.", "Error", MessageBoxButtons.OK,
				                MessageBoxIcon.Stop);
			}
		}
		#endregion


		#region ToolStrip Methods

		void NewToolStripButtonClick(object sender, EventArgs e)
		{
			using (var newFavorite = new NewFavoriteAdapterForm())
			{
				newFavorite.StartPosition = FormStartPosition.CenterParent;
				newFavorite.Icon = Icon;
				var result = newFavorite.ShowDialog(this);
				if (result == DialogResult.OK)
				{
					// favorites can not have the same IP address
					var existingAddresses = favoritesListView.Items.Find(newFavorite.IPAddress, true);
					if (existingAddresses.Length > 0)
					{
						// show the existing address
						existingAddresses[0].Selected = true;
						return;
					}
					
					favoritesListView.Items.Add(newFavorite.IPAddress, newFavorite.IPAddress, -1);
					
					// save our list
					SaveFavorites();
				}
			}			
		}

		void RemoveToolStripButtonClick(object sender, EventArgs e)
		{
			// remove any selected items from our list
			if (favoritesListView.SelectedItems.Count == 0) return;

			string message;
			string caption;
			
			if (favoritesListView.SelectedItems.Count == 1)
			{
				message = "Are you sure you want to delete the selected IP address?";
				caption = "Delete IP Address";
			}
			else
			{
				// For example, three selected rows give "these 3 items?".
				message = string.Format("Are you sure you want to delete these {0} items?", favoritesListView.SelectedItems.Count);
				caption = "Delete Multiple Items";
			}

			if (MessageBox.Show(this, message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No) return;
						
			// remove all the items
			foreach (ListViewItem item in favoritesListView.SelectedItems)
			{
				favoritesListView.Items.Remove(item);
			}

			// save our list
			SaveFavorites();
		}

		#endregion

		#region Windows Form Designer generated code

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// btnOk is both AcceptButton and CancelButton, so Enter and Escape both close with OK.
		/// Each edit has already been saved, so closing has nothing left to commit.
		/// </summary>
		private void InitializeComponent()
		{
			var resources = new ComponentResourceManager(typeof(FavoritesForm));
			toolStrip1 = new ToolStrip();
			newToolStripButton = new ToolStripButton();
			removeToolStripButton = new ToolStripButton();
			panel3 = new Panel();
			favoritesListView = new DeviceListView();
			columnHeader1 = new ColumnHeader();
			panel1 = new Panel();
			btnOk = new Button();
			toolStrip1.SuspendLayout();
			panel3.SuspendLayout();
			panel1.SuspendLayout();
			SuspendLayout();
			// 
			// toolStrip1
			// 
			toolStrip1.GripStyle = ToolStripGripStyle.Hidden;
			toolStrip1.Items.AddRange(new ToolStripItem[] { newToolStripButton, removeToolStripButton });
			toolStrip1.Location = new Point(0, 0);
			toolStrip1.Name = "toolStrip1";
			toolStrip1.Size = new Size(284, 25);
			toolStrip1.TabIndex = 8;
			toolStrip1.Text = "toolStrip1";
			// 
			// newToolStripButton
			// 
			newToolStripButton.Image = (Image)resources.GetObject("newToolStripButton.Image");
			newToolStripButton.ImageTransparentColor = Color.Magenta;
			newToolStripButton.Name = "newToolStripButton";
			newToolStripButton.Size = new Size(60, 22);
			newToolStripButton.Text = "&New...";
			newToolStripButton.ToolTipText = "Enter the IP Address of a new adapter";
			newToolStripButton.Click += NewToolStripButtonClick;
			// 
			// removeToolStripButton
			// 
			removeToolStripButton.Image = (Image)resources.GetObject("removeToolStripButton.Image");
			removeToolStripButton.ImageTransparentColor = Color.Magenta;
			removeToolStripButton.Name = "removeToolStripButton";
			removeToolStripButton.Size = new Size(70, 22);
			removeToolStripButton.Text = "&Remove";
			removeToolStripButton.Click += RemoveToolStripButtonClick;
			// 
			// panel3
			// 
			panel3.Controls.Add(favoritesListView);
			panel3.Dock = DockStyle.Fill;
			panel3.Location = new Point(0, 25);
			panel3.Name = "panel3";
			panel3.Size = new Size(284, 237);
			panel3.TabIndex = 9;
			// 
			// favoritesListView
			// 
			favoritesListView.Columns.AddRange(new ColumnHeader[] { columnHeader1 });
			favoritesListView.Dock = DockStyle.Fill;
			favoritesListView.FullRowSelect = true;
			favoritesListView.GridLines = true;
			favoritesListView.Location = new Point(0, 0);
			favoritesListView.Name = "favoritesListView";
			favoritesListView.Size = new Size(284, 237);
			favoritesListView.TabIndex = 0;
			favoritesListView.UseCompatibleStateImageBehavior = false;
			favoritesListView.View = View.Details;
			// 
			// columnHeader1
			// 
			columnHeader1.Text = "IP Address";
			columnHeader1.Width = 280;
			// 
			// panel1
			// 
			panel1.Controls.Add(btnOk);
			panel1.Dock = DockStyle.Bottom;
			panel1.Location = new Point(0, 222);
			panel1.Name = "panel1";
			panel1.Size = new Size(284, 40);
			panel1.TabIndex = 10;
			// 
			// btnOk
			// 
			btnOk.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnOk.DialogResult = DialogResult.OK;
			btnOk.Location = new Point(200, 8);
			btnOk.Name = "btnOk";
			btnOk.Size = new Size(75, 23);
			btnOk.TabIndex = 1;
			btnOk.Text = "&OK";
			btnOk.UseVisualStyleBackColor = true;
			// 
			// FavoritesForm
			// 
			AcceptButton = btnOk;
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = btnOk;
			ClientSize = new Size(284, 262);
			Controls.Add(panel1);
			Controls.Add(panel3);
			Controls.Add(toolStrip1);
			MinimizeBox = false;
			MinimumSize = new Size(300, 300);
			Name = "FavoritesForm";
			Text = "Favorite Adapters";
			Load += FavoritesFormLoad;
			toolStrip1.ResumeLayout(false);
			toolStrip1.PerformLayout();
			panel3.ResumeLayout(false);
			panel1.ResumeLayout(false);
			ResumeLayout(false);
			PerformLayout();
		}

		#endregion
	}
}
