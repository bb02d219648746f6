/*
 * Starts the built console programs under mono, each in a fresh empty temp folder, and checks how
 * far they get before failing. The completer should create its Temporary, Log and Config folders
 * and then report a permission error. The configurator should create its install log folder and
 * then print a local storage error. A last test calls the configurator's Settings directly and
 * checks the GUID and crawled-property prefix given to each property set.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using docPreviewConfigurator;
using Xunit;

namespace docPreview.Tests
{
    public class ConsoleProgramTests
    {
        /// <summary>
        /// Starts one of the built programs with mono in a new empty folder; returns its output.
        /// </summary>
        private static string RunProgram(string sExeName, string sWorkDir)
        {
            // The exe is looked up next to the test assembly and quoted, so a path with spaces
            // stays one argument for mono.
            ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, sExeName) + "\"");
            psi.WorkingDirectory = sWorkDir;
            psi.UseShellExecute = false;
            psi.RedirectStandardOutput = true;
            psi.RedirectStandardError = true;
            using (Process proc = Process.Start(psi))
            {
                // Standard output and standard error go into one string, so an assertion finds a
                // message in either stream.
                string sOutput = proc.StandardOutput.ReadToEnd() + proc.StandardError.ReadToEnd();
                proc.WaitForExit();
                // Each program run here is expected to fail, so a zero exit code fails the test.
                Assert.NotEqual(0, proc.ExitCode);
                return sOutput;
            }
        }

        private static string NewFolder()
        {
            // The "N" format gives 32 hex digits with no hyphens, so each call makes a new folder
            // that no earlier run has touched.
            string sDir = Path.Combine(Path.GetTempPath(), "docPreview" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(sDir);
            return sDir;
        }

        [Fact]
        public void CompleterCreatesItsFoldersThenReportsThePermissionError()
        {
            string sDir = NewFolder();
            string sOutput = RunProgram("docPreviewCompleter.exe", sDir);

            // Mono keeps the Windows separators of the completer's path arithmetic in the names.
            string[] folders = Directory.GetDirectories(sDir).Select(Path.GetFileName).ToArray();
            Assert.Contains(folders, f => f.EndsWith("\\Temporary"));
            Assert.Contains(folders, f => f.EndsWith("\\Log"));
            Assert.Contains(folders, f => f.EndsWith("\\Config"));
            Assert.Contains("attempting to set full permissions on", sOutput);
        }

        [Fact]
        public void ConfiguratorCreatesTheInstallFoldersThenPrintsTheRightsError()
        {
            string sDir = NewFolder();
            string sOutput = RunProgram("docPreviewConfigurator.exe", sDir);

            // Program Files is empty under Mono, so the install folder lands in the working folder.
            string sInstall = Path.Combine(sDir, "Lorlevo Information Solutions\\Lorlevo Document Preview 2026");
            Assert.True(Directory.Exists(Path.Combine(sInstall, "log")));
            // The log folder exists but the temporary one does not, so the configurator stops
            // between creating the two.
            Assert.False(Directory.Exists(Path.Combine(sInstall, "temporary")));
            Assert.Contains("ERROR: Local storage bootstrap failed. Operation is not supported on this platform.", sOutput);
        }

        [Fact]
        public void SettingsGiveEachPropertySetItsGuidAndPrefix()
        {
            Assert.Equal(new Guid("0b63e343-9ccc-11d0-bcdb-00805fccce04"), Settings.GetPropertySetId(PropertySet.Basic));
            Assert.Equal(new Guid("aa568eec-e0e5-11cf-8fda-00aa00a14f93"), Settings.GetPropertySetId(PropertySet.Mail));
            Assert.Equal(new Guid("f29f85e0-4ff9-1068-ab91-08002b27b3d9"), Settings.GetPropertySetId(PropertySet.Office));
            Assert.Equal(new Guid("00110329-0000-0110-c000-000000111146"), Settings.GetPropertySetId(PropertySet.People));
            Assert.Equal(new Guid("00130329-0000-0130-c000-000000131346"), Settings.GetPropertySetId(PropertySet.SharePoint));

            // Prefixes are checked for three of the five property sets: People and SharePoint have
            // their own, while Office gets an empty string.
            Assert.Equal("urn:schemas-microsoft-com:sharepoint:portal:profile:", Settings.GetCrawledPropertyPrefix(PropertySet.People));
            Assert.Equal("ows_", Settings.GetCrawledPropertyPrefix(PropertySet.SharePoint));
            Assert.Equal("", Settings.GetCrawledPropertyPrefix(PropertySet.Office));
        }
    }
}
