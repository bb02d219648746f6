/*
 * Manages a hidden list in the current web that records pairs of web and library IDs to exclude.
 * The first request fills a web drop-down with the root web and all of its descendants. It then
 * fills a library drop-down with the selected web's lists that PreviewListFilter accepts. Every
 * request rebuilds the grid from the stored pairs, resolving IDs to titles under elevated
 * privileges. btnAdd_Click stores the selected pair and creates the list on first use;
 * Button1_Click deletes the item whose ID is in the hidden tbSelected field.
 */
using System;
using System.Collections.Generic;
using System.Data;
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
namespace QuaviVan.ControlTemplates.QuaviVan
{
    public partial class ucExcludedLibraries : System.Web.UI.UserControl
    {
        /// <summary>
        /// Rebuilt by every FillGrid call and bound to GridView1.
        /// </summary>
        private System.Data.DataTable dt;
        protected void Page_Load(object sender, EventArgs e)
        {
            if (!IsPostBack)
            {
                // Webs are filled first because FillLibs reads the cbWebs selection; once items
                // exist the drop-down selects the first one, the root web, by default.
                FillWebs();
                FillLibs();
            }
            // Runs on every request so the grid is rebound after postbacks; the add and delete
            // handlers rebind it again after they make their changes.
            FillGrid();
        }
        void FillLibs()
        {
            if (cbWebs.SelectedIndex < 0) return;
            cbLists.Items.Clear();

            Guid siteID = SPContext.Current.Site.ID;
            // The IDs are read from the request context before elevation, and the elevated code
            // opens its own SPSite and SPWeb from them.
            Guid webID = new Guid(cbWebs.SelectedValue);

            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                // Any failure while opening the site or web leaves cbLists empty, because it was
                // cleared above.
                try
                {
                    using (SPSite currentSite = new SPSite(siteID))
                    {
                        using (SPWeb currentWeb = currentSite.OpenWeb(webID))
                        {
                            for (int i = 0; i < currentWeb.Lists.Count; i++)
                            {
                                   SPList l = currentWeb.Lists[i];
                                   // A list whose check throws is skipped in the same way as a
                                   // rejected list.
                                   try
                                   {
                                       if (!PreviewListFilter.IsPreviewCandidateLibrary(l)) continue;
                                   }
                                   catch
                                   {
                                       continue;
                                   }
                                
                                    // The item text is the library title and the value is its ID,
                                    // which btnAdd_Click stores.
                                    ListItem li = new ListItem(l.Title, l.ID.ToString());
                                    cbLists.Items.Add(li);
                            }
                        }
                    }
                }
                catch { }
            });
            
        }
        private void FillWebs()
        {
            

            Guid siteID = SPContext.Current.Site.ID;
            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                try
                {
                    using (SPSite currentSite = new SPSite(siteID))
                    {
                        using (SPWeb currentWeb = currentSite.RootWeb)
                        {
                            ListItem li = new ListItem(currentWeb.Title, currentWeb.ID.ToString());
                            cbWebs.Items.Add(li);

                            FillSubWebs(currentWeb);
                        }
                    }
                }
                catch { }
            });
        }
        /// <summary>
        /// Walks the tree depth-first, adding each child just before its own subtree, so a tree of
        /// Root with children A (holding A1) and B lists as Root, A, A1, B. Each child web is
        /// disposed once its subtree is done.
        /// </summary>
        private void FillSubWebs(SPWeb wb)
        {
            foreach (SPWeb w in wb.Webs)
            {
                ListItem li = new ListItem(w.Title, w.ID.ToString());
                cbWebs.Items.Add(li);
                FillSubWebs(w);
                w.Dispose();
            }
        }
        protected void cbWebs_SelectedIndexChanged(object sender, EventArgs e)
        {
            FillLibs();
        }
        void FillGrid()
        {
            // Reads the list from the current web, the same list btnAdd_Click writes to; if the
            // list does not exist yet, the grid is left as it is.
            SPList list = SPContext.Current.Web.Lists.TryGetList(SystemListNames.cn_ExcludedLibrariesList);
            if (list == null) return;

            dt = new DataTable();
            DataColumn dcID = new DataColumn("ID", typeof(string));
            DataColumn dcWeb = new DataColumn("Web", typeof(string));
            DataColumn dcLibr = new DataColumn("Library", typeof(string));
            dt.Columns.Add(dcID);
            dt.Columns.Add(dcWeb);
            dt.Columns.Add(dcLibr);

            // Title holds the web ID and List holds the library ID, both as Guid strings.
            SPField WebIDField = list.Fields.GetFieldByInternalName("Title");
            List<int> invalidIDs = new List<int>();
            foreach (SPListItem item in list.Items)
            {
                DataRow r = dt.NewRow();
                string sWebName = "";
                string sListName = "";
                GetWebListNames(new Guid(item[WebIDField.Id].ToString()), new Guid(item["List"].ToString()), ref sWebName, ref sListName);
                // An empty library name means the web or library could not be opened, for example
                // because it was deleted, and that pair gets no grid row.
                if (sListName == "")
                {
                    invalidIDs.Add(item.ID);
                }
                else
                {
                    r["ID"] = item.ID.ToString();
                    r["Web"] = sWebName;
                    r["Library"] = sListName;
                    dt.Rows.Add(r);
                }
            }
            
            GridView1.DataSource = dt;
            GridView1.DataBind();
        }
        /// <summary>
        /// Locals are used inside the lambda because C# cannot capture ref parameters, and they are
        /// copied out afterwards. Any failure leaves both names empty.
        /// </summary>
        void GetWebListNames(Guid webID, Guid listID, ref string webName, ref string listName)
        {
            string sWebName = "";
            string sListName = "";
            Guid siteID = SPContext.Current.Site.ID;

            SPSecurity.RunWithElevatedPrivileges(() =>
            {
                try
                {
                    using (SPSite currentSite = new SPSite(siteID))
                    {
                        using (SPWeb currentWeb = currentSite.OpenWeb(webID))
                        {
                            sWebName = currentWeb.Title;
                            SPList list = currentWeb.Lists[listID];
                            sListName = list.Title;
                        }
                    }
                }
                catch
                { }
            });
            webName = sWebName;
            listName = sListName;
        }
        protected void btnAdd_Click(object sender, EventArgs e)
        {
            // Both drop-downs must have a selection.
            if (cbLists.SelectedIndex < 0 || cbWebs.SelectedIndex < 0) return;

            SPWeb web = SPContext.Current.Web;
            SPList list = web.Lists.TryGetList(SystemListNames.cn_ExcludedLibrariesList);
            // On first use the hidden list is created in the current web with an extra List text
            // column.
            if (list == null)
            {
                web.AllowUnsafeUpdates = true;
                EventFiringHandler eventFiringHandler = new EventFiringHandler();
                eventFiringHandler.DisableHandleEventFiring();
                try
                {
                Guid listGuid = web.Lists.Add(SystemListNames.cn_ExcludedLibrariesList, SystemListNames.cn_ExcludedLibrariesList, SPListTemplateType.GenericList);
                list = web.Lists[listGuid];
                list.Hidden = true;
                    list.Fields.Add("List", SPFieldType.Text, false);
                    list.Update();
                }
                finally { eventFiringHandler.EnableHandleEventFiring(); }
            }

            SPField TitleField = list.Fields.GetFieldByInternalName("Title");

            // Each click adds a new item, so the same pair can be stored more than once.
            SPListItem item = list.Items.Add();
            item[TitleField.Id] = cbWebs.SelectedValue;
            item["List"] = cbLists.SelectedValue;
            item.Update();

            FillGrid();
        }
        protected void GridView1_RowDataBound(object sender, GridViewRowEventArgs e)
        {
            // Header and footer rows are left unchanged.
            if (e.Row.RowType != DataControlRowType.DataRow) return;
            // The ID cell's text is replaced by a radio button that carries the item ID. All
            // buttons share the name rbExcluded, so only one can be chosen at a time.
            string sRadio = @"<input name='rbExcluded' type='radio' itemid='" + e.Row.Cells[0].Text + "' />";
            e.Row.Cells[0].Text = sRadio;
        }
        protected void Button1_Click(object sender, EventArgs e)
        {
            // tbSelected holds the ID of the item to delete, and an empty value means nothing is
            // chosen. A missing list, or an ID that is not numeric or not found, throws; the
            // exception is swallowed and the grid is not refreshed.
            if (tbSelected.Value == "") return;
            try
            {
                SPWeb web = SPContext.Current.Web;
                SPList list = web.Lists.TryGetList(SystemListNames.cn_ExcludedLibrariesList);
                list.Items.GetItemById(int.Parse(tbSelected.Value)).Delete();
                FillGrid();
            }
            catch { }
        }
        private void DeleteItem(string sItemID)
        {
            int itemID = int.Parse(sItemID);
        }
    }
}
