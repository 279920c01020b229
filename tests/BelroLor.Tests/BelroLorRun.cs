using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Windows.Forms;
using System.Xml.Linq;
using BelroLor;
using FenlaVio;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.IO;

// The tests share the printer, the environment and WinForms' open forms: one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BelroLor.Tests
{
    /// <summary>Starts the report-server stand-in once for the BelroLor tests.</summary>
    public sealed class ReportServerFixture : IDisposable
    {
        private readonly HttpListener server;
        public string Url { get; }

        public ReportServerFixture()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            server = ReportServerStub.Program.Start(port);
            Url = "http://127.0.0.1:" + port + "/ReportServer";
        }

        public void Dispose() => server.Close();
    }

    /// <summary>
    /// Runs batch files through BelroLor: as a program (mono BelroLor.exe batch.xml), or inside the test
    /// process through ParentForm's own processing, joined as its InitReports joins it.
    /// </summary>
    public class BelroLorRun : IDisposable
    {
        protected readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "belrolor-" + Guid.NewGuid().ToString("N"))).FullName;
        protected static readonly string Program = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BelroLor.exe");

        public virtual void Dispose() => Directory.Delete(Dir, true);

        protected string InDir(string name) => System.IO.Path.Combine(Dir, name);

        protected string WriteBatch(string name, XElement batches)
        {
            var file = InDir(name);
            batches.Save(file);
            return file;
        }

        /// <summary>A report file with the run bit set, standing in for a document and the program it opens with: it logs each opening.</summary>
        protected string OpenableReport(string name)
        {
            var file = InDir(name);
            File.WriteAllText(file, "#!/bin/sh\necho \"$0\" >> \"" + InDir("opened.log") + "\"\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();
            return file;
        }

        /// <summary>The files the openable reports logged, once the expected count have (their programs run on their own).</summary>
        protected string[] Opened(int expected)
        {
            var log = InDir("opened.log");
            for (int i = 0; i < 40 && (!File.Exists(log) || File.ReadAllLines(log).Length < expected); i++)
                System.Threading.Thread.Sleep(250);
            return File.ReadAllLines(log);
        }

        /// <summary>Where the cups-pdf printer writes what it prints (Out in /etc/cups/cups-pdf.conf).</summary>
        private static readonly string PrinterOutput = System.IO.Path.Combine(Environment.GetEnvironmentVariable("HOME"), "PDF");

        protected static int PrintedCount() => Directory.Exists(PrinterOutput) ? Directory.GetFiles(PrinterOutput).Length : 0;

        /// <summary>The first page of what the printer printed after the first <paramref name="before"/> files, or null.</summary>
        protected static PdfPage PrintedPage(int before)
        {
            for (int i = 0; i < 60; i++)
            {
                System.Threading.Thread.Sleep(500);
                if (PrintedCount() > before)
                {
                    System.Threading.Thread.Sleep(1000);
                    return PdfReader.Open(Directory.GetFiles(PrinterOutput).OrderBy(File.GetLastWriteTimeUtc).Last(), PdfDocumentOpenMode.Import).Pages[0];
                }
            }
            return null;
        }

        protected static Process StartProgram(string workingDirectory, params string[] arguments)
        {
            var start = new ProcessStartInfo("mono", "\"" + Program + "\" " + string.Join(" ", arguments.Select(a => "\"" + a + "\"")))
            {
                UseShellExecute = false,
                WorkingDirectory = workingDirectory,
            };
            return System.Diagnostics.Process.Start(start);
        }

        protected static T Field<T>(object target, string name) =>
            (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);

        protected static void Call(object target, string name, params object[] arguments) =>
            target.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(target, arguments);

        protected static ParentForm ProcessBatch(string batchFile)
        {
            var form = new ParentForm();
            var type = typeof(ParentForm);
            type.GetField("tools", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, new Toolbox());
            type.GetField("filename", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, batchFile);
            var xmlForm = new XmlForm { Name = "xmlForm" };
            type.GetField("xmlForm", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(form, xmlForm);
            Call(form, "AddForm", xmlForm);
            Call(form, "ProcessReportBatches");
            return form;
        }

        protected static TreeView Tree(ParentForm form) => Field<TreeView>(form, "treeReports");

        protected static Control Page(ParentForm form, string name) => Field<Panel>(form, "pnlContent").Controls[name];

        protected static string Results(ParentForm form, string name) => Page(form, name).Controls["lblResults"].Text;

        protected static XElement Report(params object[] content) => new XElement("Report", content);

        protected static XElement Batch(string name, params XElement[] reports) => new XElement("ReportBatch", new XElement("Name", name), new XElement("Reports", reports));

        protected static XElement Parameter(string name, params string[] values) =>
            new XElement("Parameter", new XElement("Name", name), new XElement("ParameterValues", values.Select(v => new XElement("DiscreteValue", v))));
    }
}
