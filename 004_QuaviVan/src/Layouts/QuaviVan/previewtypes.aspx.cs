/*
 * Returns, as a plain-text response, a semicolon-separated list of file extensions that can be
 * previewed. The built-in list applies unless the first item of the root web's configuration list
 * has a non-empty PreviewIntegration value, which then replaces it with dots removed. Anonymous
 * callers are admitted only when the current web allows anonymous access.
 */
using System;
using System.IO;
using System.Configuration;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;


namespace QuaviVan.Layouts.QuaviVan
{
    public class previewtypes : Microsoft.SharePoint.WebControls.UnsecuredLayoutsPageBase
    {
        protected override Boolean AllowAnonymousAccess
        {
            get
            {
                return this.CheckWebAnonymousAccess();
            }
        }

        private Boolean CheckWebAnonymousAccess()
        {
            Guid spSiteID = SPContext.Current.Site.ID;
            Guid spWebID = SPContext.Current.Web.ID;

            Boolean bResult = false;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // Open site
                using (SPSite spSite = new SPSite(spSiteID))
                {
                    // Open web and save AllowAnonymousAccess flag
                    using (SPWeb spWeb = spSite.OpenWeb(spWebID))
                    {
                        bResult = spWeb.AllowAnonymousAccess;
                    }
                }
            });

            return bResult;
        }


        protected void Page_Load(object sender, EventArgs e)
        {
            // Clearing the buffer keeps any page output out of the body, so only the list is sent.
            // Response.End stops the rest of the page lifecycle.
            Response.Clear();
            Response.ContentType = "text/plain";
            StreamWriter sw = new StreamWriter(Response.OutputStream);

            //Write response
            String strResult = GetExtensions();
            sw.Write(strResult);

            //Flush and close writer and finish request
            sw.Flush();
            sw.Close();

            Response.Flush();
            Response.End();
        }

        private String GetExtensions()
        {
            String supportedExtensions = "docx;docm;dot;mht;doc;dotx;rtf;mhtml;xlsx;xltx;xls;xlsm;xltm;csv;pptx;pptm;eml;msg;pdf;eps;ai;txt;aspx;html;asp;htm;xml;dwg;dxf;vsd;vss;vtx;vdx;vst;vsx;bmp;exif;ico;jpeg;tif;wmf;emf;gif;jpg;png;tiff";

            // The ID is taken from the request context before elevation; the site is reopened from
            // it inside the delegate.
            Guid spSiteID = SPContext.Current.Site.ID;

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                // Open site
                using (SPSite spSite = new SPSite(spSiteID))
                {
                    // Open root web and read the configured extensions
                    using (SPWeb spWeb = spSite.RootWeb)
                    {
                        SPList oListConfig = spWeb.Lists.TryGetList("Lorlevo Preview Configuration");
                        if ((oListConfig != null) && (oListConfig.ItemCount > 0))
                        {
                            if (oListConfig.Fields.ContainsField("PreviewIntegration"))
                            {
                                try
                                {
                                    // Dots are stripped, e.g. ".pdf;.docx" becomes "pdf;docx". A
                                    // null value throws in ToString and is caught, keeping the
                                    // default list.
                                    String sLorlevoExtensions = oListConfig.Items[0]["PreviewIntegration"].ToString().Replace(".", "");
                                    if (sLorlevoExtensions != "")
                                        supportedExtensions = sLorlevoExtensions;
                                }
                                catch
                                { }
                            }
                        }
                    }
                }
            });

            return supportedExtensions;
        }
    }
}
