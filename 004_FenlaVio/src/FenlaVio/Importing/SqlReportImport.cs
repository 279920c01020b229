/*
 * Builds XML descriptions of the reports on a SQL Server Reporting Services server, each with its
 * parameter list, through the ReportingService2005 SOAP proxy. Callers set the server, service,
 * report name and user properties first. Each public Get method then calls InitImport to build a
 * fresh proxy, walks the whole catalog with ListChildren, and calls GetParameters for each report
 * it emits. Every method catches its own exceptions, writes the exception text into Error and
 * returns what it has built or an empty string, so callers must check Error after a call. A
 * GetAllReports result longer than 32500 characters is saved to a file and replaced by a short
 * error document.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;
using System.Xml;
using System.Security;
using System.Web.Services.Protocols;

using FenlaVio.SqlReportingSvc;

namespace FenlaVio.Importing
{
    public class SqlReportImport
    {
        /// <summary>
        /// Default server URL and service file name, which InitImport joins with a slash into the
        /// endpoint; both can be changed through the properties before a Get call.
        /// </summary>
        private string reportServerUrl = "http://localhost/ReportServer";
        private string webService = "reportservice2005.asmx";
        private string reportName = "";
        private string userName = "";
        private string password = "";
        private string domain = "";
        /// <summary>
        /// Holds the text of the last caught exception. It is written only on failure and never
        /// reset here, so a message can survive from an earlier call on the same instance.
        /// </summary>
        private string error = "";
        /// <summary>
        /// Supplies the credentials and the XML escaping used by every method below; each import
        /// object makes its own Toolbox.
        /// </summary>
        private Toolbox t = new Toolbox();

        /// <summary>
        /// Stays null until InitImport runs; both Get methods call InitImport themselves, and
        /// GetParameters relies on its caller having done so.
        /// </summary>
        private FenlaVio.SqlReportingSvc.ReportingService2005 reportSvc = null;

        public string ReportServerUrl
        {
            get { return reportServerUrl; }
            set { reportServerUrl = value; }
        }
        public string WebService
        {
            get { return webService; }
            set { webService = value; }
        }
        public string ReportName
        {
            get { return reportName; }
            set { reportName = value; }
        }
        public string UserName
        {
            get { return userName; }
            set { userName = value; }
        }
        public string Password
        {
            get { return password; }
            set { password = value; }
        }
        public string Domain
        {
            get { return domain; }
            set { domain = value; }
        }
        public string Error
        {
            get { return error; }
            set { error = value; }
        }

        /// <summary>
        /// Builds a new proxy on every call. An empty UserName makes ConfigureAuthentication return
        /// the process's default credentials, and a name containing a backslash is split into
        /// domain and user there.
        /// </summary>
        public void InitImport()
        {
            try
            {
                string reportServerUri = reportServerUrl + "/" + webService;
                reportSvc = new FenlaVio.SqlReportingSvc.ReportingService2005();
                reportSvc.Url = reportServerUri;
                reportSvc.Credentials = t.ConfigureAuthentication(userName, password);
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
        }
        /// <summary>
        /// Returns a Reports document holding at most one Report: the first catalog report whose
        /// root-relative name equals ReportName exactly, with case counted. When nothing matches,
        /// the result is an empty Reports element; on a failure it is an empty string.
        /// </summary>
        public string GetSingleReport()
        {
            string reports = "";
            try
            {
                InitImport();
                string path = "";
                string reportName = "";
                StringBuilder sb = new StringBuilder();
                sb.Append("<Reports>");
                // Lists the whole catalog recursively from the root, so reports in every folder
                // are seen, along with folders, data sources and other item types that the type
                // check skips.
                CatalogItem[] catItems = reportSvc.ListChildren(@"/", true);
                foreach (CatalogItem ci in catItems)
                {
                    if (ci.Type == ItemTypeEnum.Report)
                    {
                        // Turns a catalog path into a name relative to the root. For
                        // "/Sales/Monthly", GetDirectoryName gives "\Sales", the replace gives
                        // "/Sales", and the name becomes "Sales/Monthly". For "/Top" the directory
                        // is "/", so the name stays "Top".
                        path = Path.GetDirectoryName(ci.Path).Replace("\\", "/");
                        reportName = Path.GetFileName(ci.Path);
                        if (path != "/")
                        {
                            reportName = path.Substring(1) + "/" + reportName;
                        }
                        
                        // Compares against the field, because the local of the same name shadows
                        // it inside this method.
                        if (reportName == this.reportName)
                        {
                            sb.Append("<Report>");
                            sb.Append("<FileName>" + t.EscapeXmlChars(reportName) + "</FileName>");
                            sb.Append(GetParameters(reportName));
                            sb.Append("</Report>");
                            break;
                        }
                    }
                }
                sb.Append("</Reports>");
                reports = sb.ToString();
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return reports;
        }
        /// <summary>
        /// Emits one Report element per catalog report, in ListChildren order, each with its
        /// FileName and its Parameters block.
        /// </summary>
        public string GetAllReports()
        {
            string reports = "";
            try
            {
                InitImport();
                string path = "";
                string reportName = "";
                StringBuilder sb = new StringBuilder();
                sb.Append("<Reports>");
                CatalogItem[] catItems = reportSvc.ListChildren(@"/", true);
                foreach (CatalogItem ci in catItems)
                {
                    if (ci.Type == ItemTypeEnum.Report)
                    {
                        path = Path.GetDirectoryName(ci.Path).Replace("\\", "/");
                        reportName = Path.GetFileName(ci.Path);
                        if (path != "/")
                        {
                            reportName = path.Substring(1) + "/" + reportName;
                        }

                        sb.Append("<Report>");
                        sb.Append("<FileName>" + t.EscapeXmlChars(reportName) + "</FileName>");
                        sb.Append(GetParameters(reportName));
                        sb.Append("</Report>");
                    }
                }

                sb.Append("</Reports>");

                reports = sb.ToString();
                int reportLength = reports.Length;
                //Excel will have errors if the number of characters exceeds 32,767
                const int maxChars = 32500; 
                // When the XML exceeds the limit, the full document is written to disk and the
                // caller receives only a fixed error document in its place.
                if (reportLength > maxChars)
                {
                    SaveXmlToFile(reports);
                    reports = "<Reports><Error>Character Count Exceeded</Error></Reports>";
                }

            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return reports;
        }
        /// <summary>
        /// Takes a root-relative name and adds the leading slash back for the service call, so
        /// "Sales/Monthly" becomes "/Sales/Monthly". When the call fails the result is an empty
        /// string, and the surrounding Report element then has no Parameters element.
        /// </summary>
        private string GetParameters(string reportName)
        {
            string parameters = "";
            try
            {
                bool forRendering = false;
                string historyID = null;
                ParameterValue[] values = null;
                DataSourceCredentials[] credentials = null;
                ReportParameter[] rptParams = null;

                // With forRendering false and no history, values or data source credentials, the
                // server is asked for the stored parameter definitions, not values resolved for a
                // run.
                rptParams = reportSvc.GetReportParameters(@"/"+reportName,
                    historyID, forRendering, values, credentials);

                StringBuilder sb = new StringBuilder();
                sb.Append("<Parameters>");
                foreach (ReportParameter parameter in rptParams)
                {
                    sb.Append("<Parameter>");
                    sb.Append("<Name>" + t.EscapeXmlChars(parameter.Name) + "</Name>");
                    sb.Append("<Prompt>" + t.EscapeXmlChars(parameter.Prompt) + "</Prompt>");
                    sb.Append("<IsRequired>");
                    // As in the Crystal import, a parameter that accepts null is not required.
                    if (parameter.Nullable == true)
                    {
                        sb.Append("False");
                    }
                    else
                    {
                        sb.Append("True");
                    }
                    sb.Append("</IsRequired>");
                    sb.Append("<IsMultiValue>");
                    if (parameter.MultiValue == true)
                    {
                        sb.Append("True");
                    }
                    else
                    {
                        sb.Append("False");
                    }
                    sb.Append("</IsMultiValue>");
                    sb.Append("<DataType>");
                    // TypeSpecified is the proxy's flag for whether the optional Type element was
                    // present; without it, Type would read as the enum's default value.
                    if (parameter.TypeSpecified == true)
                    {
                        sb.Append(parameter.Type.ToString());
                    }
                    else
                    {
                        sb.Append("Not Specified");
                    }
                    sb.Append("</DataType>");
                    
                    // A ParameterValues block appears only when there is at least one default
                    // value, and each default becomes an escaped DiscreteValue.
                    if (parameter.DefaultValues != null)
                    {
                        if (parameter.DefaultValues.Length > 0)
                        {
                            sb.Append("<ParameterValues>");
                            for (int i = 0; i < parameter.DefaultValues.Length; i++)
                            {
                                sb.Append("<DiscreteValue>" + t.EscapeXmlChars(parameter.DefaultValues[i]) + "</DiscreteValue>");
                            }
                            sb.Append("</ParameterValues>");
                        }
                    }
                    sb.Append("</Parameter>");
                }
                sb.Append("</Parameters>");
                parameters = sb.ToString();
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
            return parameters;
        }
        /// <summary>
        /// Reparses the string, so it must be well-formed XML. It is saved under a fixed file name
        /// in a Data folder beside the executing assembly, and the folder is created when needed.
        /// Each call overwrites the previous file, and a failure only sets error, so GetAllReports
        /// still returns its error document.
        /// </summary>
        private void SaveXmlToFile(string reports)
        {
            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.LoadXml(reports);
                string AssemblyPath = Assembly.GetExecutingAssembly().Location;
                string AssemblyFolder = Path.GetDirectoryName(AssemblyPath);
                string dataFolder = AssemblyFolder + @"\Data";
                if (!Directory.Exists(dataFolder))
                {
                    Directory.CreateDirectory(dataFolder);
                }
                xmlDoc.Save(dataFolder + @"\DRM_GetAllSqlReports.xml");
            }
            catch (Exception e)
            {
                error = e.ToString();
            }
        }
    }
}
