/*
 * Settings page for preview image generation that works only on a site collection's root web and
 * keeps its values in one item of a hidden configuration list there. Page_Load always rebuilds the
 * grouped checkbox list of file extensions through FillFormats. On the first request it then fills
 * the form from the saved item, or from PreviewImageSettings defaults. After the three custom
 * validators pass, bSave_Click creates the list or adds any missing columns, then writes every
 * form value back as text to the first item. SharePoint access in both directions runs inside
 * RunWithElevatedPrivileges on a newly opened SPSite.
 */
using System;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Navigation;
using Microsoft.SharePoint.WebControls;
using System.Collections.Generic;

namespace QuaviVan.ControlTemplates.QuaviVan
{
    public partial class ucConfig : UserControl
    {
        /// <summary>
        /// Created as a field on each request. FillFormats fills it with groups and adds it to
        /// tdFormats, and this happens before Page_Load pushes saved extensions into it and before
        /// bSave_Click reads the selection back.
        /// </summary>
        protected GroupedCheckboxList cbList = new GroupedCheckboxList();
        protected void Page_Load(object sender, EventArgs e)
        {
            

            #region UI_Changes
            lblVersion.Text = "4.0.0";
            lblSuccess.Visible = false;
            // On any subweb the whole form is hidden and only lblTopLevel is shown, because the
            // settings are read from and written to the root web.
            if (!SPContext.Current.Web.IsRootWeb)
            {
                tblMain.Visible = false;
                lblTopLevel.Visible = true;
            }
            else
            {
                // Runs on postbacks too, so the dynamically built checkbox list is put back in the
                // control tree on every request. It runs before the saved item is read, so the
                // groups already exist when SetSelectedExtensions is called.
                FillFormats();
                // Values are loaded only on the first request; on postback the text boxes keep
                // what the user posted.
                if (!Page.IsPostBack)
                {
                    // The SPSite is reopened from the context site's ID inside the elevated block,
                    // so objects opened from it run under the elevated account rather than the
                    // current user's.
                    SPSecurity.RunWithElevatedPrivileges(() =>
                    {
                        using (SPSite currentSite = new SPSite(SPContext.Current.Site.ID))
                        {
                            using (SPWeb topWeb = currentSite.RootWeb)
                            {
                                SPList list = topWeb.Lists.TryGetList(SystemListNames.cn_ConfigList);
                                // A missing list or an empty one shows the built-in defaults: 1200
                                // for size, 100 for quality and 5 for pages.
                                if (list == null || list.ItemCount == 0)
                                {
                                    tbSize.Text = PreviewImageSettings.cn_maxImageSide.ToString();
                                    tbQuality.Text = PreviewImageSettings.cn_ImageQuality.ToString();
                                    tbPagesCount.Text = PreviewImageSettings.cn_Pages.ToString();
                                }
                                else
                                {
                                    // The Title column stores the image size; its ID is looked up
                                    // by internal name.
                                    Guid TitleFieldID = list.Fields.GetFieldByInternalName("Title").Id;
                                    // Only the first item holds settings, and bSave_Click writes
                                    // to this same item.
                                    SPListItem item = list.Items[0];
                                    // A null Title, Quality or Pages value throws on ToString and
                                    // jumps to the catch, which restores default size and quality;
                                    // the optional settings after that point are then not read.
                                    try
                                    {
                                        tbSize.Text = item[TitleFieldID].ToString();
                                        tbQuality.Text = item["Quality"].ToString();
                                        tbPagesCount.Text = item["Pages"].ToString();
                                        // A stored page count that is an empty string falls back
                                        // to 5.
                                        if (tbPagesCount.Text == "") tbPagesCount.Text = PreviewImageSettings.cn_Pages.ToString();

                                        // Each optional column is checked with ContainsField first
                                        // because the list may not have it. The extensions are
                                        // stored as one ';'-joined string, so '.docx;.pdf' becomes
                                        // the two entries '.docx' and '.pdf', which are marked
                                        // selected in cbList.
                                        if (item.Fields.ContainsField("PreviewIntegration") && item["PreviewIntegration"] != null && !String.IsNullOrEmpty(item["PreviewIntegration"].ToString()))
                                        {
                                            cbList.SetSelectedExtensions(item["PreviewIntegration"].ToString().Split(';'));
                                        }
                                        // Only the exact text '1' checks the box; '0', null or a
                                        // missing column leave it as the markup sets it.
                                        if (item.Fields.ContainsField("SelectedFormatsOnly") && item["SelectedFormatsOnly"] != null && item["SelectedFormatsOnly"].ToString() == "1")
                                        {
                                            cbSelectedFormatsOnly.Checked = true;
                                        }
                                        // This is the reverse of the rule above: only an exact '0'
                                        // unchecks stickers, and any other value keeps the markup
                                        // state.
                                        if (item.Fields.ContainsField("Stickers") && item["Stickers"] != null && item["Stickers"].ToString() == "0")
                                        {
                                            cbStickers.Checked = false;
                                        }
                                        // A null ServerURL leaves the text box unchanged; an empty
                                        // string is copied as it is.
                                        if (item.Fields.ContainsField("ServerURL") && item["ServerURL"] != null)
                                        {
                                            tbURLPrefix.Text = item["ServerURL"].ToString();
                                        }
                                    }
                                    catch
                                    {
                                        // tbPagesCount is not reset here, so it keeps either the
                                        // value already assigned or the markup value.
                                        tbSize.Text = PreviewImageSettings.cn_maxImageSide.ToString();
                                        tbQuality.Text = PreviewImageSettings.cn_ImageQuality.ToString();
                                    }
                                }
                            }
                        }
                    });
                }
            }
            #endregion
        }
        /// <summary>
        /// Builds eleven extension groups in a fixed display order: Word, Excel, PowerPoint, Email,
        /// Adobe, text, web pages, InfoPath, CAD, Visio and images. It then adds cbList to
        /// tdFormats. Each block has its own scope so that glItems and ciFormat can be declared
        /// again. On the first request every extension starts checked; on postback each group gets
        /// an empty item list.
        /// </summary>
        private void FillFormats()
        {
            {
                List<CheckItem> glItems = new List<CheckItem>();
                if (!IsPostBack)
                {
                    CheckItem ciFormat = new CheckItem();
                    ciFormat.Caption = ".docx";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".doc";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".docm";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".dotx";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".dot";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".rtf";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".mht";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".mhtml";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                }
                // AddGroup is called on postback too, with an empty list, so the groups are
                // registered in the same order on every request. Captions are HTML passed to the
                // control.
                cbList.AddGroup("<u>Microsoft Word</u>", glItems);
            }

            {
                List<CheckItem> glItems = new List<CheckItem>();
                if (!IsPostBack)
                {
                    CheckItem ciFormat = new CheckItem();
                    ciFormat.Caption = ".xlsx";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".xlsm";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".xltx";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".xltm";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".xls";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".csv";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                }
                cbList.AddGroup("<u>Microsoft Excel</u>", glItems);
            }

            {
                List<CheckItem> glItems = new List<CheckItem>();
                if (!IsPostBack)
                {
                    CheckItem ciFormat = new CheckItem();
                    ciFormat.Caption = ".pptx";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".pptm";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                }
                cbList.AddGroup("<u>Microsoft PowerPoint</u>", glItems);
            }

            {
                List<CheckItem> glItems = new List<CheckItem>();
                if (!IsPostBack)
                {
                    CheckItem ciFormat = new CheckItem();
                    ciFormat.Caption = ".eml";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".msg";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                }
                cbList.AddGroup("<u>Email</u>", glItems);
            }


            {
                List<CheckItem> glItems = new List<CheckItem>();
                if (!IsPostBack)
                {
                    CheckItem ciFormat = new CheckItem();
                    ciFormat.Caption = ".pdf";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".eps";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".ai";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                }
                cbList.AddGroup("<u>" + "Adobe" + "</u>", glItems);
            }
            {
                List<CheckItem> glItems = new List<CheckItem>();
                if (!IsPostBack)
                {
                    CheckItem ciFormat = new CheckItem();
                    ciFormat.Caption = ".txt";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                }
                cbList.AddGroup("<u>" + "Text files" + "</u>", glItems);
            }
            {
                List<CheckItem> glItems = new List<CheckItem>();
                if (!IsPostBack)
                {
                    CheckItem ciFormat = new CheckItem();
                    ciFormat.Caption = ".aspx";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".asp";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".html";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".htm";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                }
                // The red asterisk is part of the caption HTML; the CAD and Visio groups below use
                // two and three asterisks.
                cbList.AddGroup("<u>" + "Web Pages" + "</u>&nbsp;<font color='red'>*</font>", glItems);
            }

            {
                List<CheckItem> glItems = new List<CheckItem>();
                if (!IsPostBack)
                {
                    CheckItem ciFormat = new CheckItem();
                    ciFormat.Caption = ".xml";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                }
                cbList.AddGroup("<u>" + "InfoPath web-enabled forms" + "</u>&nbsp;<font color='red'>*</font>", glItems);
            }


            {
                List<CheckItem> glItems = new List<CheckItem>();
                if (!IsPostBack)
                {
                    CheckItem ciFormat = new CheckItem();
                    ciFormat.Caption = ".dwg";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".dxf";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                }
                cbList.AddGroup("<u>" + "CAD files" + "</u>&nbsp;<font color='red'>**</font>", glItems);
            }

            {
                List<CheckItem> glItems = new List<CheckItem>();
                if (!IsPostBack)
                {
                    CheckItem ciFormat = new CheckItem();
                    ciFormat.Caption = ".vsd";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".vdx";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".vss";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".vst";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".vtx";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".vsx";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                }
                cbList.AddGroup("<u>" + "Microsoft Visio" + "</u>&nbsp;<font color='red'>***</font>", glItems);
            }

            {
                List<CheckItem> glItems = new List<CheckItem>();
                if (!IsPostBack)
                {
                    CheckItem ciFormat = new CheckItem();
                    ciFormat.Caption = ".bmp";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".emf";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".exif";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".gif";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".ico";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".jpg";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".jpeg";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".png";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".tif";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".tiff";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);

                    ciFormat = new CheckItem();
                    ciFormat.Caption = ".wmf";
                    ciFormat.Checked = true;
                    glItems.Add(ciFormat);
                }
                cbList.AddGroup("<u>Image files</u>", glItems);
            }

            // Page_Load calls this on every request, so cbList is in the tree whenever posted
            // values are processed and whenever bSave_Click reads the selection.
            tdFormats.Controls.Add(cbList);
        }

        /// <summary>
        /// Returns at once unless every validator passed. Otherwise it writes the form into the
        /// first item of the root web's configuration list, creating the list or its columns when
        /// they are absent, and then shows lblSuccess.
        /// </summary>
        protected void bSave_Click(object sender, EventArgs e)
        {
            if (!Page.IsValid) return;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                using (SPSite currentSite = new SPSite(SPContext.Current.Site.ID))
                {
                    using (SPWeb topWeb = currentSite.RootWeb)
                    {
                        topWeb.AllowUnsafeUpdates = true;
                        SPList list = topWeb.Lists.TryGetList(SystemListNames.cn_ConfigList);
                        // A new list is a hidden generic list with six extra text columns; every
                        // setting, including the two flags, is stored as text.
                        if (list == null)
                        {  // create configuration list
                            Guid listGuid = topWeb.Lists.Add(SystemListNames.cn_ConfigList, SystemListNames.cn_ConfigList, SPListTemplateType.GenericList);
                            list = topWeb.Lists[listGuid];
                            list.Hidden = true;
                            SPFieldText sptFieldText = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "Quality");
                            list.Fields.Add(sptFieldText);

                            sptFieldText = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "Pages");
                            list.Fields.Add(sptFieldText);

                            sptFieldText = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "PreviewIntegration");
                            list.Fields.Add(sptFieldText);

                            sptFieldText = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "SelectedFormatsOnly");
                            list.Fields.Add(sptFieldText);

                            sptFieldText = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "Stickers");
                            list.Fields.Add(sptFieldText);

                            sptFieldText = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "ServerURL");
                            list.Fields.Add(sptFieldText);

                            list.Update();
                            // The list is fetched again after Update, so the item code below works
                            // with a list object taken after the columns were added.
                            list = topWeb.Lists[listGuid];
                        }
                        else
                        {
                            // An existing list gets any of these four optional columns it lacks.
                            // Each add is wrapped separately, so one failure does not stop the
                            // others. Quality and Pages are not checked here.
                            if (!list.Fields.ContainsField("PreviewIntegration"))
                            {
                                try
                                {
                                    list.Fields.Add("PreviewIntegration", SPFieldType.Text, false);
                                    list.Update();
                                }
                                catch { }
                            }
                            if (!list.Fields.ContainsField("ServerURL"))
                            {
                                try
                                {
                                    list.Fields.Add("ServerURL", SPFieldType.Text, false);
                                    list.Update();
                                }
                                catch { }
                            }
                            if (!list.Fields.ContainsField("SelectedFormatsOnly"))
                            {
                                try
                                {
                                    list.Fields.Add("SelectedFormatsOnly", SPFieldType.Text, false);
                                    list.Update();
                                }
                                catch { }
                            }
                            if (!list.Fields.ContainsField("Stickers"))
                            {
                                try
                                {
                                    list.Fields.Add("Stickers", SPFieldType.Text, false);
                                    list.Update();
                                }
                                catch { }
                            }
                        }


                        SPListItem item;
                        // The first item is reused, so repeated saves overwrite one row instead of
                        // adding rows.
                        if (list.ItemCount == 0)
                        {
                            item = list.Items.Add();
                        }
                        else item = list.Items[0];
                        // Event firing is turned off around the write and turned back on in
                        // finally, even when a field assignment or Update throws.
                        EventFiringHandler eventFiringHandler = new EventFiringHandler();
                        eventFiringHandler.DisableHandleEventFiring();
                        try
                        {
                            Guid TitleFieldID = list.Fields.GetFieldByInternalName("Title").Id;
                            // The values are written as entered. The validators have already
                            // required a size from 400 to 1200, a quality from 1 to 100 and a page
                            // count that parses as an integer.
                            item[TitleFieldID] = tbSize.Text;
                            item["Quality"] = tbQuality.Text;
                            item["Pages"] = tbPagesCount.Text;

                            // Stored as cbList returns it; Page_Load reads it back by splitting on
                            // ';'.
                            item["PreviewIntegration"] = cbList.SelectedItems();
                            // The flags are saved as '1' or '0', matching the exact-text checks in
                            // Page_Load.
                            if (cbSelectedFormatsOnly.Checked) item["SelectedFormatsOnly"] = "1"; else item["SelectedFormatsOnly"] = "0";
                            if (cbStickers.Checked) item["Stickers"] = "1"; else item["Stickers"] = "0";
                            // Only the server URL is trimmed before it is saved.
                            item["ServerURL"] = tbURLPrefix.Text.Trim();

                            item.Update();
                        }
                        finally
                        {
                            eventFiringHandler.EnableHandleEventFiring();
                        }
                    }
                }
            });
            // Reached only if the elevated block did not throw; an exception propagates and the
            // label stays hidden.
            lblSuccess.Visible = true;
        }
        /// <summary>
        /// Accepts only an integer from 400 through cn_maxImageSide (1200). For example, '350' and
        /// '1500' fail and '800' passes, and text that int.Parse rejects, such as '8x0' or an empty
        /// box, fails through the catch.
        /// </summary>
        protected void CustomValidator1_ServerValidate(object source, ServerValidateEventArgs args)
        {// 400 <= Image size <= 1200
            try
            {
                int sd = int.Parse(tbSize.Text);
                args.IsValid = ((sd >= 400) && (sd <= PreviewImageSettings.cn_maxImageSide));
            }
            catch
            {
                args.IsValid = false;
            }
        }
        /// <summary>
        /// For example, '0' and '101' fail and '75' passes; input that cannot be parsed fails
        /// through the catch.
        /// </summary>
        protected void CustomValidator2_ServerValidate(object source, ServerValidateEventArgs args)
        {// 1 <= Image quality <= 100
            try
            {
                int sd = int.Parse(tbQuality.Text);
                args.IsValid = ((sd >= 1) && (sd <= 100));
            }
            catch
            {
                args.IsValid = false;
            }
        }
        /// <summary>
        /// Only a value that cannot be parsed marks the args invalid. Any integer, including 0 or a
        /// negative number, keeps the validity the args arrived with.
        /// </summary>
        protected void CustomValidator3_ServerValidate(object source, ServerValidateEventArgs args)
        {// Pages to be shown
            try
            {
                int.Parse(tbPagesCount.Text);
            }
            catch
            {
                args.IsValid = false;
            }
        }
    }
}
