/*
 * Tests the manager that adds the preview to a web application and removes it, queues documents
 * for conversion, and rewrites old preview values. Each test gets a new manager over the farm's
 * first web application, with every error message it raises collected in a list that tests can
 * check. SetPreview writes the preview column, so an item looks as if the job had already
 * converted it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.SharePoint;
using QuaviVan;
using Xunit;

namespace docPreview.Tests
{
    public class WebAppManagerTests : FarmTest
    {
        private readonly WebAppManager m_oManager;
        private readonly List<string> m_lstErrors = new List<string>();

        public WebAppManagerTests()
        {
            m_oManager = new WebAppManager(WebApplication);
            // Collects each error message the manager raises instead of letting it go unseen.
            m_oManager.OnError += m_lstErrors.Add;
        }

        private static void SetPreview(SPListItem oItem, string sValue)
        {
            oItem[cn_PreviewField] = sValue;
            // SystemUpdate saves the value without changing the item's modified fields.
            oItem.SystemUpdate();
        }

        [Fact]
        public void IsConfiguredOnceThePreviewIsAddedAndNotWhenTheTopLevelSiteLacksTheFeature()
        {
            Assert.False(m_oManager.IsConfigured);

            // Returns true on success and leaves the feature on the top-level site, which
            // IsConfigured checks.
            Assert.True(m_oManager.AddPreviewToApplication());
            Assert.True(m_oManager.IsConfigured);

            // Removing the feature from the top-level site alone makes the application
            // unconfigured again.
            Site.Features.Remove(FeatureId("QuaviVan_QuaviVan"));
            Assert.False(m_oManager.IsConfigured);
        }

        [Fact]
        public void ReindexDocumentsQueuesDocumentsByTheirPreviewAndFilters()
        {
            SPListItem oPlain = Upload(Documents, "plain.docx").Item;
            SPListItem oDone = Upload(Documents, "done.docx").Item;
            SPListItem oImage = Upload(Documents, "image.png").Item;
            m_oManager.AddPreviewToApplication();
            SetPreview(oDone, "/_layouts/15/QuaviVan/preview.aspx?ID=1");
            SetPreview(oImage, "/_layouts/15/QuaviVan/preview.aspx?ID=2");

            // A list ID that matches no list queues nothing.
            m_oManager.ReindexDocuments(false, Guid.Empty, Guid.Empty, Guid.NewGuid());
            Assert.Empty(Column("Lorlevo Job Data", "Item"));

            // Without force, only a document with no preview value is queued, so just the plain
            // one.
            m_oManager.ReindexDocuments(false, Guid.Empty, Guid.Empty, Guid.Empty);
            Assert.Equal(new[] { oPlain.UniqueId.ToString() }, Column("Lorlevo Job Data", "Item"));

            // With the extra flag true, the image is queued too although it has a preview, but the
            // converted .docx is not. The plain document is not added twice.
            m_oManager.ReindexDocuments(false, Site.ID, Site.RootWeb.ID, Documents.ID, true);
            Assert.Equal(new[] { oPlain.UniqueId.ToString(), oImage.UniqueId.ToString() }, Column("Lorlevo Job Data", "Item"));

            // With the first argument true, documents are queued whatever their preview, ending
            // with one entry for each of the three.
            m_oManager.ReindexDocuments(true, Guid.Empty, Guid.Empty, Guid.Empty);
            Assert.Equal(3, Column("Lorlevo Job Data", "Item").Count);
        }

        [Fact]
        public void RemovePreviewFromApplicationTakesOutFeaturesFieldsAndLists()
        {
            m_oManager.AddPreviewToApplication();
            SetPreview(Upload(Documents, "report.docx").Item, "/_layouts/15/QuaviVan/preview.aspx?ID=1");

            // Removal takes out the site features, the field from the list, its view and the web,
            // and both hidden job lists.
            m_oManager.RemovePreviewFromApplication();

            Assert.Equal(0, Site.Features.Count);
            Assert.False(Documents.Fields.ContainsField(cn_PreviewField));
            Assert.False(Documents.DefaultView.ViewFields.Exists(cn_PreviewField));
            Assert.False(Site.RootWeb.Fields.ContainsField(cn_PreviewField));
            Assert.Null(Site.RootWeb.Lists.TryGetList("Lorlevo Job Data"));
            Assert.Null(Site.RootWeb.Lists.TryGetList("Lorlevo Job List Data"));
        }

        [Fact]
        public void LegacyContentTypeLinksAreFoundAndRemoved()
        {
            m_oManager.AddPreviewToApplication();
            SPField oField = Site.RootWeb.Fields.GetFieldByInternalName(cn_PreviewField);
            SPContentType oDocument = Site.RootWeb.ContentTypes[new SPContentTypeId("0x0101")];
            // Links the field into the Document content type (0x0101); Update(true, false) pushes
            // the link down to derived types, so the library's type has it too.
            oDocument.FieldLinks.Add(new SPFieldLink(oField));
            oDocument.Update(true, false);
            Assert.NotNull(Documents.ContentTypes[0].FieldLinks[cn_PreviewField]);
            Assert.True(m_oManager.HasPreviewFieldInContentTypes);

            // Only the content type links go; the field stays on the list.
            m_oManager.RemovePreviewFieldFromContentTypesOnly();

            Assert.False(m_oManager.HasPreviewFieldInContentTypes);
            Assert.Null(Documents.ContentTypes[0].FieldLinks[cn_PreviewField]);
            Assert.True(Documents.Fields.ContainsField(cn_PreviewField));
        }

        [Fact]
        public void ConvertThumbnailsAddedFrom10RewritesOldValuesOnce()
        {
            m_oManager.AddPreviewToApplication();
            SPListItem oOld = Upload(Documents, "old.docx").Item;
            SPListItem oBroken = Upload(Documents, "broken.docx").Item;
            // An old-form value has ID, WebID and SiteID. Conversion replaces them with the item's
            // UniqueId and the current web and site IDs, and keeps the old ones as ID10, WebID10
            // and SiteID10.
            SetPreview(oOld, "/_layouts/15/QuaviVan/preview.aspx?ID=5&WebID=a&SiteID=b");
            // A value without a query string cannot be converted; it stays as it is and is
            // reported through OnError.
            SetPreview(oBroken, "no query");

            m_oManager.ConvertThumbnailsAddedFrom10(Guid.Empty, Guid.Empty, Guid.Empty);
            string sConverted = (string)oOld[cn_PreviewField];
            // A second pass leaves an already converted value unchanged.
            m_oManager.ConvertThumbnailsAddedFrom10(Guid.Empty, Guid.Empty, Guid.Empty);

            Assert.Equal("/_layouts/15/QuaviVan/preview.aspx?ID=" + oOld.UniqueId + "&WebID=" + Site.RootWeb.ID + "&SiteID=" + Site.ID + "&ID10=5&WebID10=a&SiteID10=b", sConverted);
            Assert.Equal(sConverted, oOld[cn_PreviewField]);
            Assert.Equal("no query", oBroken[cn_PreviewField]);
            Assert.Contains(m_lstErrors, e => e.Contains("broken.docx failed to upgrade"));
        }
    }
}
