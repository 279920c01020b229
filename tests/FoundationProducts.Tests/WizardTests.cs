/*
 * Drives the installer wizard's frmMain and frmOptional pages in-process against a generated
 * Configuration.xml. It also starts the built program as a separate process to see which window it
 * opens. The constructor writes the configuration into a fresh folder, sets
 * Globals.SourceFolderPath to that folder through reflection, and adds two uninstall entries so
 * two of the listed files show as already installed. Grid rows and the file-link handler are
 * reached by control name and reflection. Dispose disposes every form left open and deletes the
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using FoundationProducts;
using Microsoft.Win32;
using Xunit;

namespace FoundationProducts.Tests
{
    /// <summary>
    /// The installer wizard's pages as Program joins them, under Xvfb, with a Configuration.xml of the test's own and
    /// Mono's registry in a folder of the test's own (MONO_REGISTRY_PATH). One class, so that no two pages run at once.
    /// </summary>
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// The assembly that holds the wizard; its location is where the program and its libraries
        /// are copied from.
        /// </summary>
        private static readonly Assembly Wizard = typeof(frmMain).Assembly;
        private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "wizard-" + Guid.NewGuid().ToString("N"))).FullName;

        /// <summary>
        /// Set in the static constructor so the variable is in place before any test in the class
        /// writes to the registry.
        /// </summary>
        static WizardTests()
        {
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "wizard-registry-" + Guid.NewGuid().ToString("N")));
        }

        public WizardTests()
        {
            // Each IfInstalledDisplayName is matched against uninstall DisplayName values. The
            // guide's is empty and registration has no entry below, so those two rows show no
            // install status.
            File.WriteAllText(Path.Combine(dir, "Configuration.xml"),
                "<Configuration><ProductInfo><ProductName>FenlaVio Email</ProductName><GpVersion>18.5</GpVersion></ProductInfo>" +
                "<RequiredFiles>" + FileEntry("email-setup", "FenlaVio Email", "Installs the add-in.", "18.5.1", "FenlaVio Email") +
                FileEntry("registration-setup", "FenlaVio Registration", "Registers products.", "2.0", "FenlaVio Registration") + "</RequiredFiles>" +
                "<OptionalFiles>" + FileEntry("belrolor-setup", "BelroLor", "Report engine.", "3.1", "BelroLor Report Engine") +
                FileEntry("guide", "User Guide", "The guide.", "18.5", "") + "</OptionalFiles></Configuration>");
            // The pages read the configuration from this folder, so it must be set before any page
            // is created.
            Wizard.GetType("FoundationProducts.Globals").GetProperty("SourceFolderPath").SetValue(null, dir);
            // One entry goes under the Wow6432Node uninstall key and one under the plain one, so a
            // row only shows as installed for both if the status check looks in both places.
            Listed(@"SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall\{E1}", "FenlaVio Email");
            Listed(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\BelroLor", "BelroLor Report Engine");
        }

        public void Dispose()
        {
            // Copied to a list first, because disposing forms changes OpenForms while the loop
            // runs.
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                form.Dispose();
            Directory.Delete(dir, true);
        }

        /// <summary>
        /// Name holds a full path, which the grid shows in its first column and the link handler
        /// opens.
        /// </summary>
        private string FileEntry(string name, string label, string description, string version, string installedName) =>
            $"<File><Name>{Path.Combine(dir, name)}</Name><Label>{label}</Label><Description>{description}</Description><Version>{version}</Version><IfInstalledDisplayName>{installedName}</IfInstalledDisplayName></File>";

        private static void Listed(string key, string displayName)
        {
            using (var program = Registry.LocalMachine.CreateSubKey(key))
                program.SetValue("DisplayName", displayName);
        }

        private static DataGridView Grid(Form page) => (DataGridView)page.Controls["dGridFiles"];

        /// <summary>
        /// Calls the private click handler directly with column 1, the file link column, the way a
        /// real click would deliver it.
        /// </summary>
        private static void ClickFile(Form page, int row) =>
            page.GetType().GetMethod("dGridFiles_CellContentClick", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(page, new object[] { Grid(page), new DataGridViewCellEventArgs(1, row) });

        /// <summary>
        /// Returns each row as its cell values followed by the tooltip of column 1, which holds the
        /// description.
        /// </summary>
        private static string[][] Rows(Form page) =>
            Grid(page).Rows.Cast<DataGridViewRow>().Select(r => r.Cells.Cast<DataGridViewCell>().Select(c => (string)c.Value).Concat(new[] { r.Cells[1].ToolTipText }).ToArray()).ToArray();

        /// <summary>A file standing in for an installer: it runs and logs that it was opened.</summary>
        private void Installer(string name)
        {
            // Writes a shell script that appends its own path to opened.log, then marks it
            // executable, so opening it from the wizard leaves a trace.
            var file = Path.Combine(dir, name);
            File.WriteAllText(file, "#!/bin/sh\necho \"$0\" >> \"" + Path.Combine(dir, "opened.log") + "\"\n");
            Process.Start("chmod", "+x \"" + file + "\"").WaitForExit();
        }

        private string[] Opened(int expected)
        {
            var log = Path.Combine(dir, "opened.log");
            // Polls up to 40 times at 250 ms, about 10 seconds, because the file runs in another
            // process that may not have written yet. The logged full paths are cut down to file
            // names.
            for (int i = 0; i < 40 && (!File.Exists(log) || File.ReadAllLines(log).Length < expected); i++)
                Thread.Sleep(250);
            return File.ReadAllLines(log).Select(Path.GetFileName).ToArray();
        }

        private static Process StartWizard(string folder)
        {
            // The program and every library beside the test binaries are copied into the given
            // folder, so the program starts from there and reads its configuration from there.
            var source = Path.GetDirectoryName(Wizard.Location);
            foreach (var file in Directory.GetFiles(source, "*.dll").Concat(new[] { Wizard.Location }))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
            return Process.Start(new ProcessStartInfo("mono", "\"" + Path.Combine(folder, "FoundationProducts.exe") + "\"") { UseShellExecute = false, WorkingDirectory = folder });
        }

        /// <summary>
        /// Checks the X window tree every 500 ms for up to 30 seconds for a window whose quoted
        /// name matches the title.
        /// </summary>
        private static bool WindowShows(string title)
        {
            for (int i = 0; i < 60; i++)
            {
                Thread.Sleep(500);
                var windows = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true });
                if (windows.StandardOutput.ReadToEnd().Contains("\"" + title + "\""))
                    return true;
            }
            return false;
        }

        [Fact]
        public void The_optional_page_lists_the_optional_files_with_their_install_status()
        {
            var optional = new frmOptional();
            optional.Show();

            // The title and intro text are built from ProductName in the configuration.
            Assert.Equal("Alrovan Software FenlaVio Email Optional Downloads", optional.Text);
            Assert.Equal("Welcome to the FenlaVio Email optional downloads.", optional.Controls["lblIntro"].Text);
            // The BelroLor row shows as installed through the plain uninstall key. The guide has
            // no display name to match, so its status is empty.
            Assert.Equal(new[]
            {
                new[] { Path.Combine(dir, "belrolor-setup"), "BelroLor", "3.1", "Already installed ...", "Report engine." },
                new[] { Path.Combine(dir, "guide"), "User Guide", "18.5", "", "The guide." },
            }, Rows(optional));
        }

        [Fact]
        public void A_file_link_runs_the_file_and_the_buttons_move_between_the_pages()
        {
            Installer("registration-setup");
            Installer("guide");
            var main = new frmMain();
            main.Show();
            // Row 1 of the main page is registration-setup.
            ClickFile(main, 1);
            // A click on the File column header comes with row -1 and opens nothing.
            ClickFile(main, -1);

            ((Button)main.Controls["btnOptionalItems"]).PerformClick();

            // Switching pages hides the current page instead of closing it, so it stays in
            // OpenForms.
            Assert.False(main.Visible);
            var optional = Application.OpenForms.OfType<frmOptional>().Single();
            Assert.True(optional.Visible);
            ClickFile(optional, 1);
            ClickFile(optional, -1);
            // The launch order is not fixed, so the names are sorted before comparing. Exactly two
            // entries means neither header click opened anything.
            Assert.Equal(new[] { "guide", "registration-setup" }, Opened(2).OrderBy(f => f));

            ((Button)optional.Controls["panel1"].Controls["btnRequiredItems"]).PerformClick();

            Assert.False(optional.Visible);
            // Exactly one visible frmMain means the button showed the existing page again instead
            // of adding a second visible one.
            Assert.Single(Application.OpenForms.OfType<frmMain>(), f => f.Visible);
        }

        [Fact]
        public void Closing_a_page_closes_every_page()
        {
            var main = new frmMain();
            main.Show();
            ((Button)main.Controls["btnOptionalItems"]).PerformClick();

            // Only the optional page is closed here, while main is merely hidden, yet the hidden
            // main page must close too.
            Application.OpenForms.OfType<frmOptional>().Single().Close();

            Assert.Empty(Application.OpenForms);
        }

        [Fact]
        public void The_program_starts_on_its_main_page_listing_the_required_files_or_reports_a_missing_configuration()
        {
            var main = new frmMain();
            main.Show();
            Assert.Equal("Welcome to the FenlaVio Email installation.", main.Controls["lblIntro"].Text);
            Assert.Equal(new[]
            {
                new[] { Path.Combine(dir, "email-setup"), "FenlaVio Email", "18.5.1", "Already installed ...", "Installs the add-in." },
                new[] { Path.Combine(dir, "registration-setup"), "FenlaVio Registration", "2.0", "", "Registers products." },
            }, Rows(main));

            // A folder with Resources/Configuration.xml lets the separate process start normally.
            // The broken folder lacks that file, so the program shows an error window instead.
            var installed = Directory.CreateDirectory(Path.Combine(dir, "installed")).FullName;
            Directory.CreateDirectory(Path.Combine(installed, "Resources"));
            File.Copy(Path.Combine(dir, "Configuration.xml"), Path.Combine(installed, "Resources", "Configuration.xml"));
            using (var wizard = StartWizard(installed))
            {
                Assert.True(WindowShows("Alrovan Software FenlaVio Email Installation"));
                // Killed once the window has appeared, since that is all this check needs.
                wizard.Kill();
            }

            var broken = Directory.CreateDirectory(Path.Combine(dir, "broken")).FullName;
            using (var wizard = StartWizard(broken))
            {
                Assert.True(WindowShows("An error occurred"));
                wizard.Kill();
            }
        }
    }
}
