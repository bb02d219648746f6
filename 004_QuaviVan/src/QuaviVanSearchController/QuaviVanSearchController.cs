/*
 * Gives page designers buttons that add or remove a document-preview link on Search Core Results
 * web parts on the same page. Enable adds a LorlevoPreview column to each part's
 * PropertiesToRetrieve and rewrites the srch-Icon div in its XSL: a marked preview block is
 * inserted and the old markup is kept inside a "Before Lorlevo Preview" comment. Disable uses
 * those markers to delete the block and restore the old markup, then drops the column. Both
 * handlers run with elevated privileges, save each edited part through the page's
 * SPWebPartManager, and show a result or exception message in the label.
 */
using System;
using System.ComponentModel;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.WebControls;
using System.Xml;
using System.Xml.XPath;
using Microsoft.SharePoint.WebPartPages;
using Microsoft.Office.Server.Search;
using Microsoft.Office.Server.Search.WebControls;
using WebPart = System.Web.UI.WebControls.WebParts.WebPart;

namespace QuaviVan.QuaviVanSearchController
{
    [ToolboxItemAttribute(false)]
    public class QuaviVanSearchController : WebPart
    {

        /// <summary>
        /// Reports the outcome of a button click; it is added in every display mode, the buttons
        /// only in design mode.
        /// </summary>
        protected Label lbl;
        protected Button btnEnable;
        protected Button btnDisable;
        #region override_properties 

        /// <summary>
        /// The getter always returns None and the setter ignores the value passed in.
        /// </summary>
        public override PartChromeType ChromeType
        {
            get { return PartChromeType.None; }
            set { base.ChromeType = PartChromeType.None; }
        }
        #endregion

        public QuaviVanSearchController()
        {
            lbl = new Label();
            // Fixed IDs let a postback be routed back to the matching Click handler.
            btnEnable = new Button(); btnEnable.ID = "btnEnable";
            btnEnable.Text = "Enable Preview";
            btnEnable.Click += new EventHandler(btnEnable_Click);
            btnDisable = new Button(); btnDisable.ID = "btnDisable";
            btnDisable.Text = "Disable Preview";
            btnDisable.Click += new EventHandler(btnDisable_Click);
            this.PreRender += new EventHandler(QuaviVanSearchController_PreRender);

        }

        void btnDisable_Click(object sender, EventArgs e)
        {
            // The removal runs inside the elevated delegate so the part's properties can be
            // changed and saved.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {

                RemoveConfigurationFromSearchWebPart();
            });

        }


        void RemoveConfigurationFromSearchWebPart()
        {
            try
            {
                CoreResultsWebPart crWebPart = null;
                // A manager that is not an SPWebPartManager yields null here, and the exception is
                // shown in the label.
                SPWebPartManager wPMan = WebPartManager.GetCurrentWebPartManager(this.Page) as SPWebPartManager;
                bool webPartFound=false;
                foreach (WebPart webPart in wPMan.WebParts)
                {
                    if (webPart is CoreResultsWebPart)
                    {
                        webPartFound = true;
                        crWebPart = webPart as CoreResultsWebPart;
                        XmlDocument sDoc = new System.Xml.XmlDocument();
                        sDoc.LoadXml(crWebPart.PropertiesToRetrieve);
                        XmlNode colNode = sDoc.SelectSingleNode("Columns");
                        // This is null when preview was never enabled on this part.
                        XmlNode previewColumnNode = colNode.SelectSingleNode("Column[@Name='LorlevoPreview']");
                        if (previewColumnNode != null)
                            colNode.RemoveChild(previewColumnNode);
                        // Written back even if no column was removed; location visualization is
                        // turned back on here.
                        crWebPart.PropertiesToRetrieve = sDoc.InnerXml;
                        crWebPart.UseLocationVisualization = true;
                        sDoc = new XmlDocument();
                        sDoc.LoadXml(crWebPart.Xsl);

                        string sXSLT = sDoc.InnerXml;
                        // Marker written by TryToConfigureSearchWebPart; a part without it keeps
                        // its XSL unchanged.
                        int pStart = sXSLT.IndexOf("<!-- Lorlevo Preview start -->");
                        if (pStart > 0)
                        {
                            int pPosition = sXSLT.IndexOf("<!-- Before Lorlevo Preview");
                            // Deletes from the start marker up to the "Before" marker, e.g. "A<!--
                            // Lorlevo Preview start -->P<!-- Lorlevo Preview end --><!-- Before
                            // Lorlevo Preview X -->B" becomes "A<!-- Before Lorlevo Preview X
                            // -->B".
                            sXSLT = sXSLT.Remove(pStart, pPosition - pStart);
                            // Found again because Remove shifted the text; once the opener is
                            // replaced, this index marks where the kept markup begins and the
                            // search for "-->" starts.
                            pPosition = sXSLT.IndexOf("<!-- Before Lorlevo Preview");
                            sXSLT = sXSLT.Replace("<!-- Before Lorlevo Preview", "");
                            // Removes the "-->" that closed the wrapping comment, so the original
                            // markup is active again. For example, "<!-- Before Lorlevo Preview X
                            // -->" becomes " X ".
                            int pPosStart = sXSLT.IndexOf("-->", pPosition);

                            sXSLT = sXSLT.Remove(pPosStart, 3);
                            // Setting InnerXml reparses the text, so output that is not
                            // well-formed throws and the message reaches the label.
                            sDoc.InnerXml = sXSLT;
                            crWebPart.Xsl = sDoc.InnerXml;
                        }
                        // Each changed part is saved separately, keyed by its StorageKey.
                        wPMan.SaveChanges(crWebPart.StorageKey);
                    }
                }

                if (!webPartFound) lbl.Text = "Web Part 'Search Core Results' was not found on this page"; else
                    lbl.Text = "Operation completed successfully";
                
            }
            catch (Exception ex)
            {
                lbl.Text = ex.Message;
            }
        }

        void btnEnable_Click(object sender, EventArgs e)
        {

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                TryToConfigureSearchWebPart();
            });

        }

        void QuaviVanSearchController_PreRender(object sender, EventArgs e)
        {

            // Registers the preview script include under the key wsPreviewScript.
            if (!this.Page.ClientScript.IsClientScriptBlockRegistered(this.GetType(), "wsPreviewScript"))
            {
                this.Page.ClientScript.RegisterClientScriptInclude(this.GetType(), "wsPreviewScript", "/_layouts/QuaviVan/scripts/checkjquery.js");

            }
        }

        protected override void CreateChildControls()
        {
            base.CreateChildControls();

            // Added before the design-mode check so messages show in any display mode.
            this.Controls.Add(lbl);
            lbl.Text = "";
            try
            {
                // This assumes the control resides in a web part page.
                SPWebPartManager spWebPartManager = WebPartManager.GetCurrentWebPartManager(Page) as SPWebPartManager;

                // Outside page design mode only the label is shown, so the buttons cannot be
                // clicked.
                if (!spWebPartManager.DisplayMode.AllowPageDesign) return;

                this.Controls.Add(btnEnable);
                this.Controls.Add(btnDisable);
            }
            catch
            { }

        }

        /// <summary>
        /// Adds a LorlevoPreview column to the properties each result part retrieves, and injects
        /// the preview link markup into its Result template.
        /// </summary>
        void TryToConfigureSearchWebPart()
        {
            try
            {
                CoreResultsWebPart crWebPart = null;
                SPWebPartManager wPMan = WebPartManager.GetCurrentWebPartManager(this.Page) as SPWebPartManager;
                bool webPartFound=false;
                foreach (WebPart webPart in wPMan.WebParts)
                {
                    if (webPart is CoreResultsWebPart)
                    {
                        webPartFound = true;
                        crWebPart = webPart as CoreResultsWebPart;
                        XmlDocument sDoc = new System.Xml.XmlDocument();
                        sDoc.LoadXml(crWebPart.PropertiesToRetrieve);
                        XmlNode colNode = sDoc.SelectSingleNode("Columns");
                        XmlNode previewColumnNode = colNode.SelectSingleNode("Column[@Name='LorlevoPreview']");
                        // A part that already has the column is skipped, so a second Enable does
                        // not nest the markup again; it still counts as found.
                        if (previewColumnNode != null) continue;
                        // Location visualization is switched off while the preview markup is
                        // active; Disable switches it back on.
                        crWebPart.UseLocationVisualization = false;
                        previewColumnNode = sDoc.CreateElement("Column");
                        colNode.AppendChild(previewColumnNode);
                        XmlAttribute nameAttr = sDoc.CreateAttribute("Name");
                        nameAttr.InnerText = "LorlevoPreview";
                        previewColumnNode.Attributes.Append(nameAttr);
                        // Only the part object changes here; the change is stored by SaveChanges
                        // below together with the XSL edit.
                        crWebPart.PropertiesToRetrieve = sDoc.InnerXml;
                        sDoc = new XmlDocument();
                        sDoc.LoadXml(crWebPart.Xsl);
                        XmlNamespaceManager namespaceMgr = new XmlNamespaceManager(sDoc.NameTable);
                        // The xsl prefix must be mapped before XPath can match the stylesheet's
                        // namespaced elements.
                        namespaceMgr.AddNamespace("xsl", "http://www.w3.org/1999/XSL/Transform");
                        XmlNode resultTemplateNode = sDoc.SelectSingleNode("xsl:stylesheet/xsl:template[@match='Result']", namespaceMgr);
                        // The leading "//" searches the whole document; div has no prefix, so it
                        // matches only divs outside any namespace.
                        XmlNode tNode = resultTemplateNode.SelectSingleNode("//div[@class='srch-Icon']", namespaceMgr);

                        // The inserted block shows the result's image and, when lorlevopreview is
                        // non-empty, a link with class wspreviewbox to that value, otherwise a
                        // blank image; the old div contents follow inside the trailing comment.
                        string sTextToReplace = @"

          <!-- Lorlevo Preview start -->
          <div style=""float:left"">
          <table>
            <tr>
              <td>
                <img src=""{imageurl}"" border=""0"" alt=""{imageurl/@imageurldescription}"" />
              </td>
            </tr>
            <tr>
              <td>
                <xsl:variable name=""wspreview"" select=""lorlevopreview""/>
                <xsl:choose>
                  <xsl:when test=""$wspreview = ''"">
                    <img border=""0"" src=""/_layouts/images/blank16.gif""/>
                  </xsl:when>
                  <xsl:otherwise>
                    <a href=""{$wspreview}"" class=""wspreviewbox"">
                      <img border=""0"" src=""/_layouts/images/QuaviVan/view.png""/>
                    </a>
                  </xsl:otherwise>

                </xsl:choose>
              </td>
            </tr>
          </table>
          </div>
          <!-- Lorlevo Preview end -->
          <!-- Before Lorlevo Preview " + tNode.InnerXml +" -->";
                        // The fragment is parsed within the stylesheet, so its xsl: elements
                        // resolve to the namespace declared there.
                        tNode.InnerXml = sTextToReplace;
                        crWebPart.Xsl = sDoc.InnerXml;
                        // The new column and the new XSL are stored together for this part.
                        wPMan.SaveChanges(crWebPart.StorageKey);
                    }
                }

                if (!webPartFound) lbl.Text = "Web Part 'Search Core Results' was not found on this page"; else
                    lbl.Text = "Operation completed successfully";
            }
            catch (Exception ex)
            {
                lbl.Text = ex.Message;
            }

        }

    }
}
