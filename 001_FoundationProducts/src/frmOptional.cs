/*
 * Shows the optional downloads listed in Configuration.xml and switches back to the
 * required-downloads page. Load runs InitializeControls, which settles the shared source folder in
 * Globals and puts the product name into the title and intro. It then builds one grid row per
 * OptionalFiles/File node. A click on a row's content opens the file named in that row's hidden
 * first column, and closing either page ends the application.
 */
namespace FoundationProducts
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using System.Xml;

    /// <summary>
    /// Each instance reads the configuration again in its own Load, so a page shown after a switch
    /// reflects the file as it is at that moment.
    /// </summary>
    public class frmOptional : Form
    {
        /// <summary>
        /// Holds the parsed configuration after InitializeControls. It is null before Load and when
        /// the file is missing.
        /// </summary>
        private XmlDocument _xDoc = null;
        private CommonTools _tools = null;
        private IContainer components = null;
        private FolderBrowserDialog folderBrowser;
        private Panel panel1;
        private PictureBox pictureBox1;
        private LinkLabel lblWebsite;
        private Button btnRequiredItems;
        private Label label1;
        private Label lblIntro;
        private DataGridView dGridFiles;
        private DataGridViewTextBoxColumn hdrFilename;
        /// <summary>
        /// Active and visited link colours are both blue, so a link looks the same after it has
        /// been clicked.
        /// </summary>
        private DataGridViewLinkColumn hdrFileLabel;
        private DataGridViewTextBoxColumn hdrVersion;
        /// <summary>
        /// Status text shows in italics through this column's default cell style.
        /// </summary>
        private DataGridViewTextBoxColumn hdrStatus;

        public frmOptional()
        {
            this.InitializeComponent();
        }

        private void btnClose_Click(object sender, EventArgs e)
        {
            Application.Exit();
        }

        private void btnRequiredItems_Click(object sender, EventArgs e)
        {
            // Hide rather than Close, because closing this form fires FormClosed, which exits the
            // whole application.
            frmMain main = new frmMain();
            // Both pages have a 724 by 353 client area and start centred on screen, so the new
            // page opens at the same size and place as this one unless it was moved.
            main.Show();
            base.Hide();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void dGridFiles_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Column 0 is the hidden Filename column, so the file opened is the one named there,
            // not the visible label. This handler fires for clicked content in any column of the
            // row, not only the link, and for a column header (row -1), which names no file.
            if (e.RowIndex < 0)
            {
                return;
            }
            string fileName = this.dGridFiles.Rows[e.RowIndex].Cells[0].Value.ToString();
            Process.Start(fileName);
        }

        private void frmOptional_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Closing this form by any means ends the application, not just this page.
            Application.Exit();
        }

        private void frmOptional_Load(object sender, EventArgs e)
        {
            try
            {
                this.InitializeControls();
            }
            catch (Exception exception)
            {
                // Any load failure, including malformed XML, is only reported, so the form can
                // stay open with a partly filled grid.
                MessageBox.Show(exception.ToString(), "An Exception Occurred", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// Layout is suspended, and the picture box and grid are held in initialization, until
        /// every property is set. They are then resumed once, so controls are not laid out while
        /// half configured. The panel docks to the bottom and the 167-pixel picture to the left,
        /// and the grid starts at x 187 beside it. The image and icon are looked up in the form's
        /// resources by the keys shown.
        /// </summary>
        private void InitializeComponent()
        {
            ComponentResourceManager resources = new ComponentResourceManager(typeof(frmOptional));
            DataGridViewCellStyle columnHeadersStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle statusStyle = new DataGridViewCellStyle();
            this.folderBrowser = new FolderBrowserDialog();
            this.panel1 = new Panel();
            this.btnRequiredItems = new Button();
            this.lblWebsite = new LinkLabel();
            this.pictureBox1 = new PictureBox();
            this.label1 = new Label();
            this.lblIntro = new Label();
            this.dGridFiles = new DataGridView();
            this.hdrFilename = new DataGridViewTextBoxColumn();
            this.hdrFileLabel = new DataGridViewLinkColumn();
            this.hdrVersion = new DataGridViewTextBoxColumn();
            this.hdrStatus = new DataGridViewTextBoxColumn();
            this.panel1.SuspendLayout();
            ((ISupportInitialize) this.pictureBox1).BeginInit();
            ((ISupportInitialize) this.dGridFiles).BeginInit();
            base.SuspendLayout();
            this.folderBrowser.RootFolder = Environment.SpecialFolder.MyComputer;
            this.folderBrowser.ShowNewFolderButton = false;
            this.panel1.BackColor = Color.FromArgb(0xec, 0xe9, 0xd8);
            this.panel1.Controls.Add(this.btnRequiredItems);
            this.panel1.Controls.Add(this.lblWebsite);
            this.panel1.Dock = DockStyle.Bottom;
            this.panel1.Location = new Point(0, 0x13a);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(0x2d4, 0x27);
            this.panel1.TabIndex = 7;
            this.btnRequiredItems.Anchor = AnchorStyles.Right | AnchorStyles.Bottom;
            this.btnRequiredItems.Location = new Point(0x278, 8);
            this.btnRequiredItems.Name = "btnRequiredItems";
            this.btnRequiredItems.Size = new Size(0x47, 0x17);
            this.btnRequiredItems.TabIndex = 9;
            this.btnRequiredItems.Text = "Done";
            this.btnRequiredItems.UseVisualStyleBackColor = true;
            this.btnRequiredItems.Click += new EventHandler(this.btnRequiredItems_Click);
            this.lblWebsite.ActiveLinkColor = Color.Black;
            this.lblWebsite.Anchor = AnchorStyles.Left | AnchorStyles.Bottom;
            this.lblWebsite.AutoSize = true;
            this.lblWebsite.LinkColor = Color.Black;
            this.lblWebsite.Location = new Point(4, 13);
            this.lblWebsite.Name = "lblWebsite";
            this.lblWebsite.Size = new Size(0xa4, 13);
            this.lblWebsite.TabIndex = 8;
            this.lblWebsite.TabStop = true;
            this.lblWebsite.Text = "http://www.fenlavio.example";
            this.lblWebsite.VisitedLinkColor = Color.Black;
            this.lblWebsite.LinkClicked += new LinkLabelLinkClickedEventHandler(this.lblWebsite_LinkClicked);
            this.pictureBox1.Dock = DockStyle.Left;
            this.pictureBox1.Image = (Image) resources.GetObject("pictureBox1.Image");
            this.pictureBox1.Location = new Point(0, 0);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new Size(0xa7, 0x13a);
            this.pictureBox1.TabIndex = 8;
            this.pictureBox1.TabStop = false;
            this.label1.AutoSize = true;
            this.label1.Location = new Point(0xb8, 0x29);
            this.label1.Name = "label1";
            this.label1.Size = new Size(0x69, 13);
            this.label1.TabIndex = 0x15;
            this.label1.Text = "Optional Downloads:";
            this.lblIntro.Location = new Point(0xb8, 9);
            this.lblIntro.Name = "lblIntro";
            this.lblIntro.Size = new Size(0x1ce, 0x1a);
            this.lblIntro.TabIndex = 0x11;
            this.lblIntro.Text = "Welcome to the installation wizard.";
            this.dGridFiles.AllowUserToAddRows = false;
            this.dGridFiles.AllowUserToDeleteRows = false;
            this.dGridFiles.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            columnHeadersStyle.Alignment = DataGridViewContentAlignment.TopLeft;
            columnHeadersStyle.BackColor = SystemColors.Control;
            columnHeadersStyle.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Regular, GraphicsUnit.Point, 0);
            columnHeadersStyle.ForeColor = SystemColors.WindowText;
            columnHeadersStyle.SelectionBackColor = SystemColors.Highlight;
            columnHeadersStyle.SelectionForeColor = SystemColors.HighlightText;
            columnHeadersStyle.WrapMode = DataGridViewTriState.True;
            this.dGridFiles.ColumnHeadersDefaultCellStyle = columnHeadersStyle;
            this.dGridFiles.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dGridFiles.Columns.AddRange(new DataGridViewColumn[] { this.hdrFilename, this.hdrFileLabel, this.hdrVersion, this.hdrStatus });
            this.dGridFiles.Location = new Point(0xbb, 0x39);
            this.dGridFiles.Name = "dGridFiles";
            this.dGridFiles.RowHeadersVisible = false;
            this.dGridFiles.Size = new Size(0x204, 0xe9);
            this.dGridFiles.TabIndex = 0x16;
            this.dGridFiles.CellContentClick += new DataGridViewCellEventHandler(this.dGridFiles_CellContentClick);
            this.hdrFilename.HeaderText = "Filename";
            this.hdrFilename.Name = "hdrFilename";
            this.hdrFilename.Visible = false;
            this.hdrFileLabel.ActiveLinkColor = Color.Blue;
            this.hdrFileLabel.FillWeight = 180f;
            this.hdrFileLabel.HeaderText = "File";
            this.hdrFileLabel.MinimumWidth = 150;
            this.hdrFileLabel.Name = "hdrFileLabel";
            this.hdrFileLabel.Resizable = DataGridViewTriState.True;
            this.hdrFileLabel.SortMode = DataGridViewColumnSortMode.Automatic;
            this.hdrFileLabel.VisitedLinkColor = Color.Blue;
            this.hdrVersion.FillWeight = 50f;
            this.hdrVersion.HeaderText = "Version";
            this.hdrVersion.Name = "hdrVersion";
            statusStyle.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Italic, GraphicsUnit.Point, 0);
            this.hdrStatus.DefaultCellStyle = statusStyle;
            this.hdrStatus.FillWeight = 140f;
            this.hdrStatus.HeaderText = "Status";
            this.hdrStatus.Name = "hdrStatus";
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            base.AutoScaleMode = AutoScaleMode.Font;
            this.BackColor = Color.White;
            this.ClientSize = new Size(0x2d4, 0x161);
            base.Controls.Add(this.dGridFiles);
            base.Controls.Add(this.label1);
            base.Controls.Add(this.lblIntro);
            base.Controls.Add(this.pictureBox1);
            base.Controls.Add(this.panel1);
            base.Icon = (Icon) resources.GetObject("$this.Icon");
            base.Name = "frmOptional";
            base.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Installation Wizard";
            base.FormClosed += new FormClosedEventHandler(this.frmOptional_FormClosed);
            base.Load += new EventHandler(this.frmOptional_Load);
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            ((ISupportInitialize) this.pictureBox1).EndInit();
            ((ISupportInitialize) this.dGridFiles).EndInit();
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        /// <summary>
        /// Must run after InitializeComponent, because it writes the grid, title and intro label.
        /// frmOptional_Load calls it and reports any exception it throws.
        /// </summary>
        private void InitializeControls()
        {
            // Selection colours match the normal colours, so a selected row looks unselected.
            this.dGridFiles.DefaultCellStyle.SelectionBackColor = this.dGridFiles.DefaultCellStyle.BackColor;
            this.dGridFiles.DefaultCellStyle.SelectionForeColor = this.dGridFiles.DefaultCellStyle.ForeColor;
            this._tools = new CommonTools();
            // An empty string means the path was never set. The default is the Resources folder
            // beside the executable, and a path set earlier is kept.
            if (Globals.SourceFolderPath == "")
            {
                Globals.SourceFolderPath = Path.GetDirectoryName(Application.ExecutablePath) + @"\Resources";
            }
            string fileName = Globals.SourceFolderPath + @"\Configuration.xml";
            if (!File.Exists(fileName))
            {
                MessageBox.Show("The required configuration file is missing.", "An error occurred");
                Application.Exit();
                // Application.Exit does not stop this method, so the return is what skips loading
                // the file.
                return;
            }
            this._xDoc = new XmlDocument();
            // A malformed file throws here, before the title or any row changes.
            this._xDoc.Load(fileName);
            XmlNode productInfo = this._xDoc.SelectSingleNode("Configuration/ProductInfo");
            string productName = this._tools.GetNodeValue(productInfo, "ProductName", "");
            this.Text = "Alrovan Software " + productName + " Optional Downloads";
            this.lblIntro.Text = "Welcome to the " + productName + " optional downloads.";
            // Clearing first keeps repeated calls from adding the same rows twice.
            this.dGridFiles.Rows.Clear();
            // The path is taken from the document root. A file without an OptionalFiles element
            // yields no nodes and an empty grid.
            foreach (XmlNode file in this._xDoc.SelectNodes("Configuration/OptionalFiles/File"))
            {
                DataGridViewTextBoxCell cell;
                // Cells must be added in column order (Filename, File, Version, Status), because
                // the click handler reads cell 0.
                DataGridViewRow row = new DataGridViewRow();
                cell = new DataGridViewTextBoxCell { Value = this._tools.GetNodeValue(file, "Name", "") };
                row.Cells.Add(cell);
                DataGridViewLinkCell linkCell = new DataGridViewLinkCell();
                linkCell.ActiveLinkColor = Color.Blue;
                linkCell.VisitedLinkColor = Color.Blue;
                linkCell.Value = this._tools.GetNodeValue(file, "Label", "");
                linkCell.ToolTipText = this._tools.GetNodeValue(file, "Description", "");
                row.Cells.Add(linkCell);
                cell = new DataGridViewTextBoxCell { Value = this._tools.GetNodeValue(file, "Version", "") };
                row.Cells.Add(cell);
                // The Status cell starts as an empty string rather than null, and it changes only
                // when the product is reported installed.
                cell = new DataGridViewTextBoxCell { Value = "" };
                string displayName = this._tools.GetNodeValue(file, "IfInstalledDisplayName", "");
                if (displayName != "")
                {
                    if (this._tools.AlreadyInstalled(displayName))
                    {
                        cell.Value = "Already installed ...";
                    }
                }
                row.Cells.Add(cell);
                // The row joins the grid only after all four cells exist, so it never appears half
                // built.
                this.dGridFiles.Rows.Add(row);
            }
            // Leaves no row highlighted when the page opens.
            this.dGridFiles.ClearSelection();
        }

        private void lblWebsite_LinkClicked(object sender, LinkLabelLinkClickedEventArgs e)
        {
            // The label text is the target URL, so editing the displayed text changes where the
            // link goes.
            Process.Start(this.lblWebsite.Text);
        }
    }

    /// <summary>
    /// Holds values for the whole process. An empty string marks a path as not yet set. Because
    /// both pages read and write SourceFolderPath, the folder chosen by the first page to load is
    /// kept for every later page.
    /// </summary>
    internal static class Globals
    {
        private static string sourceFolderPath = "";
        private static string gpFolderPath = "";

        public static string GpFolderPath
        {
            get
            {
                return gpFolderPath;
            }
            set
            {
                gpFolderPath = value;
            }
        }

        public static string SourceFolderPath
        {
            get
            {
                return sourceFolderPath;
            }
            set
            {
                sourceFolderPath = value;
            }
        }
    }
}
