/*
 * Serves the frame page that shows a document preview. On first load it reads the site, web and
 * document GUIDs from the query string. When the site is not the current one, it either finds a
 * relocated web or redirects. It then fills the hidden fields that the page's script reads: image
 * URL, page count, editability, notes, current user and language. The three GUIDs go into
 * ViewState, and the note buttons' postback handlers read them from there rather than from the
 * query string. On most failures the page falls back to a blank image and removes the preview
 * div's class, so no preview styling is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using System.Xml.XPath;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;
using System.Web.UI.HtmlControls;
using System.Net.Mime;
using System.ServiceModel.Syndication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Office.Word.Server.Conversions;
using System.Drawing;




namespace QuaviVan.Layouts.QuaviVan
{
	public class previewframe : Microsoft.SharePoint.WebControls.UnsecuredLayoutsPageBase
	{
        /// <summary>
        /// Server controls bound from the page markup. The hidden inputs carry values between the
        /// server and the page: tbNote holds the serialized notes in both directions, and
        /// tbEditable is "1" only when stickers may be edited.
        /// </summary>
        protected System.Web.UI.HtmlControls.HtmlForm form1;
        protected System.Web.UI.WebControls.Button btnCreateNote;
        protected System.Web.UI.WebControls.Button btnDeleteNote;
        protected System.Web.UI.HtmlControls.HtmlGenericControl previewDiv;
        protected System.Web.UI.HtmlControls.HtmlImage previewImage;
        protected System.Web.UI.HtmlControls.HtmlInputHidden tbPages;
        protected System.Web.UI.HtmlControls.HtmlInputHidden tbCurrentPage;
        protected System.Web.UI.HtmlControls.HtmlInputHidden tbImageURL;
        protected System.Web.UI.HtmlControls.HtmlInputHidden tbNote;
        protected System.Web.UI.HtmlControls.HtmlInputHidden tbNoteAuthor;
        protected System.Web.UI.HtmlControls.HtmlInputHidden tbCurrentUser;
        protected System.Web.UI.HtmlControls.HtmlInputHidden tbEditable;
        protected System.Web.UI.HtmlControls.HtmlInputHidden tbError;
        protected System.Web.UI.HtmlControls.HtmlInputHidden tbLang;
        protected System.Web.UI.HtmlControls.HtmlGenericControl divDocName;
        protected System.Web.UI.HtmlControls.HtmlGenericControl divInnerDocName;

        /// <summary>
        /// Defaults are English and left-to-right. SetLanguage overwrites them for one language ID,
        /// and it does so again on every postback from the value in ViewState.
        /// </summary>
        protected string prevImage = "../images/QuaviVan/prev.png";
        protected string nextImage = "../images/QuaviVan/next.png";
        protected string captionPrevPage = "Previous page";
        protected string captionNextPage = "Next page";
        protected string captionPage = "Preview page";
        protected string captionFrom = "from";
        protected string captionAddSticker = "Add Sticker";


        /// <summary>
        /// Anonymous callers get in only when the current web's own AllowAnonymousAccess flag is
        /// set.
        /// </summary>
        protected override Boolean AllowAnonymousAccess
        {
            get
            {
                return this.CheckWebAnonymousAccess();
            }
        }

        private Boolean CheckWebAnonymousAccess()
        {
            // The IDs are captured from the request context first. Inside the elevated delegate,
            // only objects built from plain IDs run under the elevated account.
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

        private void LocalWriteToLog(int iLogLevel, String sInfo, Boolean bError)
        {
            // log is not used anymore
        }

        /// <summary>
        /// Maps a site/web pair that is not in the current site collection onto it. If the original
        /// web still opens and exists, the method returns false and leaves the IDs unchanged.
        /// Otherwise it looks up the old web ID in a list on the current root web and opens the
        /// recorded WebURL inside the current site. On success it returns true, with siteID set to
        /// the current site's ID and webID set to the opened web's ID. A missing list, missing
        /// record or unopenable URL returns false.
        /// </summary>
        private Boolean CheckSiteWebIDs( ref Guid siteID, ref Guid webID )
        {
            LocalWriteToLog(1, "CheckSiteWebIDs. Start", true);
            Guid spOldSiteID = siteID;
            Guid spOldWebID = webID;
            LocalWriteToLog(1, "CheckSiteWebIDs. received web id: " + webID.ToString(), true);
            Boolean bSiteExists = true;
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                LocalWriteToLog(1, "CheckSiteWebIDs. trying to open old site", true);
                // Check as admin an old web
                try
                {
                    // Open site
                    using (SPSite spSite = new SPSite(spOldSiteID))
                    {
                        // Open web and check it's existance
                        using (SPWeb spWeb = spSite.OpenWeb(spOldWebID))
                        {
                            // Opening a deleted site or web throws, so the catch treats that case
                            // as "does not exist", the same as Exists being false.
                            bSiteExists = spWeb.Exists;
                        }
                    }
                    LocalWriteToLog(1, "CheckSiteWebIDs. old site exists", true);
                }
                catch
                {
                    bSiteExists = false;
                    LocalWriteToLog(1, "CheckSiteWebIDs. old site doesnot exists", true);
                }
            });
            // The web is still where the IDs point, so there is nothing to relocate. The caller
            // treats this false the same as "not found" and redirects to the original location.
            if (bSiteExists)
                return false;

            Guid spSiteID = SPContext.Current.Site.ID;

            Boolean bFound = false;

            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite spSite = new SPSite(spSiteID))
                {
                    using (SPWeb spWeb = spSite.RootWeb)
                    {
                        LocalWriteToLog(1, "CheckSiteWebIDs. Looking for Webs List", true);
                        SPList oList = spWeb.Lists.TryGetList("Lorlevo Webs List");
                        if (oList != null)
                        {
                            LocalWriteToLog(1, "CheckSiteWebIDs. Webs List found", true);
                            SPQuery oQuery = new SPQuery();
                            // The match is made on the text of Guid.ToString(), which is lowercase
                            // and hyphenated. The WebID values stored in the list must be in the
                            // same form.
                            oQuery.Query = "<Where><Eq><FieldRef Name=\"WebID\" /><Value Type=\"Text\">" + spOldWebID.ToString() + "</Value></Eq></Where>";
                            LocalWriteToLog(1, "CheckSiteWebIDs. Querying Webs List: " + oQuery.Query, true);
                            SPListItemCollection items = oList.GetItems(oQuery);
                            if (items.Count > 0)
                            {
                                LocalWriteToLog(1, "CheckSiteWebIDs. Web record found", true);
                                // Only the first matching record is used, even if several rows
                                // share the WebID.
                                SPListItem item = items[0];
                                try
                                {
                                    LocalWriteToLog(1, "CheckSiteWebIDs. Trying to open web by URL: " + item["WebURL"].ToString(), true);
                                    // try to get New web by URL
                                    using (SPWeb spAltWeb = spSite.OpenWeb(item["WebURL"].ToString()))
                                    {
                                        spOldWebID = spAltWeb.ID;
                                        bFound = true;
                                    }
                                    LocalWriteToLog(1, "CheckSiteWebIDs. Web Opened successfully", true);
                                }
                                catch
                                {
                                }
                                spOldSiteID = new Guid(item["SiteID"].ToString());
                            }
                        }
                    }
                }

            });

            if (bFound)
            {
                LocalWriteToLog(1, "CheckSiteWebIDs. New Web Found. ID: " + spOldWebID.ToString(), true);
                // The site ID reported back is the current site's ID, not the SiteID stored on the
                // record.
                siteID = spSiteID;
                webID = spOldWebID;
                return true;
            }else
            {
                LocalWriteToLog(1, "CheckSiteWebIDs. New Web not found.", true);
                return false;
            }
        }

        /// <summary>
        /// Builds the address of this same page under the web named by the IDs. For example, a web
        /// URL ending in "/sites/a" becomes
        /// "/sites/a/_layouts/15/QuaviVan/previewframe.aspx?ID=...&amp;WebID=...&amp;SiteID=...".
        /// Only these three parameters are carried over; callers append onlineimage themselves.
        /// This runs as the calling user and throws if a string is not a GUID or the site or web
        /// cannot be opened, so both callers wrap it in try/catch.
        /// </summary>
        private String GetRedirectURL(String siteID, String webID, String itemID)
        {
            String sURL = "";
            using (SPSite spSite = new SPSite(new Guid(siteID)))
            {
                using (SPWeb spWeb = spSite.OpenWeb(new Guid(webID)))
                {
                    sURL = spWeb.Url;
                    if (!sURL.EndsWith("/"))
                        sURL += "/";
                    sURL = sURL + "_layouts/15/QuaviVan/previewframe.aspx?ID=" + itemID + "&WebID=" + webID + "&SiteID=" + siteID;
                    
                }
            }
            return sURL;
        }
        /// <summary>
        /// Stickers are on unless the first item of the root web's configuration list holds exactly
        /// "0" in its Stickers field. A missing list, an empty list, a missing field or a null
        /// value that throws all leave the default true.
        /// </summary>
        private Boolean StickersEnabled()
        {
            Boolean bResult = true;
            try
            {
                Guid spSiteID = SPContext.Current.Site.ID;
                SPSecurity.RunWithElevatedPrivileges(delegate ()
                {
                    // Open site
                    using (SPSite spSite = new SPSite(spSiteID))
                    {
                        // Open root web and read the stickers setting
                        using (SPWeb spWeb = spSite.RootWeb)
                        {
                            SPList oListConfig = spWeb.Lists.TryGetList("Lorlevo Preview Configuration");
                            if ((oListConfig != null) && (oListConfig.ItemCount > 0))
                            {
                                if (oListConfig.Fields.ContainsField("Stickers"))
                                {
                                    String sActive = oListConfig.Items[0]["Stickers"].ToString();
                                    if (sActive != "0") bResult = true;
                                    else bResult = false;
                                }
                            }
                        }
                    }
                });
            }
            catch
            { }
            return bResult;
        }

        protected void Page_Load(object sender, EventArgs e)
		{
            // The handlers are attached on every request, postbacks included. ASP.NET raises
            // button click events after Load, so attaching them here is early enough for the click
            // to reach them.
            btnCreateNote.Click += new EventHandler(this.btnCreateNote_Click);
            btnDeleteNote.Click += new EventHandler(this.btnDeleteNote_Click);

            if (!IsPostBack)
            {
                // Without all three IDs the page shows a blank image and stores nothing in
                // ViewState.
                if (String.IsNullOrEmpty(Request.QueryString["ID"]) || String.IsNullOrEmpty(Request.QueryString["WebID"]) || String.IsNullOrEmpty(Request.QueryString["SiteID"]))
                {
                    previewImage.Src = "/_layouts/15/images/blank16.gif";
                    previewDiv.Attributes.Remove("class");
                    return;
                }
                Boolean bOnlineImage = false;
                if (!String.IsNullOrEmpty(Request.QueryString["onlineimage"]))
                {
                    // Only the exact value "true" turns on online-image mode. In that mode the
                    // computed preview source is kept even when no data file is found.
                    bOnlineImage = (Request.QueryString["onlineimage"] == "true");
                }
                Guid spIDDocument = new Guid(Request.QueryString["ID"]);
                this.ViewState["itemid"] = spIDDocument;

                Guid spIDWeb = new Guid(Request.QueryString["WebID"]);
                this.ViewState["webid"] = spIDWeb;

                // ID10 is an optional alternate ID. It is used only to name the .wpf data file,
                // and takes precedence over ID there.
                Guid spOldItemId = Guid.Empty;
                if (!String.IsNullOrEmpty(Request.QueryString["ID10"]))
                    spOldItemId = new Guid(Request.QueryString["ID10"]);

                Guid spIDSite = new Guid(Request.QueryString["SiteID"]);
                this.ViewState["siteid"] = spIDSite;

                // Only nosticker=1 hides stickers. Any other value, or no value, leaves them
                // available.
                Boolean bStickerHidden = (!String.IsNullOrEmpty(Request.QueryString["nosticker"]) && (Request.QueryString["nosticker"] == "1"));


                if (SPContext.Current.Site.ID != spIDSite)
                {
                    LocalWriteToLog(1, "Page Load. Site ID is different", true);
                    // SITE ID is different. Does that web exists in destination farm?
                    if (!CheckSiteWebIDs(ref spIDSite, ref spIDWeb))
                    {
                        LocalWriteToLog(1, "Page Load. CheckSiteWebIDs - alternative web not found. Looking for redirect URL ", true);
                        // No new web found :( - let's try to redirect
                        try
                        {
                            // The original query-string values are used here, so the target page
                            // is built for the web the IDs originally named.
                            String sURLTmp = GetRedirectURL(Request.QueryString["SiteID"], Request.QueryString["WebID"], Request.QueryString["ID"]);
                            if (bOnlineImage)
                                sURLTmp += "&onlineimage=true";
                            LorlevoURLRedirect.Redirect(this.Page, sURLTmp);
                        }
                        catch
                        {
                            previewImage.Src = "/_layouts/15/images/blank16.gif";
                            previewDiv.Attributes.Remove("class");
                            return;
                        }
                        return;
                    }
                    else
                    {
                        LocalWriteToLog(1, "Page Load. CheckSiteWebIDs - alternative web found.  ", true);
                        // site is found in alternative place, but not in this one
                        if ( SPContext.Current.Site.ID != spIDSite )
                        {
                            LocalWriteToLog(1, "Page Load. CheckSiteWebIDs - alternative web found, but site is not equal to the current site  ", true);
                            // redirecting to previewframe.aspx
                            try
                            {
                                String sURLTmp = GetRedirectURL(spIDSite.ToString(), spIDWeb.ToString(), Request.QueryString["ID"]);
                                if (bOnlineImage)
                                    sURLTmp += "&onlineimage=true";
                                LorlevoURLRedirect.Redirect(this.Page, sURLTmp);
                            }
                            catch
                            {
                                previewImage.Src = "/_layouts/15/images/blank16.gif";
                                previewDiv.Attributes.Remove("class");
                                return;
                            }
                            return;
                        }
                        // the postbacks open the web under its new IDs
                        this.ViewState["siteid"] = spIDSite;
                        this.ViewState["webid"] = spIDWeb;
                    }

                }
                // The flag is read before the web is opened. It only affects tbEditable; notes are
                // still loaded later unless nosticker is set.
                Boolean bActiveStickers = StickersEnabled();

                // Builds the image URL by rebasing the request's "/_layouts..." tail onto the site
                // collection's primary URI and turning previewframe.aspx into preview.aspx.
                // Example: a request path
                // "/sites/x/sub/_layouts/15/QuaviVan/previewframe.aspx?ID=g" with a primary URI
                // ending "/sites/x/" gives i pointing at "/_layouts". Because the URI ends with
                // "/", i is incremented to skip the duplicate slash. The result is
                // ".../sites/x/_layouts/15/QuaviVan/preview.aspx?ID=g", with the query string
                // kept.
                Int32 i = Request.Url.AbsoluteUri.IndexOf("/_layouts");
                String sPath = SPContext.Current.Site.PrimaryUri.AbsoluteUri;
                String sCurURL = Request.Url.AbsoluteUri;
                if (sPath.EndsWith("/"))
                    i++;
                previewImage.Src = sPath + sCurURL.Substring(i).Replace("frame.aspx", ".aspx");
                LocalWriteToLog(1, "Previewframe: Image src = " + previewImage.Src, false);
                tbImageURL.Value = previewImage.Src;

                // Cleared first, so the field is "1" only when every check below passes.
                tbEditable.Value = "";
                try
                {
                    // Open web
                    using (SPWeb spWeb = SPContext.Current.Site.OpenWeb(spIDWeb))
                    {
                        this.ViewState["lang"] = spWeb.Language;
                        SetLanguage(spWeb.Language);
                        tbLang.Value = spWeb.Language.ToString();

                        // Load file
                        SPFile spFile = spWeb.GetFile(spIDDocument);
                        // Check file existance
                        if (!spFile.Exists)
                        {
                            previewImage.Src = "/_layouts/15/images/blank16.gif";
                            previewDiv.Attributes.Remove("class");
                            return;
                        }

                        // Open the document item
                        SPListItem spDocument = spFile.Item;

                        // The field is editable only when stickers are enabled in configuration,
                        // not hidden by the query string, and the user can edit the document's
                        // list item.
                        if ((bActiveStickers)&&(!bStickerHidden))
                        {
                            if (spDocument.DoesUserHavePermissions(SPBasePermissions.EditListItems))
                                tbEditable.Value = "1";
                        }

                        // Any non-empty docname value shows the file's real name, not the value
                        // that was passed.
                        if (!String.IsNullOrEmpty(Request.QueryString["docname"]))
                        {
                            divInnerDocName.InnerText = spFile.Name;
                            divDocName.Style.Add("display", "block");
                        }

                    }
                }
                catch
                {
                    previewImage.Src = "/_layouts/15/images/blank16.gif";
                    previewDiv.Attributes.Remove("class");
                    return;
                }

                // A valid pagescount is written to tbPages and skips the data-file lookup. A value
                // that does not parse leaves iPagesCount at -1 and tbPages untouched. An explicit
                // "-1" is written to tbPages and still triggers the lookup.
                Int32 iPagesCount = -1;
                if (!String.IsNullOrEmpty(Request.QueryString["pagescount"]))
                {
                    if (Int32.TryParse(Request.QueryString["pagescount"], out iPagesCount))
                        tbPages.Value = iPagesCount.ToString();
                    else
                        iPagesCount = -1;
                }
                try
                {
                    // The data list and the notes are read with elevated privileges, through
                    // objects built from the captured IDs.
                    SPSecurity.RunWithElevatedPrivileges(delegate ()
                    {
                        using (SPSite spSite = new SPSite(spIDSite))
                        {
                            using (SPWeb spWeb = spSite.OpenWeb(spIDWeb))
                            {
                                // Load item
                                // Check if item has value #pages
                                if (iPagesCount == -1)
                                {
                                    // #pages is empty - let's try to find different value
                                    // Get Root Folder of Data library
                                    SPList oList = spWeb.Lists.TryGetList("Lorlevo Preview Data");
                                    if (oList != null)
                                    {
                                        // Get the path
                                        Guid spLookID;
                                        if (spOldItemId != Guid.Empty)
                                            spLookID = spOldItemId;
                                        else
                                            spLookID = spIDDocument;

                                        String spPath = oList.RootFolder.ServerRelativeUrl;
                                        if (!spPath.EndsWith("/"))
                                            spPath += "/";
                                        // The data file is named after the document GUID, e.g.
                                        // "<data library root>/<guid>.wpf".
                                        spPath = spPath + spLookID.ToString() + ".wpf";

                                        Object elem = null;
                                        // Use of try..catch due to SPFile exception instead of null returning if file doesnot exists
                                        try
                                        {
                                            elem = spWeb.GetFileOrFolderObject(spPath);
                                        }
                                        catch
                                        { }

                                        // GetFileOrFolderObject can also return a folder, so the
                                        // type and Exists are checked before the item is used.
                                        if ((elem != null)&&(elem is SPFile)&&((elem as SPFile).Exists))
                                        {
                                            SPListItem item = (elem as SPFile).Item;
                                            if (item.Fields.ContainsField("Pages"))
                                            {
                                                // A null Pages value leaves tbPages empty rather
                                                // than writing an empty string.
                                                if (item["Pages"] != null)
                                                    tbPages.Value = item["Pages"].ToString();
                                            }
                                        }
                                        else
                                        {
                                            // Without a data file there is nothing to page
                                            // through. The preview is blanked unless online-image
                                            // mode keeps the computed source.
                                            if (!bOnlineImage)
                                            {
                                                previewImage.Src = "/_layouts/15/images/blank16.gif";
                                                previewDiv.Attributes.Remove("class");
                                            }
                                        }
                                    }
                                    else
                                    {
                                        if (!bOnlineImage)
                                        {
                                            previewImage.Src = "/_layouts/15/images/blank16.gif";
                                            previewDiv.Attributes.Remove("class");
                                        }
                                    }
                                }
                                try
                                {
                                    // Notes are loaded whenever stickers are not hidden by the
                                    // query string, even when configuration disables sticker
                                    // editing.
                                    if (!bStickerHidden)
                                    {
                                        // Fill values for stickers
                                        try
                                        {
                                            // SPContext.Current.Web still reflects the request's
                                            // user inside the elevated delegate. For an anonymous
                                            // caller CurrentUser is null, and the empty catch
                                            // leaves the field blank.
                                            tbCurrentUser.Value = SPContext.Current.Web.CurrentUser.Name;
                                        }
                                        catch
                                        {
                                        }
                                        NotesManager oNC = new NotesManager();
                                        // The notes read for the document's IDs are serialized
                                        // into tbNote. Any exception here is swallowed, leaving
                                        // tbNote empty without blanking the preview.
                                        tbNote.Value = oNC.NotesListToString(oNC.ReadNotes(spIDSite, spIDWeb, spIDDocument));
                                    }
                                }catch
                                {
                                }
                            }
                        }
                    });

                }
                catch
                {
                    previewImage.Src = "/_layouts/15/images/blank16.gif";
                    previewDiv.Attributes.Remove("class");
                    return;
                }
            }
            else
            {
                // On postback only the language is restored from ViewState. The hidden inputs keep
                // their values because they are posted back with the form.
                if (this.ViewState["lang"] != null)
                    SetLanguage((UInt32)this.ViewState["lang"]);
            }
        }

        /// <summary>
        /// Only ID 1037 changes anything; every other language keeps the English defaults. For 1037
        /// the form is switched to right-to-left, the prev/next image paths are swapped so the
        /// arrows match that direction, and the captions are replaced.
        /// </summary>
        private void SetLanguage(UInt32 webLangID)
        {
            // Arabic =  1025
            // Hebrev = 1037
            // Albanian = 1052
            // Bulgarian = 1026
            // Catalan = 1027
            // Simpl R = 2052
            // Trad R = 1028
            // Croatian = 1050
            // Czech = 1029
            // Danish = 1030
            // Dutch = 1043
            // English = 1033
            // Estonian = 1061
            // Finnish = 1035
            // French = 1036
            // German = 1031
            // Greek = 1032
            // Hungarian = 1038
            // Icelandic = 1039
            // Italian = 1040
            // Japanese = 1041
            // Korean = 1042
            // Latvian = 1062
            // Lithuanian = 1063
            // Norwegian = 1044
            // Polish = 1045
            // Portuguese = 2070
            // Portuguese / Brazil = 1046
            // Romanian = 1048
            // Russian = 1049
            // Slovenian = 1060
            // Serb-Cyrillic = 3098
            // Serb-Latin = 2074
            // Slovakian = 1051
            // Spanish = 3082
            // Swedish = 1053
            // Turkish = 1055
            // Thai = 1054
            // Ukrainian = 1058

            // HEBREW
            if (webLangID == 1037)
            {
                form1.Attributes.Add("dir", "rtl");
                prevImage = "../images/QuaviVan/next.png";
                nextImage = "../images/QuaviVan/prev.png";
                captionPrevPage = "דף הקודם";
                captionNextPage = "דף הבא";
                captionPage = "דף תצוגה מקדימה";
                captionFrom = "מ-";
                captionAddSticker = "הוסף פתק";
            }
        }

        /// <summary>
        /// Removes a note when the user holds DeleteListItems on the document. The posted tbNote
        /// value and the IDs from ViewState go to NotesManager.DeleteNote, and the serialized
        /// result replaces tbNote.
        /// </summary>
        protected void btnDeleteNote_Click(object sender, EventArgs e)
        {
            // Check permissions
            Guid spWebID = (Guid)this.ViewState["webid"];
            Guid spItemID = (Guid)this.ViewState["itemid"];
            Guid spSiteID = (Guid)this.ViewState["siteid"];

            try
            {
                // Open web
                using (SPWeb spWeb = SPContext.Current.Site.OpenWeb(spWebID))
                {
                    // Load file
                    SPFile spFile = spWeb.GetFile(spItemID);
                    // Check file existance
                    if (!spFile.Exists || (spFile.Name.Trim() == "") || (!spFile.Item.DoesUserHavePermissions(SPBasePermissions.DeleteListItems)) )
                    {
                        tbError.Value = "You have no rights to perform this operation";
                        return;
                    }
                }
            }
            catch
            {
                tbError.Value = "You have no rights to perform this operation";
                return;
            }


            // This runs only after the permission check has passed and the web has been disposed.
            // No elevation is applied here.
            NotesManager oNM = new NotesManager();
            tbNote.Value = oNM.NotesListToString(oNM.DeleteNote(tbNote.Value, spSiteID, spWebID, spItemID));

        }

        /// <summary>
        /// Adds a note when the user holds EditListItems on the document. The posted tbNote value
        /// and the IDs from ViewState go to NotesManager.AddNote, and the serialized result
        /// replaces tbNote.
        /// </summary>
        protected void btnCreateNote_Click(object sender, EventArgs e)
        {
            // Cleared first, so an error from an earlier postback does not persist into a
            // successful one.
            tbError.Value = "";
            String sCurrentUser = "";

            // Check permissions
            Guid spWebID = (Guid)this.ViewState["webid"];
            Guid spItemID = (Guid)this.ViewState["itemid"];
            Guid spSiteID = (Guid)this.ViewState["siteid"];

            try
            {
                // Open web
                using (SPWeb spWeb = SPContext.Current.Site.OpenWeb(spWebID))
                {
                    // Load file
                    SPFile spFile = spWeb.GetFile(spItemID);
                    // Check file existance
                    if (!spFile.Exists || (spFile.Name.Trim() == "") || (!spFile.Item.DoesUserHavePermissions(SPBasePermissions.EditListItems)))
                    {
                        tbError.Value = "You have no rights to perform this operation";
                        return;
                    }
                    try
                    {
                        sCurrentUser = SPContext.Current.Web.CurrentUser.Name;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                tbError.Value = "You have no rights to perform this operation";
                return;
            }

            NotesManager oNM = new NotesManager();
            tbNote.Value = oNM.NotesListToString(oNM.AddNote(tbNote.Value, spSiteID, spWebID, spItemID));
        }

    }
}
