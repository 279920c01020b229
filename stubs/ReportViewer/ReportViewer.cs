// Stand-in for Microsoft.Reporting.WinForms (Microsoft ReportViewer is not on NuGet): the members
// that BelroLor's SqlReport and ReportPrintDocument call. ServerReport.Render asks the report
// server by URL access ({ReportServerUrl}?{ReportPath}&rs:Format={format}&rc:{device info}&{name}={value})
// and returns the document it answers; the ReportViewer control shows page 1 of the report as an
// image, with a toolbar whose buttons follow the Show* options.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Windows.Forms;
using System.Xml.Linq;

namespace Microsoft.Reporting.WinForms
{
    public enum ProcessingMode { Local, Remote }

    public class ReportViewerException : Exception
    {
        public ReportViewerException(string message) : base(message) { }
    }

    public class ReportServerException : ReportViewerException
    {
        public ReportServerException(string message) : base(message) { }
    }

    public class Warning
    {
    }

    public class ReportParameter
    {
        public ReportParameter(string name) { Name = name; }

        public string Name { get; }

        public StringCollection Values { get; } = new StringCollection();
    }

    public class ReportServerCredentials
    {
        public ICredentials NetworkCredentials { get; set; }
    }

    public abstract class Report
    {
        public string DisplayName { get; set; } = "";

        public abstract void SetParameters(IEnumerable<ReportParameter> parameters);

        public abstract byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding,
            out string fileNameExtension, out string[] streams, out Warning[] warnings);
    }

    public class LocalReport : Report
    {
        /// <summary>
        /// Every call throws, since this stub has no way to load a definition; the real LocalReport
        /// renders one loaded through ReportPath or LoadReportDefinition.
        /// </summary>
        public override void SetParameters(IEnumerable<ReportParameter> parameters) =>
            throw new ReportViewerException("A report definition has not been specified for local processing.");

        public override byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding,
            out string fileNameExtension, out string[] streams, out Warning[] warnings) =>
            throw new ReportViewerException("A report definition has not been specified for local processing.");
    }

    public class ServerReport : Report
    {
        private readonly List<ReportParameter> parameters = new List<ReportParameter>();

        public ReportServerCredentials ReportServerCredentials { get; } = new ReportServerCredentials();

        public Uri ReportServerUrl { get; set; }

        public string ReportPath { get; set; } = "";

        public override void SetParameters(IEnumerable<ReportParameter> values)
        {
            foreach (var value in values)
            {
                parameters.RemoveAll(p => p.Name == value.Name);
                parameters.Add(value);
            }
        }

        /// <summary>
        /// Renders by URL access over HTTP, while the real ServerReport goes through the report
        /// server's SOAP execution service.
        /// </summary>
        public override byte[] Render(string format, string deviceInfo, out string mimeType, out string encoding,
            out string fileNameExtension, out string[] streams, out Warning[] warnings)
        {
            if (ReportServerUrl == null)
                throw new ReportViewerException("The report server URL has not been specified.");
            var query = Uri.EscapeDataString(ReportPath).Replace("%2F", "/") + "&rs:Format=" + Uri.EscapeDataString(format);
            if (!string.IsNullOrEmpty(deviceInfo))
                foreach (var setting in XElement.Parse(deviceInfo).Elements())
                    query += "&rc:" + setting.Name.LocalName + "=" + Uri.EscapeDataString(setting.Value);
            foreach (var parameter in parameters)
                foreach (var value in parameter.Values)
                    query += "&" + Uri.EscapeDataString(parameter.Name) + "=" + Uri.EscapeDataString(value);
            var request = (HttpWebRequest)WebRequest.Create(ReportServerUrl.AbsoluteUri.TrimEnd('/') + "?" + query);
            request.Credentials = ReportServerCredentials.NetworkCredentials;
            try
            {
                using (var response = (HttpWebResponse)request.GetResponse())
                using (var body = new MemoryStream())
                {
                    response.GetResponseStream().CopyTo(body);
                    mimeType = response.ContentType;
                    encoding = response.ContentEncoding;
                    fileNameExtension = response.Headers["X-File-Extension"] ?? "";
                    streams = new string[0];
                    warnings = new Warning[0];
                    return body.ToArray();
                }
            }
            catch (WebException e) when (e.Response is HttpWebResponse failed)
            {
                using (var reader = new StreamReader(failed.GetResponseStream()))
                    throw new ReportServerException("The report server answered " + (int)failed.StatusCode + ": " + reader.ReadToEnd());
            }
        }
    }

    public class ReportViewer : UserControl
    {
        private readonly ToolStrip toolbar = new ToolStrip();
        private readonly PictureBox page = new PictureBox { Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.AutoSize };
        private readonly Label message = new Label { Dock = DockStyle.Fill };
        private readonly ToolStripButton back, documentMap, export, find, navigation, print, promptArea, refresh, stop, zoom;

        public ReportViewer()
        {
            ToolStripButton button(string text) { var b = new ToolStripButton(text); toolbar.Items.Add(b); return b; }
            back = button("Back"); documentMap = button("Document Map"); navigation = button("Next Page"); refresh = button("Refresh");
            stop = button("Stop"); print = button("Print"); export = button("Export"); zoom = button("Zoom"); find = button("Find");
            promptArea = button("Parameters");
            refresh.Click += (s, e) => RefreshReport();
            var panel = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            panel.Controls.Add(page);
            Controls.Add(message);
            Controls.Add(panel);
            Controls.Add(toolbar);
        }

        public ProcessingMode ProcessingMode { get; set; } = ProcessingMode.Local;

        public ServerReport ServerReport { get; } = new ServerReport();

        public LocalReport LocalReport { get; } = new LocalReport();

        /// <summary>Renders page 1 of the report as an image and shows it, or shows why it could not.</summary>
        public void RefreshReport()
        {
            try
            {
                Report report = ProcessingMode == ProcessingMode.Remote ? (Report)ServerReport : LocalReport;
                var png = report.Render("IMAGE", "<DeviceInfo><OutputFormat>PNG</OutputFormat><StartPage>1</StartPage></DeviceInfo>", out _, out _, out _, out _, out _);
                page.Image = Image.FromStream(new MemoryStream(png));
                message.Text = "";
                message.Visible = false;
            }
            catch (Exception e)
            {
                page.Image = null;
                message.Text = e.Message;
                message.Visible = true;
            }
        }

        /// <summary>The error the viewer shows in place of the report, or "".</summary>
        public string DisplayedError => message.Text;

        /// <summary>
        /// DisplayedPage and DisplayedError are not members of the real ReportViewer.
        /// </summary>
        public Image DisplayedPage => page.Image;

        public bool ShowBackButton { get => back.Available; set => back.Available = value; }
        /// <summary>
        /// ShowContextMenu, ShowParameterPrompts and ShowProgress are only stored here and change
        /// nothing on screen, unlike the real control.
        /// </summary>
        public bool ShowContextMenu { get; set; } = true;
        public bool ShowDocumentMapButton { get => documentMap.Available; set => documentMap.Available = value; }
        public bool ShowExportButton { get => export.Available; set => export.Available = value; }
        public bool ShowFindControls { get => find.Available; set => find.Available = value; }
        public bool ShowPageNavigationControls { get => navigation.Available; set => navigation.Available = value; }
        public bool ShowParameterPrompts { get; set; } = true;
        public bool ShowPrintButton { get => print.Available; set => print.Available = value; }
        public bool ShowProgress { get; set; } = true;
        public bool ShowPromptAreaButton { get => promptArea.Available; set => promptArea.Available = value; }
        public bool ShowRefreshButton { get => refresh.Available; set => refresh.Available = value; }
        public bool ShowStopButton { get => stop.Available; set => stop.Available = value; }
        public bool ShowToolBar { get => toolbar.Visible; set => toolbar.Visible = value; }
        public bool ShowZoomControl { get => zoom.Available; set => zoom.Available = value; }
    }
}
