/*
 * Lists the product's required downloads from Configuration.xml and opens the file behind a row
 * when that row's content is clicked. On Load it settles the shared source folder in Globals, puts
 * the product name into the title and intro, and adds one grid row per RequiredFiles/File node.
 * The button swaps this page for frmOptional, and closing this page ends the application.
 */
namespace FoundationProducts
{
    using System;
    using System.Diagnostics;
    using System.Drawing;
    using System.IO;
    using System.Windows.Forms;
    using System.Xml;

    /// <summary>
    /// The wizard's main page: the files the product requires, from the same Configuration.xml as
    /// frmOptional, and the way to the optional downloads.
    /// </summary>
    public class frmMain : Form
    {
        private CommonTools _tools = new CommonTools();
        private Label lblIntro;
        private Label label1;
        private DataGridView dGridFiles;
        private Button btnOptionalItems;

        public frmMain()
        {
            this.InitializeComponent();
        }

        private void btnOptionalItems_Click(object sender, EventArgs e)
        {
            // Hide rather than Close, because closing this form exits the whole application.
            frmOptional optional = new frmOptional();
            optional.Show();
            base.Hide();
        }

        private void dGridFiles_CellContentClick(object sender, DataGridViewCellEventArgs e)
        {
            // Column 0 is the hidden Filename column. A column header (row -1) names no file.
            if (e.RowIndex < 0)
            {
                return;
            }
            // Process.Start given a bare string lets the shell open that name with its associated
            // program, so a configured Name must be something the shell can open.
            Process.Start(this.dGridFiles.Rows[e.RowIndex].Cells[0].Value.ToString());
        }

        private void frmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Application.Exit closes every open form, including a hidden frmOptional, so the
            // process ends instead of keeping invisible pages alive.
            Application.Exit();
        }

        private void frmMain_Load(object sender, EventArgs e)
        {
            try
            {
                // An empty string means no page has set the folder yet. Once it is set, both pages
                // reuse it.
                if (Globals.SourceFolderPath == "")
                {
                    Globals.SourceFolderPath = Path.GetDirectoryName(Application.ExecutablePath) + @"\Resources";
                }
                string fileName = Globals.SourceFolderPath + @"\Configuration.xml";
                if (!File.Exists(fileName))
                {
                    MessageBox.Show("The required configuration file is missing.", "An error occurred");
                    Application.Exit();
                    // Without this return, Load would go on to read the missing file, and the
                    // catch would show a second message.
                    return;
                }
                XmlDocument xDoc = new XmlDocument();
                xDoc.Load(fileName);
                string productName = this._tools.GetNodeValue(xDoc.SelectSingleNode("Configuration/ProductInfo"), "ProductName", "");
                this.Text = "Alrovan Software " + productName + " Installation";
                this.lblIntro.Text = "Welcome to the " + productName + " installation.";
                foreach (XmlNode file in xDoc.SelectNodes("Configuration/RequiredFiles/File"))
                {
                    string displayName = this._tools.GetNodeValue(file, "IfInstalledDisplayName", "");
                    // Rows.Add fills cells in column order: Name goes to hidden column 0, Label to
                    // the link, then Version and Status. Status is "Already installed ..." only
                    // when IfInstalledDisplayName is non-empty and AlreadyInstalled returns true.
                    // The returned index is the new row's.
                    int row = this.dGridFiles.Rows.Add(this._tools.GetNodeValue(file, "Name", ""), this._tools.GetNodeValue(file, "Label", ""),
                        this._tools.GetNodeValue(file, "Version", ""), displayName != "" && this._tools.AlreadyInstalled(displayName) ? "Already installed ..." : "");
                    this.dGridFiles.Rows[row].Cells[1].ToolTipText = this._tools.GetNodeValue(file, "Description", "");
                }
                // Leaves no row highlighted when the page first shows.
                this.dGridFiles.ClearSelection();
            }
            catch (Exception exception)
            {
                MessageBox.Show(exception.ToString(), "An Exception Occurred", MessageBoxButtons.OK, MessageBoxIcon.Hand);
            }
        }

        /// <summary>
        /// With Fill sizing and Filename hidden, the visible columns split the 690-pixel grid
        /// 180:50:140. File gets about 336 pixels, Version about 93 and Status about 261, less
        /// borders, and File never drops below 150.
        /// </summary>
        private void InitializeComponent()
        {
            this.lblIntro = new Label();
            this.label1 = new Label();
            this.dGridFiles = new DataGridView();
            this.btnOptionalItems = new Button();
            this.lblIntro.Location = new Point(12, 9);
            this.lblIntro.Name = "lblIntro";
            this.lblIntro.Size = new Size(690, 26);
            this.label1.AutoSize = true;
            this.label1.Location = new Point(12, 41);
            this.label1.Name = "label1";
            this.label1.Text = "Required Downloads:";
            this.dGridFiles.AllowUserToAddRows = false;
            this.dGridFiles.AllowUserToDeleteRows = false;
            this.dGridFiles.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            this.dGridFiles.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Filename", Name = "hdrFilename", Visible = false });
            this.dGridFiles.Columns.Add(new DataGridViewLinkColumn { HeaderText = "File", Name = "hdrFileLabel", FillWeight = 180f, MinimumWidth = 150 });
            this.dGridFiles.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Version", Name = "hdrVersion", FillWeight = 50f });
            this.dGridFiles.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "Status", Name = "hdrStatus", FillWeight = 140f });
            this.dGridFiles.Location = new Point(15, 57);
            this.dGridFiles.Name = "dGridFiles";
            this.dGridFiles.RowHeadersVisible = false;
            this.dGridFiles.Size = new Size(690, 233);
            this.dGridFiles.CellContentClick += new DataGridViewCellEventHandler(this.dGridFiles_CellContentClick);
            this.btnOptionalItems.Location = new Point(570, 305);
            this.btnOptionalItems.Name = "btnOptionalItems";
            this.btnOptionalItems.Size = new Size(135, 23);
            this.btnOptionalItems.Text = "Optional Downloads";
            this.btnOptionalItems.Click += new EventHandler(this.btnOptionalItems_Click);
            this.BackColor = Color.White;
            this.ClientSize = new Size(724, 353);
            this.Controls.Add(this.lblIntro);
            this.Controls.Add(this.label1);
            this.Controls.Add(this.dGridFiles);
            this.Controls.Add(this.btnOptionalItems);
            this.Name = "frmMain";
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Installation Wizard";
            this.FormClosed += new FormClosedEventHandler(this.frmMain_FormClosed);
            this.Load += new EventHandler(this.frmMain_Load);
        }
    }
}
