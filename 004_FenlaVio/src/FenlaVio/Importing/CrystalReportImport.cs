/*
 * Describes Crystal Reports files as XML strings that give each file's name and the prompts,
 * requirement flags, types and default values of its parameters. GetSingleReport loads the file
 * named by ReportName and returns one Report element, or a Report element holding an Error when
 * loading or reading fails. GetAllReports searches ReportFolder and its subfolders for .rpt files,
 * sets ReportName to each in turn and concatenates the results inside a Reports element. When that
 * text grows past the length limit, it is written to a file under the assembly's Data folder and a
 * short error element is returned instead.
 */
using System;
using System.Xml;
using System.Text;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;
using System.IO;
using System.Reflection;

namespace FenlaVio.Importing
{
    public class CrystalReportImport
    {
        private string reportFolder = "";
        private string reportName = "";
        private string error = "";
        private Toolbox t = new Toolbox();

        //Properties
        public string ReportFolder { get { return reportFolder; } set { reportFolder = value; } }
        public string ReportName { get { return reportName; } set { reportName = value; } }
        public string Error { get { return error; } set { error = value; } }

        //Constructor
        public CrystalReportImport()
        {
        }

        //Methods
        public string GetSingleReport()
        {

            string reports = "";
            StringBuilder arrReport = new StringBuilder();
            ReportDocument report = null;
            // Error is cleared on every call, so after GetAllReports loops it reflects only the
            // last report processed.
            error = "";

            // An empty ReportName returns an empty string, not the Error form of the XML, because
            // that return happens before the error block below runs.
            try
            {

                //verify report name
                if (reportName == "") { error = "Report name was not specified."; return reports; }

                //build report specs
                arrReport.Append("<Report>");
                arrReport.Append("<FileName>" + t.EscapeXmlChars(reportName) + "</FileName>");

                //build parameter specs
                arrReport.Append("<Parameters>");
                report = new ReportDocument();
                // Load throws for a missing or unreadable file; the catch turns that into the
                // Error form of the Report element.
                report.Load(reportName);
                foreach (ParameterField parameter in report.ParameterFields)
                {
                    // Connection and metadata parameters are left out; every other parameter type
                    // is described.
                    switch (parameter.ReportParameterType)
                    {
                        case ParameterType.ConnectionParameter:
                            break;
                        case ParameterType.MetadataParameter:
                            break;
                        default:
                            arrReport.Append("<Parameter>");
                            arrReport.Append("<Name>" + t.EscapeXmlChars(parameter.Name) + "</Name>");
                            arrReport.Append("<Prompt>" + t.EscapeXmlChars(parameter.PromptText) + "</Prompt>");
                            arrReport.Append("<IsRequired>");
                            // IsRequired is the inverse of EnableNullValue, so a parameter that
                            // accepts null is reported as not required.
                            arrReport.Append((parameter.EnableNullValue == true) ? "False" : "True");
                            arrReport.Append("</IsRequired>");
                            arrReport.Append("<IsMultiValue>");
                            arrReport.Append((parameter.EnableAllowMultipleValue == true) ? "True" : "False");
                            arrReport.Append("</IsMultiValue>");
                            arrReport.Append("<Type>" + parameter.PromptingType.ToString() + "</Type>");
                            arrReport.Append("<DataType>" + parameter.ParameterValueType.ToString() + "</DataType>");
                            arrReport.Append("<ParameterValues>");
                            // Range defaults become RangeValue elements with start and end values;
                            // all other defaults are cast to ParameterDiscreteValue. Every value
                            // is written with ToString.
                            foreach (ParameterValue pv in parameter.DefaultValues)
                            {
                                if (pv.IsRange)
                                {
                                    arrReport.Append("<RangeValue>");
                                    ParameterRangeValue prv = (ParameterRangeValue)pv;
                                    arrReport.Append("<StartValue>" + t.EscapeXmlChars(prv.StartValue.ToString()) + "</StartValue>");
                                    arrReport.Append("<EndValue>" + t.EscapeXmlChars(prv.EndValue.ToString()) + "</EndValue>");
                                    arrReport.Append("</RangeValue>");
                                }
                                else
                                {
                                    ParameterDiscreteValue pdv = (ParameterDiscreteValue)pv;
                                    arrReport.Append("<DiscreteValue>" + t.EscapeXmlChars(pdv.Value.ToString()) + "</DiscreteValue>");
                                }
                            }
                            arrReport.Append("</ParameterValues>");
                            arrReport.Append("</Parameter>");
                            break;
                    }
                }
                arrReport.Append("</Parameters>");

                //close report
                arrReport.Append("</Report>");

            }
            catch (System.Exception err)
            {
                // Only the message is kept here, whereas GetAllReports stores the full ToString
                // text.
                error = err.Message;
            }

            //escape chars if error
            if (error != "")
            {
                // Partly built XML is discarded, so a failure halfway through the parameters still
                // gives a well-formed Report containing just FileName and Error.
                arrReport = new StringBuilder();
                arrReport.Append("<Report>");
                arrReport.Append("<FileName>" + t.EscapeXmlChars(reportName) + "</FileName>");
                arrReport.Append("<Error>" + t.EscapeXmlChars(error) + "</Error>");
                arrReport.Append("</Report>");
            }

            //clean up
            if (report != null)
            {
                // Close runs on both the success and failure paths whenever the ReportDocument was
                // created.
                report.Close();
            }

            //return reports
            reports = arrReport.ToString();
            return reports;
        }

        public string GetAllReports()
        {

            string reports = "";

            try
            {

                //verify config data
                if (reportFolder == "") { error = "Report folder was not specified."; return reports; }

                //get all reports
                string[] arrFiles = Directory.GetFiles(reportFolder, "*.rpt", SearchOption.AllDirectories);

                //begin arraylist
                StringBuilder arrReports = new StringBuilder();
                // An empty folder, or one with no .rpt files, yields just the opening and closing
                // Reports tags.
                arrReports.Append("<Reports>");

                //loop through all report files
                foreach (string file in arrFiles)
                {
                    // ReportName is overwritten as a side effect, so after the loop the property
                    // holds the last file found.
                    reportName = file;
                    arrReports.Append(GetSingleReport());
                }

                //end arraylist
                arrReports.Append("</Reports>");

                //return reports
                reports = arrReports.ToString();

                //Save to file if reports are too long for an attribute value
                int charLimit = 32500;
                // For example, a 32,501-character result is over the limit, so the full text goes
                // to disk and the caller receives only the fixed error element.
                if (reports.Length > charLimit)
                {
                    SaveXmlToFile(reports);
                    reports = "<Reports><Error>Character Count Exceeded</Error></Reports>"; 
                }

            }
            catch (System.Exception err)
            {
                // If GetFiles throws, for instance because the folder is missing, reports is still
                // empty and that empty string is returned.
                error = err.ToString();
            }
            return reports;
        }

        /// <summary>
        /// The text is parsed before it is written, so only well-formed XML reaches the file; a
        /// parse or write failure is stored in error and does not reach the caller, who still gets
        /// the error element.
        /// </summary>
        private void SaveXmlToFile(string reports)
        {
            try
            {
                XmlDocument xml = new XmlDocument();
                xml.LoadXml(reports);
                string assemblyPath = Assembly.GetExecutingAssembly().Location;
                string assemblyDir = Path.GetDirectoryName(assemblyPath);
                // The Data folder next to the executing assembly is created on first use, and each
                // save replaces DRM_GetAllCrystalReports.xml with the latest result.
                string folderName = assemblyDir + "\\Data";
                if (!Directory.Exists(folderName))
                {
                    Directory.CreateDirectory(folderName);
                }
                xml.Save(folderName + "\\DRM_GetAllCrystalReports.xml");
            }
            catch (System.Exception err)
            {
                error = err.ToString();
            }
        }

}
}
