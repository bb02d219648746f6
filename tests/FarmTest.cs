using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using QuaviVanFarm;
using Xunit;

// The farm file is named by a process-wide environment variable.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace docPreview.Tests
{
    /// <summary>
    /// Each test gets a new farm file, deployed by the host example.
    /// </summary>
    public abstract class FarmTest : IDisposable
    {
        protected const string cn_Url = "http://quavivan.test";
        protected const string cn_PreviewField = "Lorlevo_x0020_Document_x0020_Preview";
        private readonly string m_sFarmFile = Path.Combine(Path.GetTempPath(), "farm" + Guid.NewGuid().ToString("N") + ".bin");

        protected FarmTest()
        {
            Environment.SetEnvironmentVariable("SPFARM", m_sFarmFile);
            FarmHost.Deploy(cn_Url);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("SPFARM", null);
            File.Delete(m_sFarmFile);
        }

        protected static SPWebApplication WebApplication
        {
            get { return SPWebService.ContentService.WebApplications.First(); }
        }

        protected static SPSite Site
        {
            get { return new SPSite(cn_Url); }
        }

        protected static SPList Documents
        {
            get { return Site.RootWeb.Lists.TryGetList("Documents"); }
        }

        protected static Guid FeatureId(string sDisplayName)
        {
            return SPFarm.Local.FeatureDefinitions.First(d => d.DisplayName == sDisplayName).Id;
        }

        protected static SPFile Upload(SPList oLibrary, string sName, string sContent = "content")
        {
            return oLibrary.RootFolder.Files.Add(sName, new MemoryStream(Encoding.UTF8.GetBytes(sContent)), true);
        }

        /// <summary>
        /// The values of one column of a hidden job list of the root web; empty without the list.
        /// </summary>
        protected static List<string> Column(string sList, string sField)
        {
            SPList oList = Site.RootWeb.Lists.TryGetList(sList);
            return oList == null ? new List<string>() : oList.Items.Select(i => (string)i[sField]).ToList();
        }

        /// <summary>
        /// The last line of today's product log; Mono keeps the log's Windows path as a file name
        /// in the current folder.
        /// </summary>
        protected static string LastLogLine()
        {
            DateTime dtToday = DateTime.Today;
            string sLog = @"\Lorlevo Information Solutions\Lorlevo Document Preview 2026\log\" + dtToday.Year + "_" + dtToday.Month + "_" + dtToday.Day + ".log";
            return File.ReadAllLines(sLog).Last();
        }
    }
}
