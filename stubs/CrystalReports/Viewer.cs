// Stand-in for CrystalDecisions.Windows.Forms (the Crystal Reports viewer is not on NuGet): a
// WinForms control with a toolbar whose buttons follow the Show* options, and the report that it is
// given shown as the stand-in engine renders it. Refresh raises ReportRefresh; unless a handler
// marks it handled, the report's parameter values are cleared, as a refresh that prompts again would.
using System;
using System.Linq;
using System.Windows.Forms;
using CrystalDecisions.CrystalReports.Engine;
using CrystalDecisions.Shared;

namespace CrystalDecisions.Windows.Forms
{
    public class ViewerEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public delegate void RefreshEventHandler(object source, ViewerEventArgs e);

    public class CrystalReportViewer : UserControl
    {
        private readonly ToolStrip toolbar = new ToolStrip();
        private readonly TextBox page = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill, ScrollBars = ScrollBars.Both };
        private readonly ToolStripButton close, export, gotoPage, groupTree, navigate, print, refresh, search, zoom;
        private object reportSource;

        public CrystalReportViewer()
        {
            ToolStripButton button(string text) { var b = new ToolStripButton(text); toolbar.Items.Add(b); return b; }
            // Only Refresh is wired to anything in this stub; in the real viewer Export, Print,
            // the page buttons and the others act on the report.
            close = button("Close"); export = button("Export"); print = button("Print"); refresh = button("Refresh");
            groupTree = button("Group Tree"); gotoPage = button("Go to Page"); navigate = button("Next Page");
            search = button("Find"); zoom = button("Zoom");
            refresh.Click += (s, e) => RefreshReport();
            Controls.Add(page);
            Controls.Add(toolbar);
        }

        public event RefreshEventHandler ReportRefresh;

        public int ActiveViewIndex { get; set; }

        public object ReportSource
        {
            get { return reportSource; }
            set
            {
                reportSource = value;
                // The report shows as plain text lines in a read-only text box, unlike the real
                // viewer, which displays rendered report pages.
                page.Text = value is ReportDocument report ? string.Join(Environment.NewLine, report.Lines()) : "";
            }
        }

        /// <summary>The text the viewer shows.</summary>
        public string DisplayedText => page.Text;

        public void RefreshReport()
        {
            var args = new ViewerEventArgs();
            ReportRefresh?.Invoke(this, args);
            if (args.Handled || !(reportSource is ReportDocument report))
                return;
            foreach (ParameterField field in report.ParameterFields)
                field.CurrentValues = new ParameterValues();
            ReportSource = report;
        }

        public bool ShowCloseButton { get => close.Available; set => close.Available = value; }
        public bool ShowExportButton { get => export.Available; set => export.Available = value; }
        public bool ShowGotoPageButton { get => gotoPage.Available; set => gotoPage.Available = value; }
        public bool ShowGroupTreeButton { get => groupTree.Available; set => groupTree.Available = value; }
        public bool ShowPageNavigateButtons { get => navigate.Available; set => navigate.Available = value; }
        public bool ShowPrintButton { get => print.Available; set => print.Available = value; }
        public bool ShowRefreshButton { get => refresh.Available; set => refresh.Available = value; }
        public bool ShowTextSearchButton { get => search.Available; set => search.Available = value; }
        public bool ShowZoomButton { get => zoom.Available; set => zoom.Available = value; }
    }
}
