/*
 * Runs the assignment timer job by name on the test farm and checks what it leaves behind. Without
 * a licence the job only logs an error, activates no site feature and adds no preview column.
 * After a trial starts it activates two site features, creates the preview site column and two
 * job-data lists, and puts that column first in the default view of ordinary document libraries.
 * The second test first builds a grid view, a hidden view and an excluded library, so the job's
 * skip rules are checked against real targets.
 */
using System;
using System.Collections.Specialized;
using System.Linq;
using Microsoft.SharePoint;
using QuaviVan;
using QuaviVanFarm;
using Xunit;

namespace docPreview.Tests
{
    public class AssignmentJobTests : FarmTest
    {
        [Fact]
        public void WithoutLicenceTheJobLogsAndStops()
        {
            FarmHost.RunJob(globfunc.cn_doc_preview_timer__assignment_job_name);

            Assert.EndsWith("ERROR: Asssignment Job Execute: Invalid license key", LastLogLine());
            Assert.Equal(0, Site.Features.Count);
            Assert.False(Documents.Fields.ContainsField(cn_PreviewField));
        }

        [Fact]
        public void WithATrialTheJobPutsThePreviewColumnFirstExceptInExcludedLibraries()
        {
            SPWeb oWeb = Site.RootWeb;
            // A grid view is set up to show that the job leaves grid views alone even in a library
            // it handles.
            SPView oGrid = Documents.Views.Add("Quick edit", new StringCollection { "FileLeafRef" }, null, 30, true, false, SPViewCollection.SPViewType.Grid, false);
            SPView oHidden = Documents.Views.Add("Hidden", new StringCollection { "FileLeafRef" }, null, 30, true, false, SPViewCollection.SPViewType.Html, false);
            oHidden.Hidden = true;
            // An excluded library, stored the way the excluded libraries control stores it, whose
            // view an earlier run had extended.
            SPList oExcluded = oWeb.Lists[oWeb.Lists.Add("Contracts", "", SPListTemplateType.DocumentLibrary)];
            oExcluded.DefaultView.ViewFields.Add(cn_PreviewField);
            // The exclusion entry matches a library by web ID in Title and list ID in a text List
            // column.
            SPList oExclusions = oWeb.Lists[oWeb.Lists.Add(SystemListNames.cn_ExcludedLibrariesList, "", SPListTemplateType.GenericList)];
            oExclusions.Fields.Add("List", SPFieldType.Text, false);
            SPListItem oEntry = oExclusions.Items.Add();
            oEntry["Title"] = oWeb.ID.ToString();
            oEntry["List"] = oExcluded.ID.ToString();
            oEntry.Update();

            // The trial has to start before the job runs; the first test shows that without it the
            // job stops at the licence check.
            LorlevoLicense.StartTrial();
            FarmHost.RunJob(globfunc.cn_doc_preview_timer__assignment_job_name);

            Assert.NotNull(Site.Features[FeatureId("QuaviVan_QuaviVan")]);
            Assert.NotNull(Site.Features[FeatureId("QuaviVan_QuaviVanHelper")]);
            Assert.Equal("QuaviVan", oWeb.Fields.GetFieldByInternalName(cn_PreviewField).TypeAsString);
            Assert.NotNull(oWeb.Lists.TryGetList("Lorlevo Job Data"));
            Assert.NotNull(oWeb.Lists.TryGetList("Lorlevo Job List Data"));
            Assert.Equal(cn_PreviewField, Documents.DefaultView.ViewFields[0]);
            Assert.False(oGrid.ViewFields.Exists(cn_PreviewField));
            Assert.False(oHidden.ViewFields.Exists(cn_PreviewField));
            // The job takes the preview column back out of the excluded library, even though an
            // earlier run had added it.
            Assert.False(oExcluded.DefaultView.ViewFields.Exists(cn_PreviewField));
        }
    }
}
