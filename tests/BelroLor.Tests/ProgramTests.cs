/*
 * Starts the program as a separate process on a batch file and checks only what it leaves behind:
 * its exit code, its output files and whether the batch file is kept. SQL exports go to the shared
 * report server fixture with a Year parameter and a two-value Region parameter. A missing batch
 * file is detected by polling the X window tree for the title of the error dialog.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Linq;
using Xunit;

namespace BelroLor.Tests
{
    /// <summary>BelroLor started as its users start it: mono BelroLor.exe batch.xml.</summary>
    public class ProgramTests : BelroLorRun, IClassFixture<ReportServerFixture>
    {
        private readonly string server;

        public ProgramTests(ReportServerFixture fixture) => server = fixture.Url;

        /// <summary>
        /// Exports Monthly Sales to the given file, passing Year and a Region parameter with two
        /// values.
        /// </summary>
        private XElement SqlExport(string file) => Report(new XElement("Type", "SQL"), new XElement("FileName", "Sales/Monthly Sales"), new XElement("ServerUrl", server),
            new XElement("Destination", "FileExport"), new XElement("FileExportOptions", new XElement("FileName", file)),
            new XElement("Parameters", Parameter("Year", "2025"), Parameter("Region", "North", "South")));

        [Fact]
        public void A_batch_with_DisplayResults_False_runs_its_reports_and_exits()
        {
            var batch = WriteBatch("batch.xml", new XElement("ReportBatches", new XElement("DisplayResults", "False"),
                Batch("Sales", SqlExport(InDir("out/Monthly Sales.pdf")))));

            using (var program = StartProgram(Dir, "batch.xml"))
            {
                // The 60-second limit keeps a hung process from stalling the test run, and an exit
                // code of 0 means success.
                Assert.True(program.WaitForExit(60000));
                Assert.Equal(0, program.ExitCode);
            }

            // Without diagnostic mode, the batch file is deleted after it runs.
            Assert.False(File.Exists(batch));
            Assert.True(File.Exists(InDir("out/Monthly Sales.pdf")));
        }

        [Fact]
        public void DiagnosticMode_keeps_the_batch_file_found_beside_the_program()
        {
            var name = "batch-" + Guid.NewGuid().ToString("N") + ".xml";
            // The batch is written beside the test assemblies and passed by name only, and finally
            // removes it because diagnostic mode leaves it in place.
            var batch = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            new XElement("ReportBatches", new XElement("DiagnosticMode", "True"), new XElement("DisplayResults", "False"),
                Batch("Sales", SqlExport(InDir("Sales.csv")))).Save(batch);
            try
            {
                using (var program = StartProgram(Dir, name))
                    Assert.True(program.WaitForExit(60000));

                Assert.True(File.Exists(batch));
                Assert.True(File.Exists(InDir("Sales.csv")));
            }
            finally
            {
                File.Delete(batch);
            }
        }

        [Fact]
        public void A_missing_batch_file_is_reported()
        {
            using (var program = StartProgram(Dir, "no-such-batch.xml"))
            {
                var shown = false;
                // Polls every half second for up to 30 seconds.
                for (int i = 0; i < 60 && !shown; i++)
                {
                    Thread.Sleep(500);
                    var windows = System.Diagnostics.Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
                    shown = windows.StandardOutput.ReadToEnd().Contains("\"File Not Found Exception\"");
                }
                // The process is killed whether or not the dialog appeared.
                program.Kill();
                Assert.True(shown);
            }
        }
    }
}
