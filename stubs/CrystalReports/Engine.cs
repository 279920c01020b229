// Stand-in for CrystalDecisions.CrystalReports.Engine (the Crystal Reports runtime is not on NuGet).
// Its .rpt files are its own small XML format:
//   <CrystalReport Title="...">
//     <Connection Server="..." Database="..." UserID="..." Password="..." />
//     <Parameter Name="..." Prompt="..." ValueKind="StringParameter" Prompting="DiscreteValue"
//                Type="ReportParameter" AllowNull="False" AllowMultiple="False">
//       <Default>value</Default> <DefaultRange Start="..." End="..." />
//     </Parameter>
//     <Subreport Name="..."> (connections and parameters, as above) </Subreport>
//   </CrystalReport>
// Load reads it; parameters and connections take the values applied to them; Export writes the
// report with those values (a PDF through PdfSharpCore, text for the other formats) and
// PrintToPrinter prints the same lines through System.Drawing printing.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using CrystalDecisions.Shared;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;

namespace CrystalDecisions.CrystalReports.Engine
{
    public class ReportDocument : IDisposable
    {
        private string fileName;
        private string title;
        private List<ParameterField> fields = new List<ParameterField>();
        private List<IConnectionInfo> connections = new List<IConnectionInfo>();
        private readonly List<ReportObject> subreports = new List<ReportObject>();

        public PrintOptions PrintOptions { get; } = new PrintOptions();

        public DataSourceConnections DataSourceConnections => new DataSourceConnections(connections);

        public ParameterFields ParameterFields => new ParameterFields(fields);

        public DataDefinition DataDefinition => new DataDefinition(fields);

        public ReportDefinition ReportDefinition => new ReportDefinition(subreports);

        private bool IsLoaded { get; set; }

        public void Load(string filename)
        {
            // Every line goes on a single page, 16 points apart, with no page break, so a long
            // report runs past the bottom edge; Crystal's PDF export lays the report out over as
            // many pages as it needs.
            if (!File.Exists(filename))
                throw new CrystalReportsException("Load report failed: " + filename + " was not found.");
            XElement root;
            try { root = XElement.Load(filename); }
            catch (Exception e) { throw new CrystalReportsException("Load report failed: " + e.Message); }
            if (root.Name != "CrystalReport")
                throw new CrystalReportsException("Load report failed: " + filename + " is not a report file.");
            Read(filename, (string)root.Attribute("Title") ?? Path.GetFileNameWithoutExtension(filename), root);
        }

        private void Read(string file, string reportTitle, XElement root)
        {
            fileName = file;
            title = reportTitle;
            connections = root.Elements("Connection").Select(c => (IConnectionInfo)new ConnectionInfo
            {
                ServerName = (string)c.Attribute("Server") ?? "",
                DatabaseName = (string)c.Attribute("Database") ?? "",
                UserID = (string)c.Attribute("UserID") ?? "",
                Password = (string)c.Attribute("Password") ?? "",
            }).ToList();
            fields = root.Elements("Parameter").Select(ReadParameter).ToList();
            foreach (var sub in root.Elements("Subreport"))
            {
                var document = new ReportDocument();
                document.Read(file, (string)sub.Attribute("Name"), sub);
                subreports.Add(new SubreportObject((string)sub.Attribute("Name"), document));
            }
            IsLoaded = true;
        }

        private static ParameterField ReadParameter(XElement p)
        {
            var field = new ParameterField
            {
                Name = (string)p.Attribute("Name"),
                PromptText = (string)p.Attribute("Prompt") ?? "",
                ParameterValueType = Parse((string)p.Attribute("ValueKind"), ParameterValueKind.StringParameter),
                PromptingType = Parse((string)p.Attribute("Prompting"), DiscreteOrRangeKind.DiscreteValue),
                ReportParameterType = Parse((string)p.Attribute("Type"), ParameterType.ReportParameter),
                EnableNullValue = (string)p.Attribute("AllowNull") == "True",
                EnableAllowMultipleValue = (string)p.Attribute("AllowMultiple") == "True",
            };
            foreach (var value in p.Elements())
            {
                if (value.Name == "Default")
                    field.DefaultValues.Add(new ParameterDiscreteValue { Value = value.Value });
                else if (value.Name == "DefaultRange")
                    field.DefaultValues.Add(new ParameterRangeValue { StartValue = (string)value.Attribute("Start"), EndValue = (string)value.Attribute("End") });
            }
            return field;
        }

        private static T Parse<T>(string text, T fallback) where T : struct => text == null ? fallback : (T)Enum.Parse(typeof(T), text);

        public void Close() => IsLoaded = false;

        public void Dispose() => Close();

        /// <summary>The report as the stand-in renders it: title, parameters with their applied values, connections, subreports.</summary>
        internal List<string> Lines()
        {
            var lines = new List<string> { "Report: " + title, "File: " + Path.GetFileName(fileName) };
            lines.AddRange(fields.Select(f => "Parameter " + f.Name + ": " + string.Join(", ", f.CurrentValues.Items.Select(Format))));
            lines.AddRange(connections.Select(c => "Connection: " + c));
            foreach (SubreportObject sub in subreports)
                lines.AddRange(sub.Document.Lines().Skip(2).Select(l => "Subreport " + sub.SubreportName + " " + l));
            return lines;
        }

        private static string Format(ParameterValue value)
        {
            string text(object v) => v is DateTime d ? d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
            return value is ParameterRangeValue r ? text(r.StartValue) + " to " + text(r.EndValue) : text(((ParameterDiscreteValue)value).Value);
        }

        private void CheckLoaded()
        {
            if (!IsLoaded)
                throw new CrystalReportsException("The report is not loaded.");
        }

        public void Export(ExportOptions options)
        {
            CheckLoaded();
            var target = ((DiskFileDestinationOptions)options.ExportDestinationOptions).DiskFileName;
            var lines = Lines();
            switch (options.ExportFormatType)
            {
                case ExportFormatType.PortableDocFormat:
                    var pdf = new PdfDocument();
                    pdf.Info.Title = title;
                    var gfx = XGraphics.FromPdfPage(pdf.AddPage());
                    var font = new XFont("Verdana", 10, XFontStyle.Regular);
                    for (int i = 0; i < lines.Count; i++)
                        gfx.DrawString(lines[i], font, XBrushes.Black, 40, 50 + 16 * i);
                    pdf.Save(target);
                    break;
                case ExportFormatType.HTML40:
                    // The HTML export goes into a folder named after the report, under the base folder.
                    var html = (HTMLFormatOptions)options.FormatOptions;
                    var folder = Path.Combine(html.HTMLBaseFolderName, Path.GetFileNameWithoutExtension(fileName));
                    Directory.CreateDirectory(folder);
                    File.WriteAllLines(Path.Combine(folder, html.HTMLFileName),
                        new[] { "<html><head><title>" + title + "</title></head><body>" }
                            .Concat(lines.Select(l => "<p>" + System.Security.SecurityElement.Escape(l) + "</p>")).Concat(new[] { "</body></html>" }));
                    break;
                // Replace turns every ": " into a tab, so "Parameter Region: North" gives the
                // cells "Parameter Region" and "North", and a value that itself holds ": " splits
                // into more cells. Crystal's Excel export writes a workbook, not tab-separated
                // text.
                case ExportFormatType.Excel:
                    File.WriteAllLines(target, lines.Select(l => l.Replace(": ", "\t")));
                    break;
                default:
                    File.WriteAllLines(target, lines);
                    break;
            }
        }

        /// <summary>
        /// startPageN and endPageN are ignored here, and the whole report is always printed;
        /// Crystal prints only the pages in that range, with 0 and 0 meaning all of them.
        /// </summary>
        public void PrintToPrinter(int nCopies, bool collated, int startPageN, int endPageN)
        {
            CheckLoaded();
            var lines = Lines();
            using (var document = new PrintDocument())
            {
                document.DocumentName = title;
                if (!string.IsNullOrEmpty(PrintOptions.PrinterName))
                {
                    // Mono throws inside its printing code for a name that is not installed.
                    if (!PrinterSettings.InstalledPrinters.Cast<string>().Contains(PrintOptions.PrinterName))
                        throw new CrystalReportsException("Printer " + PrintOptions.PrinterName + " was not found.");
                    document.PrinterSettings.PrinterName = PrintOptions.PrinterName;
                }
                if (!document.PrinterSettings.IsValid)
                    throw new CrystalReportsException("Printer " + document.PrinterSettings.PrinterName + " was not found.");
                document.PrinterSettings.Copies = (short)nCopies;
                document.PrinterSettings.Collate = collated;
                document.DefaultPageSettings.Landscape = PrintOptions.PaperOrientation == PaperOrientation.Landscape;
                if (PrintOptions.PaperSource != 0)
                {
                    var source = document.PrinterSettings.PaperSources.Cast<System.Drawing.Printing.PaperSource>().FirstOrDefault(s => (int)s.Kind == (int)PrintOptions.PaperSource);
                    if (source != null)
                        document.DefaultPageSettings.PaperSource = source;
                }
                // The handler never sets HasMorePages, so each copy is a single page and lines
                // below the margin are lost; Crystal prints every page the report lays out.
                document.PrintPage += (sender, e) =>
                {
                    using (var font = new Font("Verdana", 10))
                        for (int i = 0; i < lines.Count; i++)
                            e.Graphics.DrawString(lines[i], font, Brushes.Black, e.MarginBounds.Left, e.MarginBounds.Top + 16 * i);
                };
                document.Print();
            }
        }
    }

    public class PrintOptions
    {
        public PaperOrientation PaperOrientation { get; set; } = PaperOrientation.DefaultPaperOrientation;
        public string PrinterName { get; set; } = "";
        public Shared.PaperSource PaperSource { get; set; }
    }

    public class DataDefinition
    {
        internal DataDefinition(List<ParameterField> fields) { ParameterFields = new ParameterFieldDefinitions(fields); }

        public ParameterFieldDefinitions ParameterFields { get; }
    }

    public class ParameterFieldDefinitions : IEnumerable
    {
        private readonly List<ParameterField> fields;

        internal ParameterFieldDefinitions(List<ParameterField> fields) { this.fields = fields; }

        public ParameterFieldDefinition this[string name]
        {
            get
            {
                var field = fields.FirstOrDefault(f => f.Name == name);
                if (field == null)
                    throw new CrystalReportsException("Invalid parameter field name: " + name);
                return new ParameterFieldDefinition(field);
            }
        }

        public IEnumerator GetEnumerator() => fields.Select(f => new ParameterFieldDefinition(f)).GetEnumerator();
    }

    public class ParameterFieldDefinition
    {
        private readonly ParameterField parameter;

        internal ParameterFieldDefinition(ParameterField parameter) { this.parameter = parameter; }

        public string Name => parameter.Name;

        public ParameterValueKind ParameterValueKind => parameter.ParameterValueType;

        /// <summary>A copy of the applied values; ApplyCurrentValues makes changes to it take effect.</summary>
        public ParameterValues CurrentValues => new ParameterValues(parameter.CurrentValues.Items);

        public void ApplyCurrentValues(ParameterValues values)
        {
            if (values.Count > 1 && !parameter.EnableAllowMultipleValue)
                throw new CrystalReportsException("Parameter " + Name + " takes one value.");
            foreach (ParameterValue value in values)
            {
                if (value.IsRange ? parameter.PromptingType == DiscreteOrRangeKind.DiscreteValue : parameter.PromptingType == DiscreteOrRangeKind.RangeValue)
                    throw new CrystalReportsException("Parameter " + Name + " does not take " + (value.IsRange ? "range" : "discrete") + " values.");
            }
            parameter.CurrentValues = new ParameterValues(values.Items);
        }
    }

    public class ReportDefinition
    {
        /// <summary>
        /// There is one section, and it holds only the subreports, so callers that walk Sections
        /// and ReportObjects find nothing else. Crystal's definition lists each of the report's
        /// sections with all of their objects, including text and fields.
        /// </summary>
        internal ReportDefinition(List<ReportObject> subreports) { Sections = new Sections(new[] { new Section(subreports) }); }

        public Sections Sections { get; }
    }

    public class Sections : IEnumerable
    {
        private readonly Section[] sections;

        internal Sections(Section[] sections) { this.sections = sections; }

        public IEnumerator GetEnumerator() => sections.GetEnumerator();
    }

    public class Section
    {
        internal Section(List<ReportObject> objects) { ReportObjects = new ReportObjects(objects); }

        public ReportObjects ReportObjects { get; }
    }

    public class ReportObjects : IEnumerable
    {
        private readonly List<ReportObject> objects;

        internal ReportObjects(List<ReportObject> objects) { this.objects = objects; }

        public IEnumerator GetEnumerator() => objects.GetEnumerator();
    }

    public abstract class ReportObject
    {
        public abstract ReportObjectKind Kind { get; }
    }

    public class SubreportObject : ReportObject
    {
        internal SubreportObject(string name, ReportDocument document)
        {
            SubreportName = name;
            Document = document;
        }

        internal ReportDocument Document { get; }

        public string SubreportName { get; }

        public override ReportObjectKind Kind => ReportObjectKind.SubreportObject;

        public ReportDocument OpenSubreport(string subreportName)
        {
            if (subreportName != SubreportName)
                throw new CrystalReportsException("Invalid subreport name: " + subreportName);
            return Document;
        }
    }
}
