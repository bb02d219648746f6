/*
 * Renders a preview block for one document, taking its data either from a fixed document URL or
 * from a row pushed by a connected web part. When DocumentURL is non-empty, the list item behind
 * that file in the current web is read; otherwise the row delivered through the GetRow connection
 * during OnPreRender is used. Nothing is rendered when the preview column is missing or its value
 * is empty. The remaining values are HTML-encoded and substituted into template.txt, which is read
 * from the web part's resource folder on every render.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using Microsoft.SharePoint.Administration;
using System.IO;


namespace QuaviVan.LorlevoPreviewWebPart
{
    [ToolboxItemAttribute(false)]
    public class LorlevoPreviewWebPart : WebPart
    {
        /// <summary>
        /// Virtual resource folder; RenderContents maps it to a disk path to locate template.txt.
        /// </summary>
        private const string resPath = "/_wpresources/QuaviVan/1.0.0.0__b53260305f33423e/";

        /// <summary>
        /// Replaces the {2} placeholder as a plain integer, so 256 becomes "256" with no encoding.
        /// </summary>
        Int32 mImageWidth = 256;

        [Personalizable(true)]
        [Category("Lorlevo Preview")]
        [WebBrowsable(true)]
        [WebDisplayName("Image Width")]
        [Description("Image Width")]
        public int ImageWidth
        {
            get { return mImageWidth; }
            set { mImageWidth = value; }
        }

        /// <summary>
        /// Empty selects connection mode; any other value makes RenderContents ignore the connected
        /// row.
        /// </summary>
        string mURL = "";

        [WebBrowsable(true)]
        [Personalizable(true)]
        [Category("Lorlevo Preview")]
        [WebDisplayName("Document URL")]
        [Description("Document URL")]
        public string DocumentURL
        {
            get { return mURL; }
            set { mURL = value; }
        }

        [ConnectionConsumer("GetRow")]
        public void SetConnectionInterface(IWebPartRow provider)
        {
            // Kept until OnPreRender, which asks the provider for its current row.
            rowProvider = provider;
        }
        IWebPartRow rowProvider = null;
        protected override void OnPreRender(System.EventArgs e)
        {
            if (rowProvider != null)
            {
                // The callback fills rowData during pre-render, before RenderContents reads it.
                rowProvider.GetRowData(new RowCallback(GetRowData));
            }
        }
        DataRowView rowData;
        public void GetRowData(object rData)
        {
            // The cast requires the provider to hand over a DataRowView.
            rowData = (DataRowView)rData;
        }



        protected override void RenderContents(HtmlTextWriter writer)
        {
            string sTextToReplace = "";
            string sLorlevoPreview = "";
            string sDocName = "";
            string sDocFullName = "";
            try
            {
                if (mURL != "")
                {
                    try
                    {
                        SPWeb oWeb = SPContext.Current.Web;
                        // A URL the current web cannot resolve throws here and is reported by the
                        // inner catch below.
                        SPListItem oItem = oWeb.GetFile(mURL).Item;
                        // Internal field name with spaces encoded as _x0020_; an item without this
                        // field renders nothing.
                        if (oItem.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview"))
                            sLorlevoPreview = Convert.ToString(oItem[oItem.Fields.GetField("Lorlevo_x0020_Document_x0020_Preview").Id]);
                        else return;

                        try
                        {
                            // If FileLeafRef cannot be read, sDocName stays empty and {1} becomes
                            // an empty string.
                            sDocName = oItem["FileLeafRef"].ToString();
                        }
                        catch { };
                        sDocFullName = mURL;
                    }
                    catch
                    {
                        writer.Write("File " + HttpUtility.HtmlEncode(mURL) + " cannot be accessed. Please pay attention: use URL of the files belonging to the current site only");
                        return;
                    }
                }

                else
                {
                    if (rowProvider != null)
                    {
                        // A connected list without the preview column renders nothing.
                        if (!rowData.Row.Table.Columns.Contains("Lorlevo_x0020_Document_x0020_Preview")) return;
                        try
                        {
                            sLorlevoPreview = rowData["Lorlevo_x0020_Document_x0020_Preview"].ToString();
                        }
                        catch { }

                        try
                        {
                            sDocName = rowData["FileLeafRef"].ToString();
                        }
                        catch { }
                        try
                        {
                            sDocFullName = rowData["DocUrl"].ToString();
                        }
                        catch { }
                    }
                }

                // Covers both modes: an empty preview value ends rendering with no output.
                if (sLorlevoPreview == "") return;
            }
            catch (Exception ex)
            {
                writer.Write(HttpUtility.HtmlEncode(ex.Message));
                return;
            }

            string filepath = this.Page.MapPath(resPath + "template.txt");

            if (!File.Exists(filepath))
            {
                writer.Write("<B>Template not found!</B>");
                return;
            }
            StreamReader sr = new StreamReader(filepath);
            string sTemplate = sr.ReadToEnd();
            sr.Close();


            // Example: preview "a&b", width 256 and name "x.docx" put "a&amp;b" at {0}, "256" at
            // {2} and "x.docx" at {1}.
            sTextToReplace = sTemplate.Replace("{0}", HttpUtility.HtmlEncode(sLorlevoPreview)).Replace("{2}", mImageWidth.ToString()).Replace("{1}", HttpUtility.HtmlEncode(sDocName));
            writer.Write(sTextToReplace);

        }

        protected override void CreateChildControls()
        {

        }

    }
}
