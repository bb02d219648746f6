/*
 * Turns a search result's file URL, given as src, into a redirect to that file's preview frame. It
 * opens the site and web from the URL as the calling user and reads the preview URL stored on the
 * item. That URL is made absolute against the scheme and host of src, sz is appended, and
 * preview.aspx is switched to previewframe.aspx. A missing src, file or field value, or any
 * exception, redirects to previewframe.aspx with no parameters, which that page shows as a blank
 * image.
 */
using System;
using System.IO;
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
    public class searchpreview : Microsoft.SharePoint.WebControls.LayoutsPageBase
    {
        protected void Page_Load(object sender, EventArgs e)
        {
            // A fresh ID per request tags every log line from the same request.
            String requestIdforLog = Guid.NewGuid().ToString();
            LocalWriteToLog(1, requestIdforLog + " searchpreview. PageLoad. Start", true);

            if (String.IsNullOrEmpty(Request.QueryString["src"]))
            {
                LocalWriteToLog(1, requestIdforLog + " searchpreview. src is empty. Redirecting", true);
                LorlevoURLRedirect.Redirect(this.Page, "previewframe.aspx");
            }
            else
            {
                String sFileURL = Request.QueryString["src"];
                LocalWriteToLog(1, requestIdforLog + " searchpreview. src=" + sFileURL, true);

                String sURL = "";
                try
                {
                    // Read as the current user, so that item permissions hold
                    {
                        LocalWriteToLog(1, requestIdforLog + " searchpreview. Open site", true);
                        // Open site
                        using (SPSite site = new SPSite(sFileURL))
                        {
                            LocalWriteToLog(1, requestIdforLog + " searchpreview. Open web", true);
                            // Open web
                            using (SPWeb web = site.OpenWeb())
                            {
                                LocalWriteToLog(1, requestIdforLog + " searchpreview. Request file", true);
                                // Load file

                                // Use of try ... catch due to possible exception
                                SPFile spFile = null;
                                try
                                {
                                    // The cast throws when the URL names a folder, and lookup can
                                    // throw for a bad path. Both cases leave spFile null.
                                    spFile = (SPFile)web.GetFileOrFolderObject(sFileURL);
                                }
                                catch
                                {
                                }

                                // Check file existance
                                if ((spFile != null)&&(spFile.Exists))
                                {
                                    LocalWriteToLog(1, requestIdforLog + " searchpreview. File received", true);
                                    SPItem oItem = spFile.Item;
                                    // This is the field's internal name, where "_x0020_" encodes a
                                    // space.
                                    if ((oItem != null) && (oItem.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview")))
                                    {
                                        if ((oItem["Lorlevo_x0020_Document_x0020_Preview"] != null) && (oItem["Lorlevo_x0020_Document_x0020_Preview"].ToString() != ""))
                                        {
                                            sURL = oItem["Lorlevo_x0020_Document_x0020_Preview"].ToString();
                                        }
                                    }                                
                                }
                                else
                                {
                                    LocalWriteToLog(1, requestIdforLog + " searchpreview. File not found", true);
                            }
                            }
                        }
                    }


                    LocalWriteToLog(1, requestIdforLog + " searchpreview. Preview URL: " + sURL, true);

                    if (sURL == "")
                    {
                        LorlevoURLRedirect.Redirect(this.Page, "previewframe.aspx");
                        return;
                    }

                    String sCurURL = "";

                    Int32 i = sFileURL.IndexOf("/", 9);
                    if (i > 0)
                        sCurURL = sFileURL.Substring(0, i);

                    // Joins host and path with exactly one slash when the stored URL is relative
                    // without a leading slash. A leading slash is kept as is.
                    if ((!sCurURL.EndsWith("/"))&&(!sURL.StartsWith("/")))
                        sURL = sCurURL + "/" + sURL;
                    else
                        sURL = sCurURL + sURL;


                    // sz is appended with "&", so the stored preview URL must already carry a
                    // query string.
                    if (!String.IsNullOrEmpty(Request.QueryString["sz"]))
                        sURL = sURL + "&sz=" + Request.QueryString["sz"];

                    sURL = sURL.Replace("preview.aspx", "previewframe.aspx");
                    LocalWriteToLog(1, requestIdforLog + " searchpreview. Response redirect to : " + sURL, true);
                    LorlevoURLRedirect.Redirect(this.Page, sURL);
                }
                catch (Exception ex)
                {
                    LocalWriteToLog(1, requestIdforLog + " searchpreview. Global exception: " + ex.Message, true);
                    LorlevoURLRedirect.Redirect(this.Page, "previewframe.aspx");
                }
            }
        }

        private void LocalWriteToLog(int iLogLevel, String sInfo, Boolean bError)
        {
            // log is not used anymore
        }


    }
}
