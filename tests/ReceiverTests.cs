/*
 * Tests the receivers and the custom field against a new farm. Activating the main site feature
 * creates the hidden job list, and item events queue uploaded files or remove a deleted file's
 * preview and notes. The helper feature queues new document libraries and webs, and adding the
 * preview field rewrites its schema. Results are read back through the base class helpers, mostly
 * as columns of the hidden job lists.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using QuaviVan;
using Xunit;

namespace docPreview.Tests
{
    /// <summary>
    /// Feature activation, the receivers its element files register, and the field type.
    /// </summary>
    public class ReceiverTests : FarmTest
    {
        [Fact]
        public void FeatureActivationCreatesTheHiddenJobDataListAndSucceedsWhenItCannot()
        {
            Site.Features.Add(FeatureId("QuaviVan_QuaviVan"));

            SPList oJobData = Site.RootWeb.Lists.TryGetList("Lorlevo Job Data");
            Assert.True(oJobData.Hidden);
            Assert.True(oJobData.Fields.ContainsField("Item"));

            // A list already at the job list's URL makes the creation fail; the receiver logs it.
            SPSite oOther = WebApplication.Sites.Add("/sites/other", "user", "");
            // The list takes the job list's URL under a different display name, so TryGetList
            // below finds nothing by the job list's name.
            oOther.RootWeb.Lists.Add("LorlevoJobData", "", SPListTemplateType.GenericList);
            oOther.Features.Add(FeatureId("QuaviVan_QuaviVan"));

            // Activation still completes even though no job list was made.
            Assert.NotNull(oOther.Features[FeatureId("QuaviVan_QuaviVan")]);
            Assert.Null(oOther.RootWeb.Lists.TryGetList("Lorlevo Job Data"));
            // The failure shows up as an ERROR line in the product log.
            Assert.Contains("ERROR: Feature activated. CreateJobList section.", LastLogLine());
        }

        [Fact]
        public void AddedOrPublishedFilesAreQueuedOnceAndOnlyFromUserLibraries()
        {
            Site.Features.Add(FeatureId("QuaviVan_QuaviVan"));
            SPFile oFile = Upload(Documents, "report.docx");
            // Updating the item and uploading a second version under the same name both fire
            // events, and neither may add a second queue entry.
            oFile.Item.Update();
            Upload(Documents, "report.docx", "second version");

            // Queue entries hold the file's UniqueId as a string.
            Assert.Equal(new[] { oFile.UniqueId.ToString() }, Column("Lorlevo Job Data", "Item"));

            // None of the following is queued: a folder, a file without an extension, a file in a
            // hidden library, or one in the Style Library.
            SPListItem oFolder = Documents.Items.Add("", SPFileSystemObjectType.Folder, "Folder");
            oFolder.Update();
            Upload(Documents, "README");
            Guid gHidden = Site.RootWeb.Lists.Add("Hidden library", "", SPListTemplateType.DocumentLibrary);
            SPList oHidden = Site.RootWeb.Lists[gHidden];
            oHidden.Hidden = true;
            oHidden.Update();
            Upload(oHidden, "hidden.docx");
            Upload(Site.RootWeb.Lists[Site.RootWeb.Lists.Add("Style Library", "", SPListTemplateType.DocumentLibrary)], "style.docx");

            // The count stays at the one entry from the first upload.
            Assert.Single(Column("Lorlevo Job Data", "Item"));
        }

        [Fact]
        public void DeletingAFileDeletesItsPreviewAndNotes()
        {
            Site.Features.Add(FeatureId("QuaviVan_QuaviVan"));
            // Gives the library the preview field from the shared field XML, formatted with a new
            // Guid.
            Documents.Fields.AddFieldAsXml(string.Format(globfunc.cn_fieldXML, Guid.NewGuid()));
            SPFile oFile = Upload(Documents, "report.docx");
            SPFile oKept = Upload(Documents, "kept.docx");
            SPWeb oWeb = Site.RootWeb;
            SPList oPreviews = oWeb.Lists[oWeb.Lists.Add("Lorlevo Preview Data", "", SPListTemplateType.DocumentLibrary)];
            // Previews are named by the source file's UniqueId plus ".wpf"; only the deleted
            // file's preview may go.
            Upload(oPreviews, oFile.UniqueId + ".wpf");
            Upload(oPreviews, oKept.UniqueId + ".wpf");
            // A note string has fields separated by '^': ID ("ntNew" for a new note), left, top,
            // author and text.
            new NotesManager().AddNote("ntNew^10^20^me^Check this", Site.ID, oWeb.ID, oFile.UniqueId);

            oFile.Item.Delete();

            Assert.Equal(new[] { oKept.UniqueId + ".wpf" }, oPreviews.Items.Select(i => (string)i["FileLeafRef"]));
            // The notes list stays but is emptied.
            Assert.Equal(0, oWeb.Lists.TryGetList("Lorlevo Notes List").ItemCount);
        }

        [Fact]
        public void NewLibrariesAndWebsAreQueuedInTheJobListData()
        {
            // Only the helper feature is active, so the queueing below comes from its receivers.
            Site.Features.Add(FeatureId("QuaviVan_QuaviVanHelper"));
            Guid gReports = Site.RootWeb.Lists.Add("Reports", "", SPListTemplateType.DocumentLibrary);
            // A generic list is not queued; only the two document libraries are.
            Site.RootWeb.Lists.Add("Tasks", "", SPListTemplateType.GenericList);
            // The new web's own Documents library is queued along with the web, in creation order.
            SPWeb oWeb = Site.AllWebs.Add("team", "Team", "", 1033, "STS#0", false, false);

            Assert.Equal(new[] { gReports.ToString(), oWeb.Lists.TryGetList("Documents").ID.ToString() }, Column("Lorlevo Job List Data", "List"));
            Assert.Equal(new[] { Site.RootWeb.ID.ToString(), oWeb.ID.ToString() }, Column("Lorlevo Job List Data", "Web"));
            Assert.True(Site.RootWeb.Lists.TryGetList("Lorlevo Job List Data").Hidden);
        }

        [Fact]
        public void PreviewFieldRewritesItsSchemaWhenAdded()
        {
            // The declaration asks for Sortable, but the field type turns that off and adds the
            // dialog and filter flags.
            string sName = Site.RootWeb.Fields.AddFieldAsXml("<Field Type=\"QuaviVan\" DisplayName=\"Lorlevo Document Preview\" Name=\"" + cn_PreviewField + "\" Sortable=\"TRUE\" />");

            SPField oField = Site.RootWeb.Fields.GetFieldByInternalName(sName);
            Assert.IsType<PreviewField>(oField);
            Assert.Contains("ShowInFileDlg=\"FALSE\"", oField.SchemaXml);
            Assert.Contains("Sortable=\"FALSE\"", oField.SchemaXml);
            Assert.Contains("Filterable=\"FALSE\"", oField.SchemaXml);
        }
    }
}
