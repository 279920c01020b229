/*
 * Loads an XML batch file of report definitions, runs every report in each batch, and shows the
 * outcome as a tree on the left, with one hidden form per batch and per report stacked in the
 * content panel. The file name comes from the command line or an open dialog. ProcessReportBatches
 * reads batch-wide settings and counts reports, then calls ProcessReportBatch for each batch. That
 * in turn calls ProcessReport for each report, then may combine PDFs and send email. Each batch
 * and report gets a generated BranchName element written into the loaded XmlDocument, and that
 * name is reused as the tree node Name, the hosted form's Name and the XPath key. Selection,
 * display, re-run and the XML view all meet through that name.
 */
using System;
using System.IO;
using System.Collections;
using System.Drawing;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using FenlaVio;
using BelroLor.ReportForms;
using BelroLor.Common;
using FenlaVio.Email;

namespace BelroLor
{
	public class ParentForm : Form
	{
		/// <summary>
		/// Reads child values from XML nodes with a default. It is created in the Load handler,
		/// which also uses it as a flag so batches are processed once.
		/// </summary>
		private Toolbox tools;
		/// <summary>
		/// Batch element currently being processed. It must be set before each ProcessReportBatch
		/// call, and ProcessReport, GetDetailForm and EmailBatch read it instead of taking a
		/// parameter.
		/// </summary>
		private XmlNode reportBatchNode;
		/// <summary>
		/// Report element currently being processed, set by the loop in ProcessReportBatch before
		/// each ProcessReport call.
		/// </summary>
		private XmlNode reportNode;
		private Panel pnlBottom;
		private Panel pnlTop;
		private Label lblProgressLabel;
		private Panel pnlTopSpace;
		private Panel pnlBottomSpace;
		private Panel pnlLeft;
		private TreeView treeReports;
		private Panel pnlRight;
		/// <summary>
		/// Hosts every result form, each docked to fill and hidden except the one whose Name
		/// matches the selected tree node.
		/// </summary>
		private Panel pnlContent;
		private OpenFileDialog openFileDialog;
		/// <summary>
		/// Text "Definition" means report results are shown; text "Display" means the XML view of
		/// the selected branch is shown.
		/// </summary>
		private Button btnToggleDisplay;
		private ContextMenuStrip mnuTree;
		private ToolStripMenuItem mnuReRunBatch;

		/// <summary>
		/// Name/value text for the report being processed. It is cleared at the start of each
		/// report and appended to that report's detail page.
		/// </summary>
		private string parameters = "";
		public string saveError = "";       // made public since it's used in another class
		private string filename = "";
		private bool displayResults = true;
		private bool diagnosticMode = false;
		private XmlDocument xDoc = null;
		/// <summary>
		/// XML viewer hosted in pnlContent under the Name "xmlForm" and shown only when the toggle
		/// button reads Display.
		/// </summary>
		private XmlForm xmlForm = null;
		/// <summary>
		/// Total reports across all batches. It grows again when a batch is re-run, and its digit
		/// count sets the zero padding of batch labels.
		/// </summary>
		private int reportCount = 0;
		/// <summary>
		/// Running report index that never resets across batches or re-runs. It is used in progress
		/// text and in BranchNames such as Report3.
		/// </summary>
		private int reportNumber = 1;
		private int batchNumber = 1;		// batch 0 is reserved for command-line parameters
		
		public ParentForm()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		private void ParentForm_Load(object sender, EventArgs e)
		{
			// Mono raises Load again when ShowInTaskbar recreates the window handle; the batch
			// file is processed once.
			if (tools != null)
				return;
			string version = FileVersionInfo.GetVersionInfo(System.Reflection.Assembly.GetExecutingAssembly().Location).FileVersion;
			Text = Text + " - Version: " + version;
			tools = new Toolbox();
			InitReports();
		}

		/// <summary>
		///   Initialize reports from the file name entered at command line.
		/// </summary>
		private void InitReports()
		{
			// GetCommandLineArgs puts the executable path at index 0, so args[1] is the first user
			// argument and any further ones are ignored.
			string[] args = Environment.GetCommandLineArgs();

			if (args.Length > 1)
			{
				// XML batch file name should be entered on command line
				filename = args[1];
				if (!File.Exists(filename))
				{
					// A name not found as given is retried beside the executable; e.g. "Batch.xml"
					// becomes the executable's folder plus "\Batch.xml".
					filename = Path.GetDirectoryName(Application.ExecutablePath) + "\\" + filename;
					if (!File.Exists(filename))
					{
						MessageBox.Show("Report batch file " + filename + " could not be found.", "File Not Found Exception");
						filename = "";
					}
				}
			}
			else
			{
				// didn't get batch file name on command line, so pop up the OpenFileDialog and let the user select the batch file
				if (openFileDialog.ShowDialog() == DialogResult.OK)
				{
					filename = openFileDialog.FileName;
				}
			}

			// Empty here means the file was not found or the dialog was cancelled, so the form
			// closes without processing.
			if (filename == "")
			{
				Close();
			}
			else
			{
				// The viewer is added before any batch runs so it is already in pnlContent when
				// the toggle button asks for it.
				xmlForm = new XmlForm();
				xmlForm.Name = "xmlForm";
				AddForm(xmlForm);
				ProcessReportBatches();
			}
		}
        // Store a set of parameters for later use
        public void StoreParameters(string name, string value)
        {
            // Both null clears the list, which ProcessReport does at the start of every report.
            // Any other call appends an indented "name: value" line followed by blank lines.
            if (name == null && value == null)
                parameters = "";
            else
                parameters = parameters + "     " + name + ": " + value + "\n\n\n";
        }
        public string GetParameters()
        {
            return parameters;
        }

		private void ProcessReportBatches()
		{
			xDoc = new XmlDocument();
			xDoc.Load(filename);
			XmlNode node = xDoc.SelectSingleNode("ReportBatches");

			// Outside diagnostic mode the batch file is deleted right after loading; work
			// continues from the in-memory document, and the toggle button stays hidden.
			if (tools.GetNodeValue(node, "DiagnosticMode", "") == "True")
			{
				diagnosticMode = true;
			}
			else
			{
				File.Delete(filename);
			}

			string logo = tools.GetNodeValue(node, "Logo", "");
			if (logo != "")
			{
				if (File.Exists(logo))
				{
					// The logo file, when it exists, is loaded as a 16 by 16 icon for the title
					// bar.
					Size size = new Size();
					size.Width = 16;       // 96 dpi
					size.Height = 16;
					Icon icon = new Icon(logo, size);
					Icon = icon;
				}
			}
			if (tools.GetNodeValue(node, "Title", "") != "")
			{
				Text = tools.GetNodeValue(node, "Title", "");
			}
			// Only the exact text False hides results. A missing or other value maximizes the
			// window and puts it in the taskbar.
			if (tools.GetNodeValue(node, "DisplayResults", "") == "False")
			{
				displayResults = false;
			}
			else
			{
				// since we're going to display results, maximize the main application
				WindowState = FormWindowState.Maximized;
				ShowInTaskbar = true;
				Cursor = Cursors.WaitCursor;
			}

			// Determine how many reports will be displayed, for later use when finished
			XmlNodeList reportBatchNodes = xDoc.SelectNodes("ReportBatches/ReportBatch");
			// Counting every report first lets progress read "n of total" and lets batch labels be
			// padded to the width of the total.
			foreach (XmlNode nodeX in reportBatchNodes)
			{
				reportCount += nodeX.SelectNodes("Reports/Report").Count;
			}

			// reportBatchNode is assigned before each call because ProcessReportBatch reads the
			// field rather than a parameter.
			foreach (XmlNode nodeX in reportBatchNodes)
			{
				reportBatchNode = nodeX;
				ProcessReportBatch();
				batchNumber++;
			}

			FinishedProcessingReports();
			Cursor = Cursors.Default;
		}

		private void ProcessReportBatch()
		{
			//
			// This uses BranchName for tracking purposes, for the duration of this report batch.
			//
			string batchName = "Batch" + batchNumber.ToString();
			// BranchName is rewritten so the batch's XPath lookups match the name used in the
			// tree.
			XmlNode branchNameNode = reportBatchNode.SelectSingleNode("BranchName");
			if (branchNameNode != null)
			{
				// remove it, since it can be there since prior processing
				reportBatchNode.RemoveChild(branchNameNode);
			}

			XmlElement element = xDoc.CreateElement("BranchName");
			element.InnerXml = batchName;
			reportBatchNode.AppendChild(element);

			string batchDisplayName = tools.GetNodeValue(reportBatchNode, "Name", "");
			if (batchDisplayName == "")
			{
				batchDisplayName = batchName;
			}
			// With 12 reports in total the width is 2, so batch 3 named Sales shows as "03:
			// Sales". The text sort in FinishedProcessingReports then keeps batches in number
			// order.
			int totalSize = reportCount.ToString().Length;
			batchDisplayName = batchNumber.ToString().PadLeft(totalSize, '0') + ": " + batchDisplayName;

			AddBatchToTree(batchName, batchDisplayName);

			int numberOfErrors = 0;
			XmlNodeList reportNodes = reportBatchNode.SelectNodes("Reports/Report");
			// Each report's non-empty error is counted; any nonzero count later flags the batch
			// red and rules out email.
			foreach (XmlNode nodeX in reportNodes)
			{
				reportNode = nodeX;
				string error = ProcessReport(batchName);
				if (error != "")
				{
					numberOfErrors++;
				}
				reportNumber++;
			}

			string combineError = "";
			// ProcessReport skips per-file protection when this flag is True, and the combiner's
			// Error stands in its place for the batch.
			if (tools.GetNodeValue(reportBatchNode, "CombinePdfFiles", "") == "True")
			{
				PdfFileCombiner combiner = new PdfFileCombiner();
				combiner.ReportBatchNode = reportBatchNode;
				combiner.Combine();
				combineError = combiner.Error;
			}

			// The batch page takes the batch's BranchName so selecting the batch node shows it.
			DetailForm detailForm = new DetailForm();
			detailForm.Name = batchName;
			detailForm.UpdateName(batchDisplayName);
			string results = "";
			// E-mail is only attempted when every report in the batch succeeded, and so did any
			// combining of its PDF files.
			if (numberOfErrors != 0)
			{
				FlagBatchAsError(batchName);
				// One error reads "1 report could not…", and two read "2 reports could not…".
				if (numberOfErrors == 1)
				{
					results = numberOfErrors.ToString() + " report ";
				}
				else
				{
					results = numberOfErrors.ToString() + " reports ";
				}
                results = results + "could not be processed.\n\nPlease refer to the individual report results for details.";
			}
			else if (combineError != "")
			{
				// The PDF files were not combined or protected, so they are not mailed either.
				FlagBatchAsError(batchName);
				results = "Batch could not be processed.\n\n" + combineError;
			}
			else
			{
				results = "Batch was processed successfully.";
				XmlNode emailOptionsNode = reportBatchNode.SelectSingleNode("EmailOptions");
				if (emailOptionsNode != null)
				{
					string emailError = EmailBatch();
					if (emailError != "")
					{
						FlagBatchAsError(batchName);
						results = "Batch could not be processed.\n\n" + emailError;
					}
					else
					{
						string time = DateTime.Now.ToString("h:mm tt");       // 9:00 am
						if (emailOptionsNode != null)
						{
							// Only the exact text False counts as a draft left unsent; any other
							// value is reported as sent.
							if (tools.GetNodeValue(emailOptionsNode, "SendImmediately", "") == "False")
							{
								results = "Batch was converted into an email message at " + time + " today.";
								if (tools.GetNodeValue(emailOptionsNode, "Client", "") == "Outlook")
								{
									results = results + "\n\nMessage can be sent from your Outlook Drafts folder whenever you are ready.";
								}
                                else
                                {
                                    // For drafts, every Client value but the first one compared
                                    // gets this second message. For sent mail, a value matching
                                    // neither comparison adds no extra line.
                                    results = results + "\n\nMessage can be sent from your CRM Activities folder whenever you are ready.";
                                }
							}
							else
							{
								results = "Batch was converted into an email message and sent at " + time + " today.";
								if (tools.GetNodeValue(emailOptionsNode, "Client", "") == "Outlook")
								{
									results = results + "\n\nTo see what was sent, see your Outlook Sent folder.";
								}
								else if (tools.GetNodeValue(emailOptionsNode, "Client", "") == "CRM")
								{
									results = results + "\n\nTo see what was sent, see the CRM History folder for the entity the message was regarding.";
								}
							}
						}
					}
				}
			}
			// The first argument is the file-to-view slot that GetDetailForm fills; batch pages
			// pass it empty.
			detailForm.UpdateResults("", results);
			AddForm(detailForm);
		}

		private string ProcessReport(string batchName)
		{
			// UpdateProgress calls Refresh so the label repaints while processing keeps the UI
			// thread busy.
			UpdateProgress("Processing " + reportNumber.ToString() + " of " + reportCount.ToString() + " reports...");
			string error = "";
			StoreParameters(null, null);

			// Because reportNumber never resets, names like Report7 are unique across batches. The
			// tree and XPath can then find a report without naming its batch.
			string branchName = "Report" + reportNumber.ToString();
			XmlNode branchNameNode = reportNode.SelectSingleNode("BranchName");
			if (branchNameNode != null)
			{
				// remove it, since it can be there since prior processing
				reportNode.RemoveChild(branchNameNode);
			}
			XmlElement element = xDoc.CreateElement("BranchName");
			element.InnerXml = branchName;
			reportNode.AppendChild(element);

			// Display name falls back from DisplayName to FileName to the BranchName.
			string reportDisplayName = tools.GetNodeValue(reportNode, "DisplayName", "");
			if (reportDisplayName == "")
			{
				reportDisplayName = tools.GetNodeValue(reportNode, "FileName", "");
			}
			if (reportDisplayName == "")
			{
				reportDisplayName = branchName;
			}

			DetailForm detailForm = null;

			// Type picks the report class. Each gets Name and ReportNode, runs LoadReport, and has
			// its Error read. When GetDetailForm returns a page, the report form is closed and the
			// page is hosted instead; otherwise the report form itself is hosted under the same
			// name.
			switch (tools.GetNodeValue(reportNode, "Type", ""))
			{
				case "Crystal":
					CrystalReport cr = new CrystalReport(this);
					cr.Name = branchName;
					cr.ReportNode = reportNode;
					cr.LoadReport();
					error = cr.Error;
					detailForm = GetDetailForm(branchName, reportDisplayName, error);
					if (detailForm != null)
					{
						cr.Close();
						AddForm(detailForm);
					}
					else
					{
						AddForm(cr);
					}
					break;
				case "Excel":
					// For these document types a page is normally built, since success text is set
					// per type, so the report form is closed and only the page is hosted.
					ExcelReport ex = new ExcelReport();
					ex.Name = branchName;
					ex.ReportNode = reportNode;
					ex.LoadReport();
					error = ex.Error;
					detailForm = GetDetailForm(branchName, reportDisplayName, error);
					ex.Close();
					AddForm(detailForm);
					break;
				case "FRX":
					FrxReport fr = new FrxReport();
					fr.Name = branchName;
					fr.ReportNode = reportNode;
					fr.LoadReport();
					error = fr.Error;
					detailForm = GetDetailForm(branchName, reportDisplayName, error);
					fr.Close();
					AddForm(detailForm);
					break;
				case "Word":
					WordReport wr = new WordReport();
					wr.Name = branchName;
					wr.ReportNode = reportNode;
					wr.LoadReport();
					error = wr.Error;
					detailForm = GetDetailForm(branchName, reportDisplayName, error);
					wr.Close();
					AddForm(detailForm);
					break;
				case "MgmtReporter":
					MgmtReporterReport mrr = new MgmtReporterReport();
					mrr.Name = branchName;
					mrr.ReportNode = reportNode;
					mrr.LoadReport();
					error = mrr.Error;
					detailForm = GetDetailForm(branchName, reportDisplayName, error);
					mrr.Close();
					AddForm(detailForm);
					break;
				// Any other Type value, including none, is run as a query.
				default:
					//
					// This is a SQL Query.  If we should display in web browser then load and then display if success
					//
					if (tools.GetNodeValue(reportNode, "Destination", "") == "WebBrowser")
					{
						ReportForms.WebBrowser wb = new ReportForms.WebBrowser();
						wb.Name = branchName;
						wb.ReportNode = reportNode;
						wb.LoadReport();
						error = wb.Error;
						detailForm = GetDetailForm(branchName, reportDisplayName, error);
						if (detailForm != null)
						{
							wb.Close();
							AddForm(detailForm);
						}
						else
						{
							AddForm(wb);
						}
					}
						//
						// This is a SQL Query.  Pass to the reports, and if success then display the results if wanted.
						//
					else
					{
						SqlReport sr = new SqlReport();
						sr.Name = branchName;
						sr.ReportNode = reportNode;
						sr.LoadReport();
						error = sr.Error;
						detailForm = GetDetailForm(branchName, reportDisplayName, error);
						if (detailForm != null)
						{
							sr.Close();
							AddForm(detailForm);
						}
						else
						{
							AddForm(sr);
						}
					}
					break;
			}

			// Without batch combining, each report's exported file is protected here. A protection
			// failure becomes the report's error only if the report itself had none.
			if (tools.GetNodeValue(reportBatchNode, "CombinePdfFiles", "") != "True")
			{
				PdfFileProtector protector = new PdfFileProtector();
				protector.ReportNode = reportNode;
				protector.Protect();
				// An exported file left unprotected fails the report, so it is not mailed.
				if (error == "" && protector.Error != "")
				{
					error = protector.Error;
					detailForm.UpdateResults("", "Unable to protect the exported file.\n\n" + error);
				}
			}

			// The tree node is added after the form, so its Name already matches a control in
			// pnlContent when it is selected.
			AddReportToTree(batchName, branchName, reportDisplayName, error);
			return error;
		}

		/// <summary>
		/// Returns a results page when there is something to say. It returns null for a successful
		/// report whose Destination is neither FileExport nor Printer and whose Type has no message
		/// of its own, which tells the caller to host the report form itself.
		/// </summary>
		private DetailForm GetDetailForm(string reportName, string reportDisplayName, string error)
		{
			DetailForm detailForm = null;

			try
			{
				string reportType = tools.GetNodeValue(reportNode, "Type", "");
				string destination = tools.GetNodeValue(reportNode, "Destination", "");
				string results = "";
				string fileToView = "";
				// On error the message is chosen by Destination, and an unknown or empty
				// Destination uses the viewer message.
				if (error != "")
				{
					switch (destination)
					{
						case "FileExport":
							results = "Unable to export report.\n\n" + error;
							break;
						case "Printer":
							results = "Unable to print report.\n\n" + error;
							break;
						case "WebBrowser":
							results = "Unable to display report in web browser.\n\n" + error;
							break;
						default:
							results = "Unable to display report in report viewer.\n\n" + error;
							break;
					}
				}
				else
				{
					switch (destination)
					{
						case "FileExport":
							XmlNode fileExportOptionsNode = reportNode.SelectSingleNode("FileExportOptions");
							fileToView = tools.GetNodeValue(fileExportOptionsNode, "FileName", "");
							results = "Report was successfully exported to " + fileToView;
							XmlNode emailOptionsNode = reportBatchNode.SelectSingleNode("EmailOptions");
							if (emailOptionsNode != null)
							{
								// When the batch will email, the exported file is not offered for
								// viewing unless DeleteExportsWhenDone is exactly False. The
								// sentence then also ends without its period.
								if (tools.GetNodeValue(emailOptionsNode, "DeleteExportsWhenDone", "") != "False")
								{
									fileToView = "";
								}
							}
							else
							{
								results = results + ".";
							}
							break;
						case "Printer":
							results = "Report was printed successfully.";
							break;
					}
					// Overwrite the Destination page with the type page if that is what happened
					switch (reportType)
					{
						case "Excel":
							results = "Report was opened in Excel.";
							break;
						case "FRX":
							results = "Report was opened in Frx.";
							break;
						case "Word":
							results = "Report was opened in Word.";
							break;
						case "MgmtReporter":
							results = "Report was opened in Management Reporter.";
							break;
					}
				}

				if (results != "")
				{
					// Appends the parameter list gathered for this report since ProcessReport
					// cleared it.
					results = results + "\n\n\nParameter values:\n\n" + GetParameters();   // list of parameters used to call the report
					detailForm = new DetailForm();
					detailForm.Name = reportName;
					detailForm.UpdateName(reportDisplayName);
					detailForm.UpdateResults(fileToView, results);
				}
			}
			catch
			{
			}

			// Any exception above is swallowed, leaving the result null or the page as far as it
			// was built.
			return detailForm;
		}

		private void AddBatchToTree(string batchName, string batchDisplayName)
		{
			// Name carries the internal BranchName used for lookups, while text and tooltip carry
			// the display name.
			TreeNode node = new TreeNode(batchDisplayName);
			node.ToolTipText = batchDisplayName;
			node.Name = batchName;
			treeReports.Nodes.Add(node);
		}

		private void AddReportToTree(string batchName, string reportName, string reportDisplayName, string reportError)
		{
			// Find searches only top-level nodes, so AddBatchToTree must already have added the
			// batch node.
			TreeNode[] nodes = treeReports.Nodes.Find(batchName, false);
			TreeNode node = new TreeNode(reportDisplayName);
			node.ToolTipText = reportDisplayName;
			node.Name = reportName;
			nodes[0].Nodes.Add(node);
			if (reportError != "")
			{
				node.ForeColor = Color.Red;
			}
		}

		private void FlagBatchAsError(string batchName)
		{
			TreeNode[] nodes = treeReports.Nodes.Find(batchName, false);
			nodes[0].ForeColor = Color.Red;
		}

		private void AddForm(Form form)
		{
			// Forms become hidden child controls of pnlContent rather than top-level windows;
			// GetReport shows one by Name.
			form.MdiParent = this;
			form.TopLevel = false;
			form.Visible = false;
			form.Dock = DockStyle.Fill;
			pnlContent.Controls.Add(form);
		}

		private void FinishedProcessingReports()
		{
			// Sorting by text keeps batches in run order because their labels are zero padded.
			treeReports.Sort();
			treeReports.ExpandAll();
			UpdateProgress("Finished processing all reports");
			TreeNode node = treeReports.Nodes[0];
			if (node.Nodes.Count == 0)
			{
				// Setting SelectedNode raises AfterSelect, which calls GetReport to show the
				// matching form.
				treeReports.SelectedNode = node;
			}
			else
			{
				// First report gets shown (but hidden, we just want to prevent the flashing of the batch detail page if possible)
				treeReports.SelectedNode = node.Nodes[0];
			}
			treeReports.Focus();

			// enable this only in diagnostic mode (batch file is saved for review)
			if (diagnosticMode)
			{
				btnToggleDisplay.Visible = true;
			}

			// this was for command line testing only
			if (!displayResults)
			{
				// When results are not displayed, the application ends as soon as processing
				// finishes.
				Application.Exit();
			}
		}

		private void treeReports_AfterSelect(object sender, TreeViewEventArgs e)
		{
			GetReport();
		}

		/// <summary>
		/// Hides every hosted form, then shows the one whose Name equals the selected node's Name.
		/// When the toggle reads Display, it shows the XML view of that branch instead.
		/// </summary>
		private void GetReport()
		{
			try
			{
				// hide whatever form is currently on display
				foreach (Control control in pnlContent.Controls)
				{
					if (control.Visible)
					{
						control.Visible = false;
					}
				}

				// find the one the user selected, and bring it to the front
				foreach (Control control in pnlContent.Controls)
				{
					if (control.Name == treeReports.SelectedNode.Name)
					{
						//
						//  FRX report thinks it is disposed before we get here?  Anyway, we guard against that with the Try-Catch.
						//
						try
						{
							if (btnToggleDisplay.Text == "Definition")
							{
								control.Visible = true;
							}
							else
							{
								//
								// Toggle the button: display the subject report as an XML tree control
								//
								XmlNode x = GetXmlFromTreeBranch();
								xmlForm.DisplayXml(x);
								xmlForm.Visible = true;
							}
						}
						catch (ObjectDisposedException)
						{
						}
					}
				}

				treeReports.Focus();
			}
			catch (Exception ex)
			{
				MessageBox.Show(ex.ToString());
			}
		}

		/// <summary>
		/// Returns an empty string on success or the error text, and any exception becomes its full
		/// text.
		/// </summary>
		private string EmailBatch()
		{
			string error = "";

			try
			{
				XmlNode emailOptionsNode = reportBatchNode.SelectSingleNode("EmailOptions");
				if (emailOptionsNode == null)
				{
					error = "Email options were not specified.";
				}

				string password = tools.GetNodeValue(emailOptionsNode, "Password", "");
				if (password != "")
				{
					Cryptography cryptography = new Cryptography();
					// A stored password is decrypted before being passed on; the first client case
					// below does not receive it.
					password = cryptography.DecryptData(password);
				}

				// Build the list of file attachments
				ArrayList attachments = new ArrayList();
				// Every report with a FileExportOptions FileName contributes an attachment.
				XmlNodeList reportNodes = reportBatchNode.SelectNodes("Reports/Report");
				foreach (XmlNode nodeX in reportNodes)
				{
					XmlNode fileExportOptionsNode = nodeX.SelectSingleNode("FileExportOptions");
					if (fileExportOptionsNode == null)
						continue;

					string fileName = tools.GetNodeValue(fileExportOptionsNode, "FileName", "");
					if (fileName != "")
					{
						attachments.Add(fileName);
					}
				}

				// Any Client value other than the two named ones, including none, uses the third
				// message class.
				switch (tools.GetNodeValue(emailOptionsNode, "Client", ""))
				{
					case "Outlook":
						OutlookMessage om = new OutlookMessage();
						om.EmailOptionsNode = emailOptionsNode;
						om.Attachments = attachments;
						om.Create();
						if (om.Error != "")
						{
							error = om.Error;
						}
						break;
					case "SmtpServer":
						SmtpMessage sm = new SmtpMessage();
						sm.EmailOptionsNode = emailOptionsNode;
						sm.Password = password;
						sm.Attachments = attachments;
						sm.Create();
						if (sm.Error != "")
						{
							error = sm.Error;
						}
						break;
					default:
						CrmMessage cm = new CrmMessage();
						cm.EmailOptionsNode = emailOptionsNode;
						cm.Password = password;
						cm.Attachments = attachments;
						cm.Create();
						if (cm.Error != "")
						{
							error = cm.Error;
						}
						break;
				}
				// Attachments are deleted unless DeleteAttachments is exactly False. This happens
				// after the message is created, even if it reported an error.
				if (tools.GetNodeValue(emailOptionsNode, "DeleteAttachments", "") != "False")
				{
					foreach (string attachment in attachments)
					{
						File.Delete(attachment);
					}
				}
			}
			catch (Exception x)
			{
				error = x.ToString();
			}
			return error;
		}

		private void btnToggleDisplay_Click(object sender, EventArgs e)
		{
			ToggleDisplay();
		}

		private void ToggleDisplay()
		{
			// Flips the label, then redraws the current selection in the other mode.
			if (btnToggleDisplay.Text == "Display")
			{
				btnToggleDisplay.Text = "Definition";
			}
			else
			{
				btnToggleDisplay.Text = "Display";
			}
			GetReport();
			treeReports.Focus();
		}

		private void UpdateProgress(string progress)
		{
			lblProgressLabel.Text = progress;
			Refresh();
		}

		private void treeReports_NodeMouseClick(object sender, TreeNodeMouseClickEventArgs e)
		{
			// The node under the pointer is selected first so the menu item acts on it.
			TreeNode node = treeReports.GetNodeAt(e.X, e.Y);
			treeReports.SelectedNode = node;
			if (e.Button == MouseButtons.Right)
			{
				// only show the context menu if the node is a parent/batch node, for now
				if (treeReports.SelectedNode.Parent == null)
				{
					mnuTree.Show(treeReports, e.Location);
				}
			}
		}

		/// <summary>
		/// Disposes the batch page and its report forms, removes the node, then runs the same XML
		/// batch element again, found by its BranchName.
		/// </summary>
		private void mnuReRunBatch_Click(object sender, EventArgs e)
		{
			TreeNode node = treeReports.SelectedNode;

			// kill all the controls associated with this branch batch node
			string batchName = node.Name;
			// Disposing a control removes it from pnlContent.Controls, so each loop stops after
			// one disposal instead of continuing over the changed collection.
			foreach (Control control in pnlContent.Controls)
			{
				if (control.Name == batchName)
				{
					control.Dispose();
					break;
				}
			}
			foreach (TreeNode childNode in node.Nodes)
			{
				foreach (Control control in pnlContent.Controls)
				{
					if (control.Name == childNode.Name)
					{
						control.Dispose();
						break;
					}
				}
			}

			// kill the tree node
			node.Remove();

			string xpath = "/ReportBatches/ReportBatch[BranchName='" + batchName + "']";
			reportBatchNode = xDoc.SelectSingleNode(xpath);
			// reportCount grows by this batch's reports so the "n of total" progress stays ahead
			// of reportNumber, which continues from earlier runs.
			reportCount += reportBatchNode.SelectNodes("Reports/Report").Count;

			// The re-run takes the next batchNumber, so its BranchName and label change; e.g.
			// re-running Batch1 after two batches yields Batch3.
			ProcessReportBatch();
			batchNumber++;
			FinishedProcessingReports();

			// since we've refreshed the tree, we can't keep the XML tree displayed if that is how we had it
			if (btnToggleDisplay.Text == "Display")
			{
				ToggleDisplay();
			}
		}

		/// <summary>
		///   Get the XML string of all nodes recursively surrounding the subject page displayed.
		/// </summary>
		/// <returns>An XML string of the subject page's branch on the tree</returns>
		private XmlNode GetXmlFromTreeBranch()
		{
			// Child nodes are reports and top-level nodes are batches, and both are found by the
			// BranchName written during processing. Those names are only BatchN or ReportN, so the
			// quoted XPath literal holds.
			string xpath = "";
			if (treeReports.SelectedNode.Parent != null)
			{
				xpath = "/ReportBatches/ReportBatch/Reports/Report[BranchName='" + treeReports.SelectedNode.Name + "']";
			}
			else
			{
				xpath = "/ReportBatches/ReportBatch[BranchName='" + treeReports.SelectedNode.Name + "']";
			}

			XmlNode branch = xDoc.SelectSingleNode(xpath);
			return branch;
		}
		
		/// <summary>
		/// Parses the given XML text and saves it in a Data folder beside the executable. A failure
		/// is stored in saveError rather than thrown.
		/// </summary>
		public void SaveXmlToFile(string reports, string fileName)
		{
			try
			{
				XmlDocument xmlDoc = new XmlDocument();
				xmlDoc.LoadXml(reports);
				string executablePath = Assembly.GetExecutingAssembly().Location;
				string directory = Path.GetDirectoryName(executablePath);
				string sDataDir = directory + @"\Data";
				if (!Directory.Exists(sDataDir))
				{
					Directory.CreateDirectory(sDataDir);
				}
				// fileName is appended with no separator, so it must start with a backslash; e.g.
				// "\out.xml" lands in Data\out.xml.
				xmlDoc.Save(sDataDir + fileName);
			}
			catch (Exception exc)
			{
				saveError = exc.ToString();
			}
		}
		#region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;
        /// <summary>
        /// Disposes the designer's component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ParentForm));
            this.pnlBottom = new System.Windows.Forms.Panel();
            this.pnlTop = new System.Windows.Forms.Panel();
            this.btnToggleDisplay = new System.Windows.Forms.Button();
            this.lblProgressLabel = new System.Windows.Forms.Label();
            this.pnlTopSpace = new System.Windows.Forms.Panel();
            this.pnlBottomSpace = new System.Windows.Forms.Panel();
            this.pnlLeft = new System.Windows.Forms.Panel();
            this.treeReports = new System.Windows.Forms.TreeView();
            this.pnlRight = new System.Windows.Forms.Panel();
            this.pnlContent = new System.Windows.Forms.Panel();
            this.openFileDialog = new System.Windows.Forms.OpenFileDialog();
            this.mnuTree = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.mnuReRunBatch = new System.Windows.Forms.ToolStripMenuItem();
            this.pnlLeft.SuspendLayout();
            this.mnuTree.SuspendLayout();
            this.SuspendLayout();
            // 
            // pnlBottom
            // 
            this.pnlBottom.BackColor = System.Drawing.SystemColors.InactiveCaption;
            this.pnlBottom.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBottom.Location = new System.Drawing.Point(0, 845);
            this.pnlBottom.Margin = new System.Windows.Forms.Padding(4);
            this.pnlBottom.Name = "pnlBottom";
            this.pnlBottom.Size = new System.Drawing.Size(1228, 10);
            this.pnlBottom.TabIndex = 8;
            // 
            // pnlTop
            // 
            this.pnlTop.BackColor = System.Drawing.SystemColors.InactiveCaption;
            this.pnlTop.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTop.Location = new System.Drawing.Point(0, 0);
            this.pnlTop.Margin = new System.Windows.Forms.Padding(4);
            this.pnlTop.Name = "pnlTop";
            this.pnlTop.Size = new System.Drawing.Size(1228, 10);
            this.pnlTop.TabIndex = 7;
            // 
            // btnToggleDisplay
            // 
            this.btnToggleDisplay.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnToggleDisplay.Location = new System.Drawing.Point(120, 754);
            this.btnToggleDisplay.Margin = new System.Windows.Forms.Padding(4);
            this.btnToggleDisplay.Name = "btnToggleDisplay";
            this.btnToggleDisplay.Size = new System.Drawing.Size(122, 28);
            this.btnToggleDisplay.TabIndex = 5;
            this.btnToggleDisplay.Text = "Definition";
            this.btnToggleDisplay.UseVisualStyleBackColor = true;
            this.btnToggleDisplay.Visible = false;
            this.btnToggleDisplay.Click += new System.EventHandler(this.btnToggleDisplay_Click);
            // 
            // lblProgressLabel
            // 
            this.lblProgressLabel.BackColor = System.Drawing.SystemColors.ScrollBar;
            this.lblProgressLabel.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.lblProgressLabel.Font = new System.Drawing.Font("Microsoft Sans Serif", 10F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblProgressLabel.ForeColor = System.Drawing.Color.Black;
            this.lblProgressLabel.Location = new System.Drawing.Point(0, 791);
            this.lblProgressLabel.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblProgressLabel.Name = "lblProgressLabel";
            this.lblProgressLabel.Size = new System.Drawing.Size(267, 24);
            this.lblProgressLabel.TabIndex = 1;
            this.lblProgressLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;
            // 
            // pnlTopSpace
            // 
            this.pnlTopSpace.BackColor = System.Drawing.SystemColors.Window;
            this.pnlTopSpace.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlTopSpace.Location = new System.Drawing.Point(0, 10);
            this.pnlTopSpace.Margin = new System.Windows.Forms.Padding(4);
            this.pnlTopSpace.Name = "pnlTopSpace";
            this.pnlTopSpace.Size = new System.Drawing.Size(1228, 10);
            this.pnlTopSpace.TabIndex = 12;
            // 
            // pnlBottomSpace
            // 
            this.pnlBottomSpace.BackColor = System.Drawing.SystemColors.Window;
            this.pnlBottomSpace.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.pnlBottomSpace.Location = new System.Drawing.Point(0, 835);
            this.pnlBottomSpace.Margin = new System.Windows.Forms.Padding(4);
            this.pnlBottomSpace.Name = "pnlBottomSpace";
            this.pnlBottomSpace.Size = new System.Drawing.Size(1228, 10);
            this.pnlBottomSpace.TabIndex = 17;
            // 
            // pnlLeft
            // 
            this.pnlLeft.BackColor = System.Drawing.SystemColors.Window;
            this.pnlLeft.Controls.Add(this.btnToggleDisplay);
            this.pnlLeft.Controls.Add(this.treeReports);
            this.pnlLeft.Controls.Add(this.lblProgressLabel);
            this.pnlLeft.Dock = System.Windows.Forms.DockStyle.Left;
            this.pnlLeft.Location = new System.Drawing.Point(0, 20);
            this.pnlLeft.Margin = new System.Windows.Forms.Padding(4);
            this.pnlLeft.Name = "pnlLeft";
            this.pnlLeft.Size = new System.Drawing.Size(267, 815);
            this.pnlLeft.TabIndex = 18;
            // 
            // treeReports
            // 
            this.treeReports.BackColor = System.Drawing.SystemColors.Window;
            this.treeReports.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.treeReports.Cursor = System.Windows.Forms.Cursors.Hand;
            this.treeReports.Dock = System.Windows.Forms.DockStyle.Fill;
            this.treeReports.HideSelection = false;
            this.treeReports.Location = new System.Drawing.Point(0, 0);
            this.treeReports.Margin = new System.Windows.Forms.Padding(4);
            this.treeReports.Name = "treeReports";
            this.treeReports.ShowNodeToolTips = true;
            this.treeReports.ShowPlusMinus = false;
            this.treeReports.ShowRootLines = false;
            this.treeReports.Size = new System.Drawing.Size(267, 791);
            this.treeReports.TabIndex = 12;
            this.treeReports.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this.treeReports_AfterSelect);
            this.treeReports.NodeMouseClick += new System.Windows.Forms.TreeNodeMouseClickEventHandler(this.treeReports_NodeMouseClick);
            // 
            // pnlRight
            // 
            this.pnlRight.BackColor = System.Drawing.SystemColors.Window;
            this.pnlRight.Dock = System.Windows.Forms.DockStyle.Right;
            this.pnlRight.Location = new System.Drawing.Point(1212, 20);
            this.pnlRight.Margin = new System.Windows.Forms.Padding(4);
            this.pnlRight.Name = "pnlRight";
            this.pnlRight.Size = new System.Drawing.Size(16, 815);
            this.pnlRight.TabIndex = 19;
            // 
            // pnlContent
            // 
            this.pnlContent.BackColor = System.Drawing.SystemColors.Window;
            this.pnlContent.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.pnlContent.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlContent.Location = new System.Drawing.Point(267, 20);
            this.pnlContent.Margin = new System.Windows.Forms.Padding(4);
            this.pnlContent.Name = "pnlContent";
            this.pnlContent.Size = new System.Drawing.Size(945, 815);
            this.pnlContent.TabIndex = 20;
            // 
            // openFileDialog
            // 
            this.openFileDialog.FileName = "My Reports.xml";
            this.openFileDialog.Filter = "XML files (*.xml)|*.xml";
            this.openFileDialog.Title = "Please select the report batch file you want processed";
            // 
            // mnuTree
            // 
            this.mnuTree.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
            this.mnuReRunBatch});
            this.mnuTree.Name = "mnuTree";
            this.mnuTree.Size = new System.Drawing.Size(188, 28);
            // 
            // mnuReRunBatch
            // 
            this.mnuReRunBatch.Name = "mnuReRunBatch";
            this.mnuReRunBatch.Size = new System.Drawing.Size(187, 24);
            this.mnuReRunBatch.Text = "Run Batch Again";
            this.mnuReRunBatch.Click += new System.EventHandler(this.mnuReRunBatch_Click);
            // 
            // ParentForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1228, 855);
            this.Controls.Add(this.pnlContent);
            this.Controls.Add(this.pnlRight);
            this.Controls.Add(this.pnlLeft);
            this.Controls.Add(this.pnlBottomSpace);
            this.Controls.Add(this.pnlTopSpace);
            this.Controls.Add(this.pnlBottom);
            this.Controls.Add(this.pnlTop);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.IsMdiContainer = true;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "ParentForm";
            this.ShowInTaskbar = false;
            this.Text = "Alrovan Software Report Engine";
            this.WindowState = System.Windows.Forms.FormWindowState.Minimized;
            this.Load += new System.EventHandler(this.ParentForm_Load);
            this.pnlLeft.ResumeLayout(false);
            this.mnuTree.ResumeLayout(false);
            this.ResumeLayout(false);

        }
        #endregion
    }
}
