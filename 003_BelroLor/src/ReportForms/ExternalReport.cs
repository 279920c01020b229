using System;
using System.Diagnostics;
using System.Windows.Forms;
using System.Xml;

namespace BelroLor.ReportForms
{
	/// <summary>
	/// A report that another program shows (Excel, FRX, Word, Management Reporter): LoadReport opens
	/// the report's FileName with the program the system associates with it.
	/// </summary>
	public class ExternalReport : Form
	{
		private XmlNode reportNode = null;
		private string error = "";

		public XmlNode ReportNode { get { return reportNode; } set { reportNode = value; } }
		public string Error { get { return error; } set { error = value; } }

		public void LoadReport()
		{
			if (reportNode == null)
			{
				error = "Report node could not be found.";
				return;
			}
			string fileName = new FenlaVio.Toolbox().GetNodeValue(reportNode, "FileName", "");
			if (fileName == "")
			{
				error = "Report filename was not specified.";
				return;
			}
			try
			{
				Process.Start(fileName);
			}
			catch (Exception e)
			{
				error = "Unable to open " + fileName + ".\n\n" + e.Message;
			}
		}
	}

	public class ExcelReport : ExternalReport { }

	public class FrxReport : ExternalReport { }

	public class WordReport : ExternalReport { }

	public class MgmtReporterReport : ExternalReport { }
}
