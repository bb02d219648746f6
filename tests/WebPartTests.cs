/*
 * Checks that the preview web part renders an empty string for a document uploaded without a
 * preview, whether the part is given the document by URL or through a connected list row. A nested
 * subclass runs the part's pre-render and content-render steps and captures the output as a
 * string, while a row provider hands it a single data row. The SharePoint context is set before
 * rendering and cleared afterwards.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.IO;
using System.Web.UI;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using QuaviVan;
using QuaviVan.LorlevoPreviewWebPart;
using Xunit;

namespace docPreview.Tests
{
    /// <summary>
    /// The preview web part's contents, rendered as its page would render them.
    /// </summary>
    public class WebPartTests : FarmTest
    {
        private class RenderedPreviewWebPart : LorlevoPreviewWebPart
        {
            public string Render()
            {
                // Pre-render runs first, following the page's order of events, before the contents
                // are written out.
                OnPreRender(EventArgs.Empty);
                StringWriter sw = new StringWriter();
                RenderContents(new HtmlTextWriter(sw));
                return sw.ToString();
            }
        }

        private class RowProvider : IWebPartRow
        {
            public DataRowView Row;

            public PropertyDescriptorCollection Schema
            {
                // The schema comes from the row view's own property descriptors, so it lists the
                // table's columns.
                get { return TypeDescriptor.GetProperties(Row); }
            }

            public void GetRowData(RowCallback callback)
            {
                // The callback receives the row at once, inside this call.
                callback(Row);
            }
        }

        [Fact]
        public void PreviewWebPartRendersNothingForADocumentWithoutPreview()
        {
            new WebAppManager(WebApplication).AddPreviewToApplication();
            Upload(Documents, "report.docx");
            SPContext.Current = SPContext.GetContext(Site.RootWeb);
            try
            {
                RenderedPreviewWebPart oByUrl = new RenderedPreviewWebPart();
                oByUrl.DocumentURL = "Documents/report.docx";

                // A connected list row, without the DocUrl column.
                DataTable dtRows = new DataTable();
                dtRows.Columns.Add(cn_PreviewField);
                dtRows.Columns.Add("FileLeafRef");
                // The preview field is left empty, and FileLeafRef names the uploaded file.
                dtRows.Rows.Add("", "report.docx");
                RenderedPreviewWebPart oByRow = new RenderedPreviewWebPart();
                oByRow.SetConnectionInterface(new RowProvider { Row = dtRows.DefaultView[0] });

                Assert.Equal("", oByUrl.Render());
                Assert.Equal("", oByRow.Render());
            }
            finally
            {
                // Cleared in finally so that a failed assertion does not leave the context set for
                // later tests.
                SPContext.Current = null;
            }
        }
    }
}
