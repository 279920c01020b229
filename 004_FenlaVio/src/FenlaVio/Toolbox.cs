/*
 * Groups helper methods that a COM client calls to fill option lists, read printer settings, build
 * and read XML nodes, and run the SQL Reporting and Crystal report imports. Most methods return an
 * XML fragment as a string, shaped as Options/Option/Name, Printers/Printer or Reports/Report, or
 * a plain string. They return an empty or default value instead of throwing. Failures are recorded
 * by storing the exception text in Error, including errors copied from the import objects the
 * class creates. Nothing in the class clears Error, so a client should reset or read it around
 * each call. The printer methods read the local print system through System.Drawing.Printing.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Xml;
using System.Text;
using System.Net;
using System.Web.Services.Protocols;
using System.Security;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32;

using System.Text.RegularExpressions;

namespace FenlaVio
{
    /// <summary>
    /// Exposes the type to COM under this fixed GUID. ClassInterfaceType.None means no class
    /// interface is generated, and ComVisible true overrides the assembly-wide false setting for
    /// this type alone.
    /// </summary>
    [Guid("C00C9C7E-2208-423f-AA01-FAADF922D90E"),
    ClassInterface(ClassInterfaceType.None),
    ComVisible(true)]
    public class Toolbox
    {
        /// <summary>
        /// Holds the last exception text from any method on this instance and stays set until a
        /// caller overwrites it through the property.
        /// </summary>
        private string error = "";

        public string Error
        {
            get { return error; }
            set { error = value; }
        }

        /// <summary>
        /// A new PrinterSettings starts out pointing at the system default printer, so its name is
        /// that printer; when no valid default exists, the result is an empty string.
        /// </summary>
        public String GetDefaultPrinterName()
        {
            string printerName = "";

            try
            {
                System.Drawing.Printing.PrinterSettings printerSettings = new System.Drawing.Printing.PrinterSettings();
                if (printerSettings.IsValid == true)
                {
                    printerName = printerSettings.PrinterName;
                }
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return printerName;
        }
        /// <summary>
        /// Setting PrinterName retargets the settings, and IsValid then tells whether that name is
        /// an installed printer; an unknown name gives an empty string without setting Error.
        /// </summary>
        public String GetDefaultPaperSource(string printerName)
        {
            string paperSource = "";
            try
            {
                System.Drawing.Printing.PrinterSettings printerSettings = new System.Drawing.Printing.PrinterSettings();
                printerSettings.PrinterName = printerName;
                if (printerSettings.IsValid == true)
                {
                    paperSource = printerSettings.DefaultPageSettings.PaperSource.SourceName;
                }
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return paperSource;
        }
        /// <summary>
        /// Starts from Portrait, so an unknown printer or a failure also reports Portrait; only a
        /// valid printer whose default page is landscape yields Landscape.
        /// </summary>
        public String GetDefaultPageOrientation(string printerName)
        {
            string pageOrientation = "Portrait";
            try
            {
                System.Drawing.Printing.PrinterSettings printerSettings = new System.Drawing.Printing.PrinterSettings();
                printerSettings.PrinterName = printerName;
                if (printerSettings.IsValid == true)
                {
                    if(printerSettings.DefaultPageSettings.Landscape == true) 
                    {
                        pageOrientation = "Landscape";
                    }
                }
            }
            catch (Exception e)
            {
                error = e.ToString();
            }

            return pageOrientation;
        }
        /// <summary>
        /// Returns a fixed list in the Options/Option/Name shape; the client sees the options in
        /// this order, and only the string building sits inside the try block.
        /// </summary>
        public String GetWebBrowserZoomLevels()
        {
            string options = "";

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<Options>");
                sb.Append("<Option><Name>Default</Name></Option>");
                sb.Append("<Option><Name>Page Width</Name></Option>");
                sb.Append("<Option><Name>Whole Page</Name></Option>");
                sb.Append("<Option><Name>10%</Name></Option>");
                sb.Append("<Option><Name>25%</Name></Option>");
                sb.Append("<Option><Name>50%</Name></Option>");
                sb.Append("<Option><Name>75%</Name></Option>");
                sb.Append("<Option><Name>100%</Name></Option>");
                sb.Append("<Option><Name>150%</Name></Option>");
                sb.Append("<Option><Name>200%</Name></Option>");
                sb.Append("<Option><Name>500%</Name></Option>");
                sb.Append("</Options>");
                options = sb.ToString();
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return options;
        }
        /// <summary>
        /// Uses the same fixed Options shape as the zoom list, with four toolbar choices.
        /// </summary>
        public String GetWebBrowserToolbarOptions()
        {
            string options = "";
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<Options>");
                sb.Append("<Option><Name>Show All</Name></Option>");
                sb.Append("<Option><Name>Hide Toolbar</Name></Option>");
                sb.Append("<Option><Name>Hide Parameter Toolbar</Name></Option>");
                sb.Append("<Option><Name>Collapse Parameter Toolbar</Name></Option>");
                sb.Append("</Options>");
                options = sb.ToString();
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return options;
        }
        /* Get printers available on your computer 
         * All the installed printers on your computer are 
         * listed in the PrinterSettings.InstalledPrinters collection 
         */
        public String GetPrinters()
        {
            string printers = "";

            try
            {
                ArrayList printerList = new ArrayList();
                //Sort the list in ascending order
                foreach (string printer in System.Drawing.Printing.PrinterSettings.InstalledPrinters)
                {
                    printerList.Add(printer);
                }
                // ArrayList's default comparer orders the names by the current culture, so the
                // output is alphabetic, not in installation order.
                printerList.Sort();

                StringBuilder sb = new StringBuilder();
                sb.Append("<Printers>");
                foreach (string printer in printerList)
                {
                    sb.Append("<Printer>");
                    sb.Append("<Name>" + EscapeXmlChars(printer) + "</Name>");
                    // Each printer gets its own PrinterSettings with no IsValid check, so an
                    // exception while reading any one printer jumps to the catch and the whole
                    // result becomes an empty string.
                    System.Drawing.Printing.PrinterSettings printerSettings = new System.Drawing.Printing.PrinterSettings();
                    printerSettings.PrinterName = printer;

                    sb.Append("<DefaultPaperSource>");
                    // Source and size names come from the printer driver and are escaped, because
                    // they can contain characters such as an ampersand.
                    sb.Append(EscapeXmlChars(printerSettings.DefaultPageSettings.PaperSource.SourceName));
                    sb.Append("</DefaultPaperSource>");

                    sb.Append("<DefaultPaperSize>");
                    sb.Append(EscapeXmlChars(printerSettings.DefaultPageSettings.PaperSize.PaperName));
                    sb.Append("</DefaultPaperSize>");

                    sb.Append("<DefaultOrientation>");
                    if (printerSettings.DefaultPageSettings.Landscape == true)
                    {
                        sb.Append("Landscape");
                    }
                    else
                    {
                        sb.Append("Portrait");
                    }
                    sb.Append("</DefaultOrientation>");
                    sb.Append("</Printer>");
                }
                sb.Append("</Printers>");

                printers = sb.ToString();
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return printers;
        }
        /// <summary>
        /// An invalid printer name skips the collection step and gives an empty PaperSources
        /// element; a valid one lists its source names sorted by the default comparer.
        /// </summary>
        public String GetPrinterPaperSources(string printerName)
        {
            string paperSources = "";
            try
            {
                ArrayList arrayList = new ArrayList();
                System.Drawing.Printing.PrinterSettings printerSettings = new System.Drawing.Printing.PrinterSettings();
                printerSettings.PrinterName = printerName;
                if (printerSettings.IsValid == true)
                {
                    foreach (System.Drawing.Printing.PaperSource ps in printerSettings.PaperSources)
                    {
                        arrayList.Add(ps.SourceName);
                    }
                    arrayList.Sort();
                }
                StringBuilder sb = new StringBuilder();
                sb.Append("<PaperSources>");
                foreach (string ps in arrayList)
                {
                    sb.Append("<PaperSource>");
                    sb.Append("<Name>" + EscapeXmlChars(ps) + "</Name>");
                    sb.Append("</PaperSource>");
                }
                sb.Append("</PaperSources>");
                paperSources = sb.ToString();
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return paperSources;
        }
        /// <summary>
        /// Returns a fixed list of viewer button options for SQL reports, in the same Options shape
        /// as the other lists.
        /// </summary>
        public String GetSqlReportViewerOptions()
        {
            string options = "";
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<Options>");
                sb.Append("<Option><Name>Show Close Button</Name></Option>");
                sb.Append("<Option><Name>Show Export Button</Name></Option>");
                sb.Append("<Option><Name>Show Goto Page Button</Name></Option>");
                sb.Append("<Option><Name>Show Group Tree Button</Name></Option>");
                sb.Append("<Option><Name>Show Page Navigate Buttons</Name></Option>");
                sb.Append("<Option><Name>Show Print Button</Name></Option>");
                sb.Append("<Option><Name>Show Refresh Button</Name></Option>");
                sb.Append("<Option><Name>Show Text Search Button</Name></Option>");
                sb.Append("<Option><Name>Show Zoom Button</Name></Option>");
                sb.Append("</Options>");
                options = sb.ToString();
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return options;
        }
        /// <summary>
        /// Crystal counterpart of the viewer options; its names differ from the SQL list and are
        /// returned exactly as written.
        /// </summary>
        public String GetCrystalReportViewerOptions()
        {
            string options = "";
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<Options>");
                sb.Append("<Option><Name>Show Close Button</Name></Option>");
                sb.Append("<Option><Name>Show Document Map Button</Name></Option>");
                sb.Append("<Option><Name>Show Export Button</Name></Option>");
                sb.Append("<Option><Name>Show Find Controls</Name></Option>");
                sb.Append("<Option><Name>Show Page Navigation Controls</Name></Option>");
                sb.Append("<Option><Name>Show Print Button</Name></Option>");
                sb.Append("<Option><Name>Show Prompt Area Button</Name></Option>");
                sb.Append("<Option><Name>Show Refresh Button</Name></Option>");
                sb.Append("<Option><Name>Show Stop Butto</Name></Option>");
                sb.Append("<Option><Name>Show Zoom Control</Name></Option>");
                sb.Append("</Options>");
                options = sb.ToString();
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return options;
        }
        /// <summary>
        /// Returns fixed export extensions for SQL reports; some formats appear under two
        /// extensions, such as tif and tiff or htm and html.
        /// </summary>
        public String GetSqlReportExportFileTypes()
        {
            string fileTypes = "";

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<Options>");
                sb.Append("<Option><Name>xls</Name></Option>");
                sb.Append("<Option><Name>xlsx</Name></Option>");
                sb.Append("<Option><Name>doc</Name></Option>");
                sb.Append("<Option><Name>docx</Name></Option>");
                sb.Append("<Option><Name>htm</Name></Option>");
                sb.Append("<Option><Name>html</Name></Option>");
                sb.Append("<Option><Name>pdf</Name></Option>");
                sb.Append("<Option><Name>xml</Name></Option>");
                sb.Append("<Option><Name>tif</Name></Option>");
                sb.Append("<Option><Name>tiff</Name></Option>");
                sb.Append("<Option><Name>bmp</Name></Option>");
                sb.Append("<Option><Name>emf</Name></Option>");
                sb.Append("<Option><Name>gif</Name></Option>");
                sb.Append("<Option><Name>jpg</Name></Option>");
                sb.Append("<Option><Name>jpeg</Name></Option>");
                sb.Append("<Option><Name>png</Name></Option>");
                sb.Append("<Option><Name>wmf</Name></Option>");
                sb.Append("</Options>");
                fileTypes = sb.ToString();
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return fileTypes;
        }
        /// <summary>
        /// Offers only these five extensions for Crystal export.
        /// </summary>
        public String GetCrystalReportExportFileTypes()
        {
            string fileTypes = "";

            try
            {
                StringBuilder sb = new StringBuilder();
                sb.Append("<Options>");
                sb.Append("<Option><Name>xls</Name></Option>");
                sb.Append("<Option><Name>doc</Name></Option>");
                sb.Append("<Option><Name>htm</Name></Option>");
                sb.Append("<Option><Name>html</Name></Option>");
                sb.Append("<Option><Name>pdf</Name></Option>");
                sb.Append("</Options>");
                fileTypes = sb.ToString();
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return fileTypes;
        }
        public ICredentials ConfigureAuthentication(string userName, string password)
        {
            ICredentials credentials = null;
            CredentialCache authenticationCache = null;
            try
            {
                if (userName == "")
                {
                    authenticationCache = new CredentialCache();
                    //// Use default credentials.
                    credentials = CredentialCache.DefaultCredentials;
                }
                else
                {
                    string domain = "";
                    if (userName.IndexOf(@"\") != -1)
                    {
                        string[] userCredentials = userName.Split('\\');
                        domain = userCredentials[0];
                        userName = userCredentials[1];
                    }
                    //// Use the specified user name and password. 
                    credentials = new NetworkCredential(userName, password, domain);
                } 
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return credentials;
        }
        /* ------------------------------ Webservice Functions ------------------------------------ */
        // Helper method to create an <Element> node including inner text  
        public XmlElement BuildElementNode(XmlDocument xmlDoc, string nodeName, string nodeValue)
        {
            // Creates the element in xmlDoc without attaching it, so the caller must append it. An
            // empty value leaves the element with no child and it serializes as an empty element;
            // on failure the result is null.
            XmlElement xmlNode = null;
            try
            {
                xmlNode = xmlDoc.CreateElement(nodeName);

                // Do not create a text node for a blank string.  
                if (nodeValue != "")
                {
                    XmlText elementText = xmlDoc.CreateTextNode(nodeValue);
                    xmlNode.AppendChild(elementText); // assign text node to the <Element> node  
                }

            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return xmlNode;
        }
        public XmlElement BuildElementCdataNode(XmlDocument xmlDoc, string nodeName, string nodeValue)
        {
            // Works like BuildElementNode but wraps the value in a CDATA section, so characters
            // such as < and & are written as they are instead of as entities when the document is
            // saved.
            XmlElement xmlNode = null;

            try
            {
                xmlNode = xmlDoc.CreateElement(nodeName);

                // Do not create a text node for a blank string.  
                if (nodeValue != "")
                {
                    XmlCDataSection cdataSection = xmlDoc.CreateCDataSection(nodeValue);
                    xmlNode.AppendChild(cdataSection); // assign text node to the <Element> node  
                }
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return xmlNode;
        }
        public string GetNodeValue(XmlNode parentNode, string childNode, string attribName)
        {
            // Evaluates childNode as an XPath relative to parentNode and returns its inner text,
            // or the named attribute's text when attribName is not empty. A null parent or a
            // missing child gives an empty string. A missing attribute makes the indexer return
            // null, the InnerText access throws, and the catch leaves the result empty with Error
            // set.
            string val = "";
            try
            {
                if (parentNode == null)
                {
                    return "";
                }
                if (parentNode.SelectSingleNode(childNode) == null)
                {
                    return "";
                }
                if (attribName == "")
                {
                    val = parentNode.SelectSingleNode(childNode).InnerText;
                }
                else
                {
                    val = parentNode.SelectSingleNode(childNode).Attributes[attribName].InnerText;
                }
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return val;
        }
        //SQL Reports
        public string GetSingleSqlReport(string reportServerUrl, string reportName,
            string userName, string password, string domain)
        {
            string reports = "";

            try
            {
                // Each call creates a fresh SqlReportImport, which builds its own proxy. The
                // importer's Error is copied only when it is not empty, so an older message on
                // this object remains after a successful import.
                Importing.SqlReportImport sqlImport = new Importing.SqlReportImport();
                sqlImport.ReportServerUrl = reportServerUrl;
                sqlImport.ReportName = reportName;
                sqlImport.UserName = userName;
                sqlImport.Password = password;
                sqlImport.Domain = domain;
                reports = sqlImport.GetSingleReport();

                if(sqlImport.Error != "")
                {
                    this.Error = sqlImport.Error;
                }
            }
            catch (Exception e)
            {
                this.Error = e.ToString();
            }
            return reports;
        }

        public string GetAllSqlReports(string reportServerUrl, string userName,
            string password, string domain)
        {
            Debug.WriteLine("Got here");
            string reports = "";

            try
            {
                // No report name is set, so the importer lists every report. A result over its
                // size limit arrives as its error document, while the full XML is saved in the
                // Data folder.
                Importing.SqlReportImport sqlImport = new Importing.SqlReportImport();
                sqlImport.ReportServerUrl = reportServerUrl;
                sqlImport.UserName = userName;
                sqlImport.Password = password;
                sqlImport.Domain = domain;
                reports = sqlImport.GetAllReports();

                if(sqlImport.Error != "")
                {
                    this.Error = sqlImport.Error;
                }
            }
            catch (Exception e)
            {
                this.Error = e.ToString();
            }
            return reports;
        }

        public string GetSingleCrystalReport(string reportName)
        {
            string reports = "";

            try
            {
                // The Reports root is added here around a non-empty result. An empty result, such
                // as after a failure, stays empty instead of becoming an empty root element.
                Importing.CrystalReportImport crImport = new Importing.CrystalReportImport();
                crImport.ReportName = reportName;
                reports = crImport.GetSingleReport();

                if (crImport.Error != "")
                {
                    this.Error = crImport.Error;
                }

                if (reports != "")
                {
                    reports = "<Reports>" + reports + "</Reports>";
                }
            }
            catch (Exception e)
            {
                this.Error = e.ToString();
            }
            return reports;
        }

        public string GetAllCrystalReports(string reportFolder)
        {
            string reports = "";

            try
            {
                Importing.CrystalReportImport crImport = new Importing.CrystalReportImport();
                crImport.ReportFolder = reportFolder;
                // Returns the importer's text unchanged, with no wrapper added, unlike
                // GetSingleCrystalReport.
                reports = crImport.GetAllReports();

                if (crImport.Error != "")
                {
                    this.Error = crImport.Error;
                }
            }
            catch (Exception e)
            {
                this.Error = e.ToString();
            }
            return reports;
        }
        public string Encrypt(string value)
        {
            string val = "";
            try
            {
                // Delegates to Cryptography.EncryptData; any exception leaves the result as an
                // empty string and sets Error.
                Cryptography enc = new Cryptography();
                val = enc.EncryptData(value);
            }
            catch (Exception e)
            {
                this.Error = e.ToString();
            }
            return val;
        }
        public string GetVersion()
        {
            // Returns the four-part assembly version set by AssemblyVersion. Unlike most methods
            // here it has no catch, so any failure reaches the caller.
            return Assembly.GetExecutingAssembly().GetName().Version.ToString();
        }
        public string EscapeXmlChars(string value)
        {
            // SecurityElement.Escape replaces <, >, &, double and single quotes with entities, so
            // "A&B" becomes "A&amp;B". Printer and report text passes through here before being
            // placed inside hand-built tags. A null value returns null, which string concatenation
            // treats as empty.
            return SecurityElement.Escape(value);
        }
    }
}
