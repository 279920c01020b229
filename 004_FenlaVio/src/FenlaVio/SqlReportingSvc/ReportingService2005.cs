/*
 * Calls two operations of the report server's SOAP endpoint. Each proxy method hands its
 * arguments, in order, to SoapHttpClientProtocol.Invoke under the operation's name. XmlSerializer
 * then maps the wrapped, literal response into the data classes below, all in the service's XML
 * namespace. The endpoint URL is read from application settings when the proxy is built, and it
 * can be changed through Url before any call. ListChildren gives catalog paths and item types, and
 * GetReportParameters gives each parameter's type, prompt and defaults for one report path.
 */
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

// Client proxy for the Reporting Services 2005 web service (ReportService2005.asmx), with the
// members SqlReportImport calls.
namespace FenlaVio.SqlReportingSvc
{
    [WebServiceBinding(Name = "ReportingService2005Soap", Namespace = ReportingService2005.Ns)]
    public class ReportingService2005 : SoapHttpClientProtocol
    {
        public const string Ns = "http://schemas.microsoft.com/sqlserver/2005/06/30/reporting/reportingservices";

        public ReportingService2005()
        {
            Url = Properties.Settings.Default.FenlaVio_SqlReportingSvc_ReportingService2005;
        }

        [SoapDocumentMethod(Ns + "/ListChildren", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray("CatalogItems")]
        public CatalogItem[] ListChildren(string Item, bool Recursive)
        {
            // Invoke returns the response's out values in an object array, and element 0 is the
            // return value, cast here to the array type named by XmlArray.
            return (CatalogItem[])Invoke("ListChildren", new object[] { Item, Recursive })[0];
        }

        [SoapDocumentMethod(Ns + "/GetReportParameters", RequestNamespace = Ns, ResponseNamespace = Ns, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
        [return: XmlArray("Parameters")]
        public ReportParameter[] GetReportParameters(string Report, string HistoryID, bool ForRendering, ParameterValue[] Values, DataSourceCredentials[] Credentials)
        {
            return (ReportParameter[])Invoke("GetReportParameters", new object[] { Report, HistoryID, ForRendering, Values, Credentials })[0];
        }
    }

    [XmlType(Namespace = ReportingService2005.Ns)]
    public class CatalogItem
    {
        public string Path;
        public ItemTypeEnum Type;
    }

    [XmlType(Namespace = ReportingService2005.Ns)]
    public enum ItemTypeEnum
    {
        Unknown,
        Folder,
        Report,
        Resource,
        LinkedReport,
        DataSource,
        Model,
    }

    [XmlType(Namespace = ReportingService2005.Ns)]
    public class ReportParameter
    {
        public string Name;
        public ParameterTypeEnum Type;
        /// <summary>
        /// XmlSerializer sets TypeSpecified to true only when the response carries a Type element.
        /// While it is false, Type keeps its default, Boolean, and that value did not come from the
        /// server.
        /// </summary>
        [XmlIgnore]
        public bool TypeSpecified;
        public bool Nullable;
        public bool AllowBlank;
        public bool MultiValue;
        public string Prompt;
        /// <summary>
        /// Each default value is read from a Value element inside DefaultValues.
        /// </summary>
        [XmlArrayItem("Value")]
        public string[] DefaultValues;
    }

    [XmlType(Namespace = ReportingService2005.Ns)]
    public enum ParameterTypeEnum
    {
        Boolean,
        DateTime,
        Integer,
        Float,
        String,
    }

    [XmlType(Namespace = ReportingService2005.Ns)]
    public class ParameterValue
    {
    }

    [XmlType(Namespace = ReportingService2005.Ns)]
    public class DataSourceCredentials
    {
    }
}
