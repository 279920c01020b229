using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace BelroLor
{
	/// <summary>
	/// The page shown for a batch, or for a report that was exported, printed, opened elsewhere or
	/// failed: its name, the results text and, when there is a file to view, a link that opens it.
	/// </summary>
	public class DetailForm : Form
	{
		private Label lblName;
		private Label lblResults;
		private LinkLabel lnkFile;
		private string fileToView = "";

		public DetailForm()
		{
			InitializeComponent();
		}

		public void UpdateName(string displayName)
		{
			lblName.Text = displayName;
		}

		public void UpdateResults(string fileToView, string results)
		{
			this.fileToView = fileToView;
			lblResults.Text = results;
			lnkFile.Text = fileToView;
			lnkFile.Visible = fileToView != "";
		}

		private void lnkFile_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
		{
			try
			{
				// Opens the file with the program the system associates with it.
				Process.Start(fileToView);
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.Message, "Unable to open " + fileToView);
			}
		}

		private void InitializeComponent()
		{
			this.lblName = new Label();
			this.lnkFile = new LinkLabel();
			this.lblResults = new Label();
			this.SuspendLayout();
			this.lblName.Dock = DockStyle.Top;
			this.lblName.Font = new Font("Microsoft Sans Serif", 12F, FontStyle.Bold);
			this.lblName.Height = 40;
			this.lblName.Name = "lblName";
			this.lblName.Padding = new Padding(8, 8, 8, 0);
			this.lnkFile.Dock = DockStyle.Top;
			this.lnkFile.Height = 28;
			this.lnkFile.Name = "lnkFile";
			this.lnkFile.Padding = new Padding(8, 4, 8, 0);
			this.lnkFile.Visible = false;
			this.lnkFile.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lnkFile_LinkClicked);
			this.lblResults.Dock = DockStyle.Fill;
			this.lblResults.Name = "lblResults";
			this.lblResults.Padding = new Padding(8);
			this.BackColor = SystemColors.Window;
			this.ClientSize = new Size(768, 589);
			this.Controls.Add(this.lblResults);
			this.Controls.Add(this.lnkFile);
			this.Controls.Add(this.lblName);
			this.FormBorderStyle = FormBorderStyle.None;
			this.Name = "DetailForm";
			this.ResumeLayout(false);
		}
	}
}
