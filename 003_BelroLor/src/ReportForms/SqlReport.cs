/*
 * Configures a ReportViewer from an XML report node, then shows, exports or prints the resulting
 * server report. LoadReport is the only public entry point, and it must run after ReportNode is
 * set. It creates the toolbox and then calls the private steps in order: viewer setup, report
 * parameters, and finally one output path picked by Destination. The steps share the reportNode,
 * tools and error fields. None of the steps throws to the caller; each one writes a message or
 * exception text into error, and LoadReport stops at the first failure it checks for.
 */
using Microsoft.Reporting.WinForms;
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using System.Xml;

namespace BelroLor.ReportForms
{
    public partial class SqlReport : Form
    {
        /// <summary>
        /// Created at the start of LoadReport and used by every private step to read element
        /// values, so those steps only work when called through LoadReport.
        /// </summary>
        private FenlaVio.Toolbox tools;
        /// <summary>
        /// Configuration element for one report, supplied through ReportNode; LoadReport records an
        /// error instead of proceeding when it is still null.
        /// </summary>
        private XmlNode reportNode = null;
        /// <summary>
        /// Shared status between the steps: an empty string means nothing has failed so far, and
        /// any other value is a message or full exception text.
        /// </summary>
        private string error = "";

        public SqlReport()
        {
            // Builds the docked, borderless ReportViewer defined in the designer part; LoadReport
            // configures that instance afterwards.
            InitializeComponent();
        }
        /// <summary>
        /// Read this after LoadReport; an empty value means every step that ran completed without
        /// recording a problem.
        /// </summary>
        public string Error { get { return error; } set { error = value; } }
        public XmlNode ReportNode { get { return reportNode; } set { reportNode = value; } }

        /// <summary>
        /// Runs setup, then parameters, then output, checking error between steps so that a failed
        /// setup never reaches rendering. Output-step failures are left in error for the caller,
        /// because nothing runs after them.
        /// </summary>
        public void LoadReport()
        {
            // Load tools
            tools = new FenlaVio.Toolbox();

            if (reportNode == null)
                error = "Report node could not be found.";
            else
            {
                string fileName = tools.GetNodeValue(reportNode, "FileName", "");
                // An empty value is treated as missing, so a FileName element that is present but
                // blank is rejected the same way as an absent one.
                if (fileName == "")
                    error = "Report filename was not specified.";
                else
                {
                    InitalizeReportViewer(fileName);
                    // Stop here because parameters and rendering need the server URL and report
                    // path that setup failed to apply.
                    if (error != "")
                        return;

                    ProcessReportParameters();
                    if (error != "")
                        return;

                    string destination = tools.GetNodeValue(reportNode, "Destination", "");
                    // The match is exact and case-sensitive: "FileExport" writes a file, "Printer"
                    // prints, and any other value, including an empty one, renders the report
                    // interactively in this form.
                    switch (destination)
                    {
                        case "FileExport":
                            ExportReport();
                            break;
                        case "Printer":
                            PrintReport();
                            break;
                        default:
                            reportViewer1.RefreshReport();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Switches the viewer to remote processing and applies credentials, display name, server
        /// URL, report path and toolbar options from reportNode. Every failure ends up in error
        /// rather than being thrown.
        /// </summary>
        private void InitalizeReportViewer(string fileName)
        {
            try
            {
                // Determine authenication
                System.Net.ICredentials credentials;

                string userName = tools.GetNodeValue(reportNode, "UserName", "");
                string password = tools.GetNodeValue(reportNode, "Password", "");
                // The stored password is decrypted only when a user name is present; with an empty
                // user name the raw value is passed on unchanged.
                if (userName != "")
                {
                    Cryptography cryptography = new Cryptography();
                    password = cryptography.DecryptData(password);
                }

                credentials = tools.ConfigureAuthentication(userName, password);
                reportViewer1.ServerReport.ReportServerCredentials.NetworkCredentials = credentials;

                // Configure other options
                string displayName = tools.GetNodeValue(reportNode, "DisplayName", "");
                if (displayName != "")
                    reportViewer1.ServerReport.DisplayName = displayName;

                string serverUrl = tools.GetNodeValue(reportNode, "ServerUrl", "");
                // A missing URL stops setup after the credentials and display name have already
                // been applied, but before the processing mode and path are set.
                if (serverUrl == "")
                {
                    error = "Server URL was not specified.";
                    return;
                }
                reportViewer1.ProcessingMode = ProcessingMode.Remote;
                // A malformed URL makes the Uri constructor throw, and the general catch below
                // stores the full exception text.
                reportViewer1.ServerReport.ReportServerUrl = new Uri(serverUrl);

                if (fileName.ToLower().StartsWith("http"))
                    reportViewer1.ServerReport.ReportPath = fileName;
                else
                    reportViewer1.ServerReport.ReportPath = "/" + fileName;

                // Configure viewer options
                XmlNode viewerOptionNode = this.reportNode.SelectSingleNode("SqlReportViewerOptions");
                // Without this element the viewer keeps its own default for every toolbar option.
                if (viewerOptionNode != null)
                {
                    string value = tools.GetNodeValue(viewerOptionNode, "ShowBackButton", "");
                    // Only the exact text "False" hides a control; "false", "0", an empty value or
                    // a missing element all leave it shown. The same rule applies to each option
                    // below.
                    reportViewer1.ShowBackButton = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowContextMenu", "");
                    reportViewer1.ShowContextMenu = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowDocumentMapButton", "");
                    reportViewer1.ShowDocumentMapButton = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowExportButton", "");
                    reportViewer1.ShowExportButton = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowFindControls", "");
                    reportViewer1.ShowFindControls = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowPageNavigationControls", "");
                    reportViewer1.ShowPageNavigationControls = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowParameterPrompts", "");
                    reportViewer1.ShowParameterPrompts = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowPrintButton", "");
                    reportViewer1.ShowPrintButton = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowProgress", "");
                    reportViewer1.ShowProgress = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowPromptAreaButton", "");
                    reportViewer1.ShowPromptAreaButton = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowRefreshButton", "");
                    reportViewer1.ShowRefreshButton = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowStopButton", "");
                    reportViewer1.ShowStopButton = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowToolBar", "");
                    reportViewer1.ShowToolBar = (value == "False" ? false : true);

                    value = tools.GetNodeValue(viewerOptionNode, "ShowZoomControl", "");
                    reportViewer1.ShowZoomControl = (value == "False" ? false : true);
                }
            }
            catch (DllNotFoundException)
            {
                // A missing viewer library gets a short readable message here instead of the raw
                // exception text.
                this.error = "The SQL Report Viewer is not installed.";
            }
            catch (ReportViewerException rvEx)
            {
                this.error = rvEx.ToString();
            }
            catch (Exception ex)
            {
                this.error = ex.ToString();
            }
        }

        /// <summary>
        /// Builds one ReportParameter for each Parameters/Parameter element and sends them all in a
        /// single SetParameters call. If anything throws while the list is being built, nothing is
        /// sent and the exception text goes into error.
        /// </summary>
        private void ProcessReportParameters()
        {
            List<ReportParameter> reportParameters = new List<ReportParameter>();

            try
            {
                // Get parameter nodes
                XmlNodeList parameterNodes = reportNode.SelectNodes("Parameters/Parameter");
                if (parameterNodes == null)
                    return;                

                // Execute through each node and build parameters
                foreach (XmlNode parameterNode in parameterNodes)
                {
                    // Create parameter
                    string parameterName = tools.GetNodeValue(parameterNode, "Name", "");
                    ReportParameter reportParameter = new ReportParameter(parameterName);

                    // A missing ParameterValues node counts as an empty one.
                    XmlNode parameterValuesNode = parameterNode.SelectSingleNode("ParameterValues") ?? parameterNode.OwnerDocument.CreateElement("ParameterValues");
                    // ChildNodes counts every child node, not only elements. For example,
                    // <ParameterValues>42</ParameterValues> has one text child and yields the
                    // single value "42".
                    if (parameterValuesNode.ChildNodes.Count == 1)
                        reportParameter.Values.Add(parameterValuesNode.ChildNodes[0].InnerText);
                    else
                    {
                        // With <Value>A</Value><Value>B</Value> this yields ["A", "B"]; with zero
                        // children the array is empty and the parameter is sent with no values.
                        string[] parameterValues = new string[parameterValuesNode.ChildNodes.Count];
                        for (int r = 0; r < parameterValuesNode.ChildNodes.Count; r++)
                        {
                            parameterValues[r] = parameterValuesNode.ChildNodes[r].InnerText;
                        }
                        reportParameter.Values.AddRange(parameterValues);
                    }

                    // Add to list
                    reportParameters.Add(reportParameter);
                }

                // Set parameters
                if(reportParameters != null)
                    reportViewer1.ServerReport.SetParameters(reportParameters);
            }
            catch (ReportServerException rsEx)
            {
                this.error = rsEx.ToString();
            }
            catch (Exception ex)
            {
                this.error = ex.ToString();
            }
        }

        /// <summary>
        /// Renders the configured server report in a format chosen from the export file's extension
        /// and writes the bytes to that path. It may first ask before creating a folder or
        /// replacing a file.
        /// </summary>
        private void ExportReport()
        {
            try
            {
                XmlNode exportOptionsNode = this.reportNode.SelectSingleNode("FileExportOptions");
                if (exportOptionsNode == null)
                    this.error = "No export options were specified.";
                else
                {
                    // Validate filename
                    string fileNamePath = tools.GetNodeValue(exportOptionsNode, "FileName", "");
                    if (fileNamePath == "")
                        this.error = "An export filename was not specified.";
                    else
                    {
                        // Validate directory
                        string directoryPath = Path.GetDirectoryName(fileNamePath);
                        // A missing folder is created without asking unless PromptToCreateFolder
                        // is exactly "True". Declining at the prompt cancels the export with an
                        // error. A bare file name goes to the current folder.
                        if (directoryPath != "" && !Directory.Exists(directoryPath))
                        {
                            string value = tools.GetNodeValue(exportOptionsNode, "PromptToCreateFolder", "");
                            if (value == "True")
                            {
                                if (MessageBox.Show(directoryPath + " could not be found.  Would you like to create it?", 
                                    "Missing Folder", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                                    Directory.CreateDirectory(directoryPath);
                                else
                                {
                                    this.error = "Export was canceled by user.";
                                    return;
                                }
                            }
                            else
                                Directory.CreateDirectory(directoryPath);
                        }

                        // Check for existing file
                        if (File.Exists(fileNamePath))
                        {
                            // Unless this option is exactly "True", an existing file is
                            // overwritten without asking, because the FileStream below uses
                            // FileMode.Create.
                            string value = tools.GetNodeValue(exportOptionsNode, "PromptToReplaceFile", "");
                            if (value == "True")
                            {
                                if (MessageBox.Show(fileNamePath + " already exists.  Would you like to replace it?",
                                    "Existing File Found", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
                                {
                                    this.error = "Export was canceled by user.";
                                    return;
                                }
                            }
                        }

                        // Validate export type
                        string type = "";
                        // For "C:\Out\Sales.XLSX" this gives "xlsx", which maps to EXCEL. A path
                        // with no extension gives an empty string, so Substring(1) throws and the
                        // outer catch records the exception text.
                        string extension = Path.GetExtension(fileNamePath).Substring(1).ToLower();
                        switch (extension)
                        {
                            case "xls":
                            case "xlsx":
                                type = "EXCEL";
                                break;
                            case "doc":
                            case "docx":
                                type = "WORD";
                                break;
                            case "htm":
                            case "html":
                                type = "HTML4.0";
                                break;
                            case "xml":
                                type = "XML";
                                break;
                            case "csv":
                                type = "CSV";
                                break;
                            case "pdf":
                                type = "PDF";
                                break;
                            case "tif":
                            case "tiff":
                            case "bmp":
                            case "emf":
                            case "gif":
                            case "jpg":
                            case "jpeg":
                            case "png":
                            case "wmf":
                                type = "IMAGE";
                                break;
                        }
                        // Extensions outside the table, such as "txt", stop the export here before
                        // the server is contacted.
                        if (type == "")
                        {
                            this.error = extension + " is not a recognized filetype.";
                            return;
                        }

                        // Configure device info
                        string deviceInfo =
                            "<DeviceInfo>" +
                            "<HumanReadablePDF>True</HumanReadablePDF>" +
                            "</DeviceInfo>";
                        // These receive the extra results of Render. The type variable is reused
                        // as the out argument for the file name extension, so its format name is
                        // replaced once rendering returns.
                        Warning[] renderingWarnings;
                        string[] strStreamIDs;
                        string strMimeType = string.Empty;
                        string strEncoding = string.Empty;
                        byte[] renderedBytes;

                        // Render and save
                        if (reportViewer1.ProcessingMode == ProcessingMode.Local)
                            renderedBytes = reportViewer1.LocalReport.Render(type, deviceInfo, out strMimeType, out strEncoding,
                                out type, out strStreamIDs, out renderingWarnings);
                        else
                            renderedBytes = reportViewer1.ServerReport.Render(type, deviceInfo, out strMimeType, out strEncoding,
                                out type, out strStreamIDs, out renderingWarnings);

                        // FileMode.Create creates the file or truncates an existing one, so the
                        // rendered bytes fully replace any previous contents.
                        using (FileStream fs = new FileStream(fileNamePath, FileMode.Create))
                        {
                            fs.Write(renderedBytes, 0, renderedBytes.Length);
                            fs.Close();
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                this.error = ex.ToString();
            }
        }

        /// <summary>
        /// Sends the server report to a printer through ReportPrintDocument, using the Orientation
        /// value and optional PrinterOptions for printer, paper source and copy count. Failures go
        /// into error.
        /// </summary>
        private void PrintReport()
        {
            try
            {
                // Get report orientation
                string orientation = tools.GetNodeValue(this.reportNode, "Orientation", "");

                // Configure printing
                Common.ReportPrintDocument printDocument = new Common.ReportPrintDocument(reportViewer1.ServerReport, orientation);
                // Printing options
                string printerName = "", paperSourceName = "";
                // One copy is printed when PrinterOptions or its Copies value is absent.
                short copies = 1;
                XmlNode printerOptionsNode = this.reportNode.SelectSingleNode("PrinterOptions");
                if (printerOptionsNode != null)
                {
                    // Get printer name
                    printerName = tools.GetNodeValue(printerOptionsNode, "PrinterName", "");
                    paperSourceName = tools.GetNodeValue(printerOptionsNode, "PaperSource", "");
                    // Convert.ToInt16 throws for non-numeric text or values above 32767; the catch
                    // then records the exception text and nothing is printed.
                    if(tools.GetNodeValue(printerOptionsNode, "Copies", "") != "")
                        copies = Convert.ToInt16(tools.GetNodeValue(printerOptionsNode, "Copies", ""));
                }
                // A paper source is applied only together with a named printer; without
                // PrinterName, any PaperSource value is ignored.
                if (printerName != "")
                {
                    printDocument.PrinterSettings.PrinterName = printerName;

                    if (paperSourceName != "")
                    {
                        for (int s = 0; s < printDocument.PrinterSettings.PaperSources.Count; s++)
                        {
                            // The name comparison is exact and case-sensitive; if no source
                            // matches, the page settings keep their current paper source.
                            if (printDocument.PrinterSettings.PaperSources[s].SourceName == paperSourceName)
                            {
                                printDocument.DefaultPageSettings.PaperSource = printDocument.PrinterSettings.PaperSources[s];
                                break;
                            }
                        }
                    }
                }
                // The copy count is applied whether or not a printer was named.
                printDocument.PrinterSettings.Copies = copies;

                // Pring report
                printDocument.Print();
            }
            catch (Exception ex)
            {
                this.error = ex.ToString();
            }
        }
    }
}
