/*
 * Queues documents for processing as rows in a hidden list named "Lorlevo Job Data" on the site
 * collection's root web, and creates that list and two other hidden tracking lists on demand. Both
 * add methods skip anything that is not a file or has a null DocIcon. They then query for a row
 * with Title "A" and the item's site, web and unique IDs, and insert one only when none exists, so
 * repeated calls leave one row per item. AddItemToJobList opens its own site under elevated
 * privileges, while SystemAddItemToJobList uses the site and root web its caller passes in. List
 * creation and each insert run between DisableHandleEventFiring and EnableHandleEventFiring, with
 * the re-enable placed in finally.
 */
using System;
using System.Collections.Generic;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;
using System.Web;
using System.IO;

namespace QuaviVan
{
    public class PreviewCommon 
    {

        /// <summary>
        /// The placeholders are {0} Title, {1} Site, {2} Web and {3} Item. The nested And elements
        /// join all four Eq tests, so a row matches only when every text value is equal. The values
        /// are filled in by string.Format, and a Guid's ToString() gives its default hyphenated
        /// form, e.g. 8-4-4-4-12 hex digits.
        /// </summary>
        private const string cQuery =
         "<Where>\r\n" +
         "      <And>\r\n" +
         "         <And>\r\n" +
         "            <And>\r\n" +
         "               <Eq>\r\n" +
         "                  <FieldRef Name=\"Title\" />\r\n" +
         "                  <Value Type=\"Text\">{0}</Value>\r\n" +
         "               </Eq>\r\n" +
         "               <Eq>\r\n" +
         "                  <FieldRef Name=\"Site\" />\r\n" +
         "                  <Value Type=\"Text\">{1}</Value>\r\n" +
         "               </Eq>\r\n" +
         "            </And>\r\n" +
         "            <Eq>\r\n" +
         "               <FieldRef Name=\"Web\" />\r\n" +
         "               <Value Type=\"Text\">{2}</Value>\r\n" +
         "            </Eq>\r\n" +
         "         </And>\r\n" +
         "         <Eq>\r\n" +
         "            <FieldRef Name=\"Item\" />\r\n" +
         "            <Value Type=\"Text\">{3}</Value>\r\n" +
         "         </Eq>\r\n" +
         "      </And>\r\n" +
         "   </Where>";
        

        /// <summary>
        /// The caller owns site and rootWeb, and this method does not dispose them. Writes run
        /// under the caller's identity.
        /// </summary>
        public void SystemAddItemToJobList(Microsoft.SharePoint.SPSite site, Microsoft.SharePoint.SPWeb rootWeb, Microsoft.SharePoint.SPListItem itm, string sCaller)
        {
            // Folders and other non-file objects return at once without touching any list.
            if (itm.FileSystemObjectType != SPFileSystemObjectType.File)
                return;

            if (itm["DocIcon"] == null)
                return;

            // The item's UniqueId Guid, not its list-scoped integer ID, is stored and queried as
            // the Item value.
            var siteID = itm.Web.Site.ID;
            var webID = itm.Web.ID;
            var itemID = itm.UniqueId;

            rootWeb.AllowUnsafeUpdates = true;

            // CreateJobDataList opens its own SPSite from site.ID, so once it returns the list is
            // looked up again by name on the caller's rootWeb.
            SPList jobDataList = rootWeb.Lists.TryGetList("Lorlevo Job Data");
            if (jobDataList == null)
            {
                // Create list
                CreateJobDataList(site.ID);

                jobDataList = rootWeb.Lists.TryGetList("Lorlevo Job Data");
            }

            // The exception is thrown when the list is still missing after the creation attempt.
            if (jobDataList == null)
                throw new Exception("List Lorlevo Job Data was not found and cannot be created.");

            // Kontrola, zda již neexistuje
            SPQuery q = new SPQuery();
            // The literal "A" here must match the Title written on insert. Otherwise the duplicate
            // check would never find existing rows and each call would add another one.
            q.Query = string.Format(cQuery, "A", siteID.ToString(), webID.ToString(), itemID.ToString());

            // When a matching row already exists, the method ends without inserting or logging.
            if (jobDataList.GetItems(q).Count == 0)
            {
                // EventHandler
                EventFiringHandler handler = new EventFiringHandler();
                // Event firing is re-enabled in finally, so it is restored even if Update throws.
                handler.DisableHandleEventFiring();
                try
                {
                    // Vloží úlohu do seznamu
                    var newRow = jobDataList.Items.Add();
                    // Title is addressed through its field Id, found by internal name; the other
                    // columns are set by field name.
                    var column_Title = jobDataList.Fields.GetFieldByInternalName("Title").Id;
                    newRow[column_Title] = "A";
                    newRow["Site"] = siteID.ToString();
                    newRow["Web"] = webID.ToString();
                    newRow["Item"] = itemID.ToString();
                    newRow.Update();
                }
                finally
                {
                    handler.EnableHandleEventFiring();
                }

                // Logging runs only after a new row was inserted. It sits outside the try, so a
                // failed insert propagates its exception and is not logged.
                LogItemAddedToJobList(itm, sCaller);
            }
        }

        void LogItemAddedToJobList(Microsoft.SharePoint.SPListItem itm, string sCaller)
        {
        }

        /// <summary>
        /// Přidá položku do seznamu pro zpracování extrakcí (pokud je soubor 
        /// typu, ze kterého je možné extrahovat a nebyl ještě přidán do 
        /// seznamu).
        /// </summary>
        /// <param name="itm"></param>
        /// <param name="sCaller"></param>
        public void AddItemToJobList(Microsoft.SharePoint.SPListItem itm, string sCaller)
        {
            if (itm.FileSystemObjectType != SPFileSystemObjectType.File)
                return;

            if (itm["DocIcon"] == null)
                return;
            
            var siteID = itm.Web.Site.ID;
            var webID = itm.Web.ID;
            var itemID = itm.UniqueId;

            // The IDs are read from itm before the delegate. Inside it, a new SPSite is built from
            // siteID so that the list work runs in the elevated context rather than through the
            // caller's objects.
            SPSecurity.RunWithElevatedPrivileges(delegate ()
            {
                using (SPSite site = new SPSite(siteID))
                {
                    using (SPWeb rootWeb = site.RootWeb)
                    {
                        rootWeb.AllowUnsafeUpdates = true;

                        SPList jobDataList = rootWeb.Lists.TryGetList("Lorlevo Job Data");
                        if (jobDataList == null)
                        {
                            // Create list
                            CreateJobDataList(siteID);

                            jobDataList = rootWeb.Lists.TryGetList("Lorlevo Job Data");
                        }

                        // Je soubor již ve frontě?
                        SPQuery q = new SPQuery();
                        // Same four-field duplicate check as in SystemAddItemToJobList, with the
                        // same "A" marker.
                        q.Query = string.Format(cQuery, "A", siteID.ToString(), webID.ToString(), itemID.ToString()); 

                        if (jobDataList.GetItems(q).Count == 0)
                        {
                            var column_Title = jobDataList.Fields.GetFieldByInternalName("Title").Id;
                            
                            // Event handler
                            EventFiringHandler handler = new EventFiringHandler();
                            handler.DisableHandleEventFiring();
                            try
                            {
                                // Vloží úlohu do seznamu
                                var newRow = jobDataList.Items.Add();
                                newRow[column_Title] = "A";
                                newRow["Site"] = siteID.ToString();
                                newRow["Web"] = webID.ToString();
                                newRow["Item"] = itemID.ToString();
                                newRow.Update();
                            }
                            finally
                            {
                                handler.EnableHandleEventFiring();
                            }

                            // This is called from inside the elevated delegate, after the insert
                            // succeeded.
                            LogItemAddedToJobList(itm, sCaller);
                        }
                    }
                }
            });
        }

    
        /// <summary>
        /// Create list for web sites
        /// </summary>
        public SPList CreateWebsDataList(SPSite site)
        {
            // Returns the existing "Lorlevo Webs List" when found; otherwise it creates it hidden,
            // with text fields WebURL, WebID and SiteID.
            SPList list = null;

            // site.RootWeb belongs to the caller's site, so it is not disposed here.
            SPWeb web = site.RootWeb;
            {

                // Get List
                list = web.Lists.TryGetList("Lorlevo Webs List");
        
                if (list == null)
                {
                    EventFiringHandler handler = new EventFiringHandler();
                    handler.DisableHandleEventFiring();
                    try
                    {
                        // Lists.Add returns the new list's Guid, and the name serves as both title
                        // and description.
                        Guid newId = web.Lists.Add("Lorlevo Webs List", "Lorlevo Webs List", SPListTemplateType.GenericList);
                        list = web.Lists[newId];
                        list.Hidden = true;
                        // SPFieldType.Text.ToString() yields "Text", the field type name; the
                        // third argument becomes the field's name.
                        var ff = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "WebURL");
                        list.Fields.Add(ff);
                        ff = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "WebID");
                        list.Fields.Add(ff);
                        ff = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "SiteID");
                        list.Fields.Add(ff);
                        list.Update();

                        // make web fields visible in default view
                        list = web.Lists[newId];
                        SPView view = list.DefaultView;
                        SPViewFieldCollection columns = view.ViewFields;
                        columns.Add("WebURL");
                        columns.Add("WebID");
                        columns.Add("SiteID");
                        view.Update();
                    }
                    finally
                    {
                        handler.EnableHandleEventFiring();
                    }
                }
            }
            return list;
        }

    
        /// <summary>
        /// Create web list of queued job items
        /// </summary>
        public SPList CreateJobListDataList(SPSite site, SPWeb web)
        {
            // Same pattern as CreateWebsDataList, applied to the web passed in. It returns the
            // existing or newly created "Lorlevo Job List Data" list, with Site, Web and List text
            // fields.
            SPList list = null;

            list = web.Lists.TryGetList("Lorlevo Job List Data");
            if (list == null)
            {
                EventFiringHandler handler = new EventFiringHandler();
                handler.DisableHandleEventFiring();
                try
                {
                    Guid newId = web.Lists.Add("Lorlevo Job List Data", "Lorlevo Job List Data", SPListTemplateType.GenericList);
                    list = web.Lists[newId];
                    list.Hidden = true;
                    var ff = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "Site");
                    list.Fields.Add(ff);
                    ff = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "Web");
                    list.Fields.Add(ff);
                    ff = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "List");
                    list.Fields.Add(ff);
                    list.Update();

                    // make fields visible in default view
                    list = web.Lists[newId];
                    SPView view = list.DefaultView;
                    SPViewFieldCollection columns = view.ViewFields;
                    columns.Add("Site");
                    columns.Add("Web");
                    columns.Add("List");
                    view.Update();
                }
                finally
                {
                    handler.EnableHandleEventFiring();
                }
            }
            return list;
        }



        /// <summary>
        /// Create list of queued job items
        /// </summary>
         public void CreateJobDataList(Guid siteID)
        {
            // This returns nothing, so callers read the list again by name afterwards. It creates
            // the list only when the root web lacks it. Its Site, Web and Item fields are the
            // columns that the add methods write and that cQuery filters on.
            SPList list = null;
            using (SPSite site = new SPSite(siteID))
            {
                using (SPWeb web = site.RootWeb)
                {
                    list = web.Lists.TryGetList("Lorlevo Job Data");
                    if (list == null)
                    {
                        // AllowUnsafeUpdates is set on this method's own root web before the list
                        // is created.
                        web.AllowUnsafeUpdates = true;

                        // create global list of job list datas
                        EventFiringHandler handler = new EventFiringHandler();
                        handler.DisableHandleEventFiring();
                        try
                        {
                            Guid newId = web.Lists.Add("Lorlevo Job Data", "Lorlevo Job Data", SPListTemplateType.GenericList);
                            list = web.Lists[newId];
                            list.Hidden = true;
                            var ff = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "Site");
                            list.Fields.Add(ff);
                            ff = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "Web");
                            list.Fields.Add(ff);
                            ff = new SPFieldText(list.Fields, SPFieldType.Text.ToString(), "Item");
                            list.Fields.Add(ff);
                            list.Update();

                            // make fields visible in default view
                            list = web.Lists[newId];
                            SPView view = list.DefaultView;
                            SPViewFieldCollection columns = view.ViewFields;
                            columns.Add("Site");
                            columns.Add("Web");
                            columns.Add("Item");
                            view.Update();
                        }
                        finally
                        {
                            handler.EnableHandleEventFiring();
                        }
                    }
                }
            }
        }
    }
}
