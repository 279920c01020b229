/*
 * Renders a report server report in a borderless form filled by a browser control, building the
 * URL from a report XML node. ReportNode must be set before LoadReport is called. Missing values
 * and a failed Navigate are left as text in Error rather than thrown, and ReportUrl keeps the
 * address used.
 */
using System;
using System.Windows.Forms;
using System.Xml;

namespace BelroLor.ReportForms
{
	/// <summary>
	/// Shows a Reporting Services report in a web browser, through the report server's URL access:
	/// ServerUrl?/FileName&amp;rs:Command=Render, with the WebBrowserOptions (Zoom and Toolbar, the
	/// choices Toolbox offers) and the report's parameter values.
	/// </summary>
	public class WebBrowser : Form
	{
		private System.Windows.Forms.WebBrowser webBrowser1;
		private XmlNode reportNode = null;
		private string error = "";
		private string reportUrl = "";

		public WebBrowser()
		{
			this.webBrowser1 = new System.Windows.Forms.WebBrowser();
			this.webBrowser1.Dock = DockStyle.Fill;
			this.webBrowser1.Name = "webBrowser1";
			this.Controls.Add(this.webBrowser1);
			this.FormBorderStyle = FormBorderStyle.None;
		}

		public XmlNode ReportNode { get { return reportNode; } set { reportNode = value; } }
		/// <summary>
		/// LoadReport only writes failure text here and never resets it.
		/// </summary>
		public string Error { get { return error; } set { error = value; } }
		/// <summary>The address LoadReport navigated to.</summary>
		public string ReportUrl { get { return reportUrl; } }

		public void LoadReport()
		{
			FenlaVio.Toolbox tools = new FenlaVio.Toolbox();
			if (reportNode == null)
			{
				error = "Report node could not be found.";
				return;
			}
			string fileName = tools.GetNodeValue(reportNode, "FileName", "");
			if (fileName == "")
			{
				error = "Report filename was not specified.";
				return;
			}
			string serverUrl = tools.GetNodeValue(reportNode, "ServerUrl", "");
			if (serverUrl == "")
			{
				error = "Server URL was not specified.";
				return;
			}

			// A FileName of "Sales/Monthly Report" has any leading slashes trimmed and one put
			// back. It is escaped to %2FSales%2FMonthly%20Report and has its slashes restored,
			// giving ServerUrl?/Sales/Monthly%20Report&rs:Command=Render.
			string url = serverUrl + "?" + Uri.EscapeDataString("/" + fileName.TrimStart('/')).Replace("%2F", "/") + "&rs:Command=Render";
			XmlNode optionsNode = reportNode.SelectSingleNode("WebBrowserOptions");
			if (optionsNode != null)
			{
				string zoom = tools.GetNodeValue(optionsNode, "Zoom", "");
				if (zoom != "" && zoom != "Default")
				{
					// A Zoom of "150%" adds &rc:Zoom=150.
					url += "&rc:Zoom=" + Uri.EscapeDataString(zoom.TrimEnd('%'));
				}
				// Any other Toolbar value, including none, adds nothing.
				switch (tools.GetNodeValue(optionsNode, "Toolbar", ""))
				{
					case "Hide Toolbar":
						url += "&rc:Toolbar=false";
						break;
					case "Hide Parameter Toolbar":
						url += "&rc:Parameters=false";
						break;
					case "Collapse Parameter Toolbar":
						url += "&rc:Parameters=Collapsed";
						break;
				}
			}
			foreach (XmlNode parameterNode in reportNode.SelectNodes("Parameters/Parameter"))
			{
				string name = Uri.EscapeDataString(tools.GetNodeValue(parameterNode, "Name", ""));
				XmlNode valuesNode = parameterNode.SelectSingleNode("ParameterValues");
				if (valuesNode == null)
				{
					continue;
				}
				// Each child repeats the name, so Region with East and West adds
				// &Region=East&Region=West.
				foreach (XmlNode valueNode in valuesNode.ChildNodes)
				{
					url += "&" + name + "=" + Uri.EscapeDataString(valueNode.InnerText);
				}
			}

			try
			{
				// This is assigned before Navigate, so ReportUrl holds the address even when
				// Navigate throws.
				reportUrl = url;
				webBrowser1.Navigate(url);
			}
			catch (Exception e)
			{
				error = e.ToString();
			}
		}
	}
}
