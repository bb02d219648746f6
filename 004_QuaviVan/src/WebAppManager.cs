/*
 * Installs, checks, re-queues and removes a document preview column across every site collection
 * of one SharePoint web application, and reports progress through events. Each public operation
 * walks wapp.Sites, opens the root web to check ManagePermissions, then works through AllWebs and
 * their document libraries, with list-level, content-type and site-column helpers below. Setup
 * activates two farm features, creates the site column and adds it to libraries and views. Removal
 * takes the column out of views, content types, item values and fields, deletes the product's
 * lists and uninstalls an app. SPSite and SPWeb objects are disposed as each loop step ends, and
 * event firing is switched off around most writes.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using System.Collections.Generic;
using Microsoft.SharePoint.Utilities;
using System.Web;
using System.Collections.Specialized;
using System.Reflection;

namespace QuaviVan
{
    /// <summary>
    /// Holds no state besides the target web application and the subscribed event handlers, so one
    /// instance can run several operations one after another; each public method enumerates the
    /// sites again from the start.
    /// </summary>
    public class WebAppManager
    {
        /// <summary>
        /// Web application given to the constructor; every operation reads its Sites,
        /// JobDefinitions or persisted children, and none of the shown code replaces it.
        /// </summary>
        private SPWebApplication wapp;
               
        /// <summary>
        /// Computed on every read, not cached: each access enumerates all site collections again
        /// and raises OnInfo messages, so reading it twice does the full check twice.
        /// </summary>
        public bool IsConfigured 
        { 
            get { return GetConfigStatus(); } 
        }

        /// <summary>
        /// Like IsConfigured, evaluated on each read; it stops at the first site collection whose
        /// Document content type still links the preview column.
        /// </summary>
        public bool HasPreviewFieldInContentTypes
        {
            get { return PreviewFieldExistsInContentTypes(); }
        }
        
        /// <summary>
        /// Text channels raised by ShowInfo, ShowError and ShowWarning; with no subscriber the
        /// message is silently dropped.
        /// </summary>
        public event InfoEvent OnInfo;
        public event InfoEvent OnError;
        public event InfoEvent OnWarning;

        /// <summary>
        /// Progress over item loops: InitProgress gets the item count of the batch, OnProgress the
        /// 1-based running index, and EndProgress is always raised with 0 when a batch finishes.
        /// </summary>
        public event ProgressEvent InitProgress;
        public event ProgressEvent OnProgress;
        public event ProgressEvent EndProgress;

        /// <summary>
        /// Stores the web application as given; no null check is made, so a null argument only
        /// fails once an operation touches wapp.
        /// </summary>
        public WebAppManager(SPWebApplication webApp)
        {
            this.wapp = webApp;
        }

        /// <summary>
        /// Returns true only when the main feature definition exists in the farm, both timer jobs
        /// are found, and the feature is active on at least one site collection the current user
        /// can manage. A top-level site collection the user can manage but without the feature
        /// makes the result false, while one the user cannot manage is left out of that rule.
        /// </summary>
        private bool GetConfigStatus()
        {
            ShowInfo("Looking for feature");
            Guid featureId = GetFeatureID("QuaviVan_QuaviVan");
            if (featureId == Guid.Empty)
            {
                ShowInfo("Feature not found");
                return false;
            }

            bool bAssignerFound = false;
            bool bPreviewFound = false;
            ShowInfo("Looking for jobs");
            // Stops scanning job definitions once both names have been seen; a job that is missing
            // here still gets a second chance through PersistedChildExists below.
            foreach (SPJobDefinition jd in wapp.JobDefinitions)
            {
                if (jd.Name == "docPreviewJob2026")
                {
                    bPreviewFound = true;
                    ShowInfo("Preview Job found");
                }
                if (jd.Name == "docPreviewAssignmentJob2026")
                {
                    bAssignerFound = true;
                    ShowInfo("Assignment Job found");
                }
                if(bPreviewFound && bAssignerFound) break;
            }
            // Either job missing from both JobDefinitions and the persisted children ends the
            // check with false before any site is opened.
            if (!bPreviewFound)
            {
                if (PersistedChildExists("docPreviewJob2026"))
                {
                    bPreviewFound = true;
                    ShowInfo("Preview Job found as persisted child");
                }
                else
                {
                    ShowInfo("Preview Job not found");
                    return false;
                }
            }
            if (!bAssignerFound)
            {
                if (PersistedChildExists("docPreviewAssignmentJob2026"))
                {
                    bAssignerFound = true;
                    ShowInfo("Assignment Job found as persisted child");
                }
                else
                {
                    ShowInfo("Assignment Job not found");
                    return false;
                }
            }

            // bTopLevelConfigured means the top-level site collection was reachable with manage
            // rights, and bTopLevelFeatureActive that the feature was also active there; the final
            // checks combine them.
            bool bFeatureFound = false;
            bool bTopLevelSiteCollectionFound = false;
            bool bTopLevelConfigured = false;
            bool bTopLevelFeatureActive = false;

            foreach (SPSite site in wapp.Sites)
            {
                bool bTopLevelSite = IsTopLevelSiteCollection(site);
                if (bTopLevelSite) bTopLevelSiteCollectionFound = true;

                ShowInfo("Site: " + site.Url);
                try
                {
                    // The root web is disposed right after the rights check; a continue here still
                    // runs the finally below, so the site is disposed on every path.
                    using (SPWeb root = site.RootWeb)
                    {
                        if (!root.DoesUserHavePermissions(SPBasePermissions.ManagePermissions))
                        {
                            ShowInfo("You have no rights for site-collection " + site.Url);
                            continue;
                        }
                    }
                    // Set only after the rights check, so a top-level site collection without
                    // manage rights never triggers the "not active on the top-level" failure.
                    if (bTopLevelSite) bTopLevelConfigured = true;
                    if (site.Features[featureId] == null)
                    {
                        ShowInfo("Feature is not activated on site: " + site.Url);
                        continue;
                    }
                    ShowInfo("Feature is active");
                    bFeatureFound = true;
                    if (bTopLevelSite) bTopLevelFeatureActive = true;
                }
                catch (Exception ex)
                {
                    // An exception while reading a site collection only warns and moves on; that
                    // site then counts neither as configured nor as having the feature.
                    ShowWarning("Cannot check site-collection " + site.Url + ". Exception: " + ex.Message);
                }
                finally
                {
                    site.Dispose();
                }
            }

            // Example: the root site collection at "/" is manageable but lacks the feature while
            // "/sites/a" has it; bFeatureFound is true, yet this branch returns false.
            if (bTopLevelSiteCollectionFound && bTopLevelConfigured && !bTopLevelFeatureActive)
            {
                ShowInfo("Feature is not active on the top-level site collection");
                return false;
            }

            if (!bFeatureFound)
            {
                ShowInfo("Feature is not active on any managed site collection");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes everything the setup created, per manageable site collection: deactivates the
        /// helper and main features, strips the column from libraries in two passes over AllWebs,
        /// deletes content-type links and site columns, uninstalls the app in each web, then
        /// deletes the system lists on the root web. Failures mostly warn and the cleanup goes on
        /// with the next step or site.
        /// </summary>
        public void RemovePreviewFromApplication()
        {
            Guid featureId = GetFeatureID("QuaviVan_QuaviVan");
            Guid helperFeatureId = GetFeatureID("QuaviVan_QuaviVanHelper");

            // A missing main feature definition does not stop the cleanup; the featureId checks
            // below then skip only the deactivation of that feature.
            if (featureId == Guid.Empty)
            {
                ShowWarning("Feature 'Lorlevo Document Preview 2026' cannot be found. Cleanup will continue.");
            }

            foreach (SPSite site in wapp.Sites)
            {
                ShowInfo("Site: " + site.Url);
                using (SPWeb root = site.RootWeb)
                {
                    if (!root.DoesUserHavePermissions(SPBasePermissions.ManagePermissions))
                    {
                        ShowInfo("You have no rights for site-collection " + site.Url);
                        site.Dispose();
                        continue;
                    }
                }

                try
                {
                    // The helper feature is deactivated before the main one, each in its own try
                    // so a failure of one still lets the other run.
                    if (helperFeatureId != Guid.Empty && site.Features[helperFeatureId] != null)
                    {
                        ShowInfo("Deactivating helper feature");
                        site.Features.Remove(helperFeatureId);
                    }
                }
                catch (Exception ex)
                {
                    ShowWarning("Cannot deactivate 'Lorlevo Document Preview 2026 Helper' feature on site: " + site.Url + ex.Message);
                }

                try
                {
                    if (featureId != Guid.Empty && site.Features[featureId] != null)
                    {
                        ShowInfo("Deactivating main feature");
                        site.Features.Remove(featureId);
                    }
                }
                catch (Exception ex)
                {
                    ShowWarning("Cannot deactivate 'Lorlevo Document Preview 2026' feature on site: " + site.Url + ex.Message);
                }

                // Reading AllWebs can throw when the caller lacks rights; that case disposes the
                // site and skips it without touching any web.
                SPWebCollection oWebs = null;

                try
                {
                    oWebs = site.AllWebs;
                }
                catch
                {
                    ShowInfo("You have no rights for site-collection " + site.Url);
                    site.Dispose();
                    continue;
                }

                try
                {
                    // First pass over the webs: strips the column from each eligible document
                    // library, then deletes the per-web data lists by title.
                    foreach (SPWeb web in oWebs)
                    {
                        try
                        {
                            ShowInfo("Web: " + web.Title);
                        }
                        catch
                        {
                        }

                        try
                        {
                            web.AllowUnsafeUpdates = true;

                            for (int i = 0; i < web.Lists.Count; i++)
                            {
                                SPList lst = web.Lists[i];

                                // Hidden lists and the four product lists named here are skipped,
                                // so only visible user document libraries reach
                                // RemovePreviewFromList.
                                if (lst.Hidden || lst.Title == "Lorlevo Preview Receiver" || lst.Title == "Lorlevo Preview Data" || lst.Title == "Lorlevo Job List Data" || lst.Title == "Lorlevo Job Data")
                                {
                                }
                                else
                                {
                                    if (lst.BaseType == SPBaseType.DocumentLibrary)
                                    {
                                        RemovePreviewFromList(lst);
                                    }
                                }
                            }

                            ShowInfo("Remove Preview Data");

                            // Each list is deleted in its own try, so a failure on one list only
                            // warns and the others are still attempted; TryGetList returns null
                            // for a missing title, which is skipped.
                            try
                            {
                                SPList lstPreviewData = web.Lists.TryGetList("Lorlevo Preview Data");
                                if (lstPreviewData != null) lstPreviewData.Delete();
                            }
                            catch (Exception)
                            {
                                ShowWarning("Site: " + site.Url + " Remove List Lorlevo Preview Data failed.");
                            }

                            try
                            {
                                SPList lstPreviewReceiver = web.Lists.TryGetList("Lorlevo Preview Receiver");
                                if (lstPreviewReceiver != null) lstPreviewReceiver.Delete();
                            }
                            catch (Exception)
                            {
                                ShowWarning("Site: " + site.Url + " Remove List Lorlevo Preview Receiver failed.");
                            }
                            try
                            {
                                SPList lstPreviewReceiver = web.Lists.TryGetList("Lorlevo Notes List");
                                if (lstPreviewReceiver != null) lstPreviewReceiver.Delete();
                            }
                            catch (Exception)
                            {
                                ShowWarning("Site: " + site.Url + " Remove List Lorlevo Notes List failed.");
                            }
                        }
                        finally
                        {
                            web.Dispose();
                        }
                    }
                }
                catch
                {
                    ShowInfo("You have no rights for site-collection " + site.Url);
                    site.Dispose();
                    continue;
                }

                ShowInfo("Clear Content Type");

                try
                {
                    // Runs between the two passes over the webs: removes the content-type links on
                    // the root web, then deletes the site columns from the root web.
                    RemoveFieldFromContentType(site);
                }
                catch (Exception ex)
                {
                    ShowWarning("Field Remove from Content Type Document failed. Exception: " + ex.Message);
                }

                // Second pass over the same web collection: repeats RemovePreviewFromList, adds
                // the loose sweep of legacy-named fields, and uninstalls the app from each web.
                // Errors for a single list, or for a whole web, are swallowed here without a
                // warning.
                foreach (SPWeb web in oWebs)
                {
                    try
                    {
                        ShowInfo("Web: " + web.Title);
                    }
                    catch
                    {
                    }
                    try
                    {

                        web.AllowUnsafeUpdates = true;

                        for (int i = 0; i < web.Lists.Count; i++)
                        {
                            try
                            {
                                SPList lst = web.Lists[i];


                                if (lst.Hidden || lst.Title == "Lorlevo Preview Receiver" || lst.Title == "Lorlevo Preview Data" || lst.Title == "Lorlevo Job List Data" || lst.Title == "Lorlevo Job Data")
                                {
                                }
                                else
                                {
                                    if (lst.BaseType == SPBaseType.DocumentLibrary)
                                    {
                                        ShowInfo("List " + lst.Title + ", looking for Preview field.");
                                        RemovePreviewFromList(lst);
                                        // Walks backwards because deleting shifts later indexes.
                                        // This catches leftover fields whose internal names
                                        // contain both "Lorlevo" and "Preview", beyond the exact
                                        // column already removed by RemovePreviewFromList.
                                        for (int n = lst.Fields.Count - 1; n >= 0; n--)
                                        {
                                            SPField fld = lst.Fields[n];
                                            if (IsLegacyPreviewField(fld))
                                            {
                                                try
                                                {
                                                    PrepareFieldForDeletion(fld);
                                                    lst.Fields.Delete(fld.InternalName);
                                                    lst.Update();
                                                }
                                                catch (Exception ex)
                                                {
                                                    ShowWarning("Cannot delete legacy Preview field from list '" + lst.Title + "'. Field: " + fld.InternalName + ". Exception: " + ex.Message);
                                                }
                                            }
                                        }
                                     
                                    }
                                }

                            }
                            catch
                            {

                            }
                        }

                        // Called once per web after its lists are handled; its own try blocks turn
                        // failures into warnings.
                        UninstallModernPreviewAppFromWeb(site, web);
                    }
                    catch
                    {
                    }
                    finally
                    {
                        web.Dispose();
                    }
                }

                // The job and exclusion lists exist only on the root web, so they are deleted
                // there once per site collection, after all webs have been processed.
                ShowInfo("Remove System Data");
                using (SPWeb web = site.RootWeb)
                {
                    web.AllowUnsafeUpdates = true;

                    
                    try
                    {
                        SPList lstJobListData = web.Lists.TryGetList("Lorlevo Job List Data");
                        if (lstJobListData != null) lstJobListData.Delete();
                    }
                    catch (Exception)
                    {
                        ShowWarning("Site: " + site.Url + " Remove List Lorlevo Job List Data failed.");
                    }

                    try
                    {
                        SPList lstJobListData = web.Lists.TryGetList("Lorlevo Excluded Libraries");
                        if (lstJobListData != null) lstJobListData.Delete();
                    }
                    catch (Exception)
                    {
                        ShowWarning("Site: " + site.Url + " Remove List Lorlevo Excluded Libraries failed.");
                    }
                    
                    try
                    {
                        SPList lstJobData = web.Lists.TryGetList("Lorlevo Job Data");
                        if (lstJobData != null) lstJobData.Delete();
                    }
                    catch (Exception)
                    {
                        ShowWarning("Site: " + site.Url + " Remove List Lorlevo Job Data failed.");
                    }


                }

                // Disposes the site on the normal path; every early continue above disposes it
                // before leaving.
                site.Dispose();
            }
        }

        /// <summary>
        /// Queues items of preview libraries for processing through pc.SystemAddItemToJobList.
        /// Guid.Empty for siteID, webID or listID means no filter at that level; otherwise only the
        /// matching site, web or list is visited. The column is added to a library first if it is
        /// missing, and a library where that fails is skipped with a warning.
        /// </summary>
        public void ReindexDocuments(bool docsWithPreview, Guid siteID, Guid webID, Guid listID, bool imagesOnly = false)
        {
            foreach (SPSite site in wapp.Sites)
            {
                // Example: a given siteID skips every other site collection before any rights
                // check or logging, but the finally below still disposes each skipped SPSite.
                if (siteID != Guid.Empty && site.ID != siteID) continue; 
                try
                {
                    ShowInfo("Site: " + site.Url);

                    using (SPWeb root = site.RootWeb)
                    {
                        if (!root.DoesUserHavePermissions(SPBasePermissions.ManagePermissions))
                        {
                            ShowInfo("You have no rights for site-collection " + site.Url);
                            continue;
                        }
                        
                    }

                    using (SPWeb rootWeb = site.RootWeb)
                    {
                        SPWebCollection oWebs = null;

                        try
                        {
                            oWebs = site.AllWebs;
                        }
                        catch
                        {
                            ShowInfo("You have no rights for site-collection " + site.Url);
                            continue;
                        }

                        try
                        {
                            foreach (SPWeb web in oWebs)
                            {
                                if (webID != Guid.Empty && webID != web.ID) continue;
                                try
                                {
                                    ShowInfo("Web: " + web.Title);
                                }
                                catch
                                {
                                }

                                try
                                {
                                    web.AllowUnsafeUpdates = true;

                                    for (int i = 0; i < web.Lists.Count; i++)
                                    {
                                        SPList lst = web.Lists[i];

                                        if (listID != Guid.Empty && listID != lst.ID) continue;

                                        // PreviewListFilter decides which libraries count; lists
                                        // it rejects are passed over with no message.
                                        if (!PreviewListFilter.IsPreviewCandidateLibrary(lst))
                                        {
                                        }
                                        else
                                        {
                                            try
                                            {
                                                ShowInfo("List " + lst.Title + " Views");
                                            }
                                            catch
                                            {
                                            }
                                            
                                            // EnsurePreviewFieldOnList both checks and, if needed,
                                            // adds the column and sets its rendering, so a library
                                            // prepared here keeps the column after the reindex.
                                            if (!EnsurePreviewFieldOnList(web, lst))
                                            {
                                                ShowWarning("List " + lst.Title + " does not contain Preview field and cannot be prepared.");
                                            }
                                            else
                                            {
  
                                                SPListItemCollection items = lst.Items;


                                                PreviewCommon pc = new PreviewCommon();

                                                // Progress is reported per library: InitProgress
                                                // with the library's item count, then OnProgress for
                                                // each item and EndProgress(0) once the loop is
                                                // done.
                                                if (InitProgress != null) InitProgress(items.Count);

                                                int iCount = 0;

                                                foreach (SPListItem item in items)
                                                {
                                                    iCount++;

                                                    if (OnProgress != null) OnProgress(iCount);
                                                    try
                                                    {


                                                        if (lst.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview"))
                                                        {
                                                            string strIcon = item["DocIcon"].ToString().ToLower();

                                                            // bImage can only be true when imagesOnly is set;
                                                            // DocIcon is compared lowercased, so "PNG" and "png"
                                                            // both match.
                                                            bool bImage = imagesOnly && (strIcon == "tif" || strIcon == "tiff" || strIcon == "jpg" || strIcon == "jpeg" || strIcon == "bmp" || strIcon == "png" || strIcon == "gif" || strIcon == "emf" || strIcon == "exif" || strIcon == "ico" || strIcon == "wmf" || strIcon == "txt");
                                                            

                                                            object oPreview = item["Lorlevo_x0020_Document_x0020_Preview"];

                                                            // An item is queued if it is an image under
                                                            // imagesOnly, if docsWithPreview is set, or if its
                                                            // preview value is null or empty. Example:
                                                            // imagesOnly true, docsWithPreview false: a ".jpg"
                                                            // with a value is queued, a ".docx" with a value is
                                                            // not, and a ".docx" with an empty value is queued.
                                                            if (bImage || docsWithPreview || oPreview == null || string.IsNullOrEmpty(oPreview.ToString()))
                                                            {
                                                                pc.SystemAddItemToJobList(site, rootWeb, item, "Reindexdocuments");
                                                            }

                                                        }
                                                    }
                                                    catch (Exception ex)
                                                    {
                                                        // A failure for one item, including a missing
                                                        // DocIcon value, is reported as an error and the
                                                        // loop continues with the next item.
                                                        ShowError("Site: " + site.Url + "; Web: " + web.Title + "; List: " + lst.Title + "; SystemAddItemToJobList failed: " + ex.Message);
                                                    }
                                                }

                                                if (EndProgress != null) EndProgress(0);
                                            }
                                        }
                                    }
                                }
                                finally
                                {
                                    web.Dispose();
                                }
                            }
                        }
                        catch
                        {
                            ShowInfo("You have no rights for site-collection " + site.Url);
                            continue;
                        }
                    }
                }
                finally
                {
                    site.Dispose();
                }
            }

        }


        /// <summary>
        /// Sets the preview up on every manageable site collection: activates both features,
        /// creates the site column, reads the exclusion list, creates the job lists, then adds the
        /// column to every candidate library and its visible non-grid views. Returns false if the
        /// feature definition is missing, if no site collection reached the end, or if a top-level
        /// site collection exists but was not configured.
        /// </summary>
        public bool AddPreviewToApplication()
        {
            Guid featureId = GetFeatureID("QuaviVan_QuaviVan");
            Guid helperFeatureId = GetFeatureID("QuaviVan_QuaviVanHelper");
            if (featureId == Guid.Empty)
            {
                ShowError("Feature 'Lorlevo Document Preview 2026' cannot be found. Please check solution deployment status");
                return false;
            }

            bool bSomeSiteConfigured = false;
            bool bTopLevelSiteConfigured = false;
            bool bTopLevelSiteFound = false;

            foreach (SPSite site in wapp.Sites)
            {
                bool bTopLevelSite = IsTopLevelSiteCollection(site);
                if (bTopLevelSite) bTopLevelSiteFound = true;

                ShowInfo("Site: " + site.Url);

                List<ExcludedItem> oExcludedItems;

                try
                {
                    using (SPWeb root = site.RootWeb)
                    {
                        if (!root.DoesUserHavePermissions(SPBasePermissions.ManagePermissions))
                        {
                            ShowInfo("You have no rights for site-collection " + site.Url);
                            site.Dispose();
                            continue;
                        }
                    }

                    // The main feature is activated before the helper; an already active feature
                    // is left as is, so running setup again does not reactivate it.
                    if (site.Features[featureId] == null)
                    {
                        ShowInfo("Activating main feature");
                        site.Features.Add(featureId);
                    }
                    else
                        ShowInfo("Main feature is already activated");

                    if (site.Features[helperFeatureId] == null)
                    {
                        ShowInfo("Activating helper feature");
                        site.Features.Add(helperFeatureId);
                    }
                    else
                        ShowInfo("Helper feature is already activated");
                }
                catch (Exception ex)
                {
                    ShowWarning("Cannot activate on of the Document Preview features on site: " + site.Url + ". Site will not be configured. Exception: " + ex.Message);
                    site.Dispose();
                    continue;
                }

                try
                {
                    // A false result means the site column could not be created or has the wrong
                    // type; the site is then skipped before any list is changed.
                    if (!AddFieldToContentType(site))
                    {
                        site.Dispose();
                        continue;
                    }
                }
                catch (Exception ex)
                {
                    ShowWarning("Content Type Document Extension failed. Site: " + site.Url + " will not be configured. Exception: " + ex.Message);
                    site.Dispose();
                    continue;
                }


                // Each row of the root web's exclusion list names a web id in its Title field and
                // a list id in its "List" field; those libraries get the column removed from their
                // views instead of added.
                oExcludedItems = new List<ExcludedItem>();

                using (SPWeb root = site.RootWeb)
                {
                    root.AllowUnsafeUpdates = true;

                    SPList lstExcludedLibs = root.Lists.TryGetList("Lorlevo Excluded Libraries");

                    try
                    {
                        if (lstExcludedLibs != null)
                        {
                            SPField webField = lstExcludedLibs.Fields.GetFieldByInternalName("Title");


                            foreach (SPListItem itm in lstExcludedLibs.Items)
                            {
                                try
                                {
                                    ExcludedItem ei = new ExcludedItem();
                                    // A row whose values are missing or are not GUID text throws
                                    // here and is skipped, so one bad row does not stop the others
                                    // being read.
                                    ei.WebID = new Guid(itm[webField.Id].ToString());
                                    ei.ListID = new Guid(itm["List"].ToString());
                                    oExcludedItems.Add(ei);
                                }
                                catch
                                {
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                    try
                    {
                        PreviewCommon pc = new PreviewCommon();
                        // Both job lists must be created; a failure of either skips the whole site
                        // collection, which then does not count as configured.
                        pc.CreateJobListDataList(site, root);
                    }
                    catch (Exception ex)
                    {
                        ShowWarning("Site: " + site.Url + " CreateJobListDataList failed. Site: " + site.Url + " will not be configured. Exception: " + ex.Message);
                        site.Dispose();
                        continue;
                    }

                    try
                    {
                        PreviewCommon pc = new PreviewCommon();
                        pc.CreateJobDataList(site.ID);
                    }
                    catch (Exception ex)
                    {
                        ShowWarning("Site: " + site.Url + " CreateJobDataList failed. Site: " + site.Url + " will not be configured. Exception: " + ex.Message);
                        site.Dispose();
                        continue;
                    }

                    SPWebCollection oWebs = null;

                    try
                    {
                        oWebs = site.AllWebs;
                    }
                    catch
                    {
                        ShowInfo("You have no rights for site-collection " + site.Url);
                        site.Dispose();
                        continue;
                    }

                    try
                    {
                        foreach (SPWeb web in oWebs)
                        {
                            try
                            {
                                ShowInfo("Web: " + web.Title);
                            }
                            catch
                            {
                            }

                            try
                            {
                                web.AllowUnsafeUpdates = true;
                                for (int i = 0; i < web.Lists.Count; i++)
                                {
                                    SPList lst = web.Lists[i];

                                    if (!PreviewListFilter.IsPreviewCandidateLibrary(lst))
                                    {
                                    }
                                    else
                                    {
                                        bool bHide = false;

                                        SPListExperience listExperience;
                                        try
                                        {
                                            foreach (ExcludedItem itm in oExcludedItems)
                                            {
                                                // An excluded library has the column taken out of
                                                // its visible views, but the column itself stays on
                                                // the list; bHide then keeps the add branch below
                                                // from running.
                                                if (itm.WebID == web.ID && itm.ListID == lst.ID)
                                                {
                                                    for (int v = 0; v < lst.Views.Count; v++)
                                                    {
                                                        SPView view = lst.Views[v];
                                                        if (!view.Hidden)
                                                        {
                                                            EventFiringHandler oNewHandler = new EventFiringHandler();
                                                            oNewHandler.DisableHandleEventFiring();
                                                            try
                                                            {
                                                                try
                                                                {
                                                                    if (view.ViewFields.Exists("Lorlevo_x0020_Document_x0020_Preview"))
                                                                    {
                                                                        view.ViewFields.Delete("Lorlevo_x0020_Document_x0020_Preview");
                                                                    }
                                                                    view.Update();
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    ShowWarning("List: " + lst.Title + "; View: " + view.Title + " Update failed: " + ex.Message);
                                                                    // A failed view update warns and moves to the next
                                                                    // view; the finally still turns event firing back on
                                                                    // first.
                                                                    continue;
                                                                }
                                                            }
                                                            finally
                                                            {
                                                                oNewHandler.EnableHandleEventFiring();
                                                            }
                                                        }
                                                    }
                                                    bHide = true;
                                                    break;
                                                }
                                            }

                                        }
                                        catch
                                        {
                                        }

                                        if (!bHide)
                                        {


                                            try
                                            {
                                                ShowInfo("Extending List " + lst.Title + " Views");
                                            }
                                            catch
                                            {
                                            }

                                            // The list's experience setting is read before the
                                            // column is added and put back after it and after each
                                            // view update, so the library keeps the classic,
                                            // modern or automatic mode it had.
                                            listExperience = GetListExperienceOptions(lst);

                                            if (EnsurePreviewFieldOnList(web, lst))
                                            {
                                                RestoreListExperienceOptions(lst, listExperience);
                                                for (int v = 0; v < lst.Views.Count; v++)
                                                {
                                                    SPView view = lst.Views[v];
                                                    bool gridView = false;
                                                    try
                                                    {
                                                        // Grid views are left alone, as are hidden views;
                                                        // any error reading the view type counts as "not
                                                        // grid".
                                                        gridView = !string.IsNullOrEmpty(view.Type) && view.Type == "GRID";
                                                    }
                                                    catch
                                                    {
                                                    }
                                                    if (!view.Hidden && !gridView)
                                                    {
                                                        EventFiringHandler oNewHandler = new EventFiringHandler();
                                                        oNewHandler.DisableHandleEventFiring();
                                                        try
                                                        {
                                                            try
                                                            {
                                                                if (!view.ViewFields.Exists("Lorlevo_x0020_Document_x0020_Preview"))
                                                                {
                                                                    view.ViewFields.Add("Lorlevo_x0020_Document_x0020_Preview");
                                                                }

                                                                // Whether it was just added or already present, the
                                                                // column is moved to position 0, so each run leaves
                                                                // it as the first column in every eligible view.
                                                                view.ViewFields.MoveFieldTo("Lorlevo_x0020_Document_x0020_Preview", 0);
                                                                view.Update();
                                                                RestoreListExperienceOptions(lst, listExperience);
                                                            }
                                                            catch (Exception ex)
                                                            {
                                                                ShowWarning("List: " + lst.Title + "; View: " + view.Title + " Update failed: " + ex.Message);
                                                                continue;
                                                            }
                                                        }
                                                        finally
                                                        {
                                                            oNewHandler.EnableHandleEventFiring();
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            finally
                            {
                                web.Dispose();
                            }
                        }
                    }
                    catch
                    {
                        ShowInfo("You have no rights for site-collection " + site.Url);
                        site.Dispose();
                        continue;
                    }
                }

                // Reached only when every step for this site passed without an early continue;
                // warnings from single lists or views do not prevent it.
                bSomeSiteConfigured = true;
                if (bTopLevelSite) bTopLevelSiteConfigured = true;
                site.Dispose();
            }

            if (!bSomeSiteConfigured)
            {
                ShowError("Document Preview was not configured on any site collection.");
                return false;
            }

            // A top-level site collection skipped for missing rights also makes setup fail here,
            // unlike GetConfigStatus, which ignores a top-level site collection it cannot manage.
            if (bTopLevelSiteFound && !bTopLevelSiteConfigured)
            {
                ShowError("Document Preview was not configured on the top-level site collection.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Removes the links from the root web's content types first, then deletes the matching
        /// site columns on the root web.
        /// </summary>
        private void RemoveFieldFromContentType(SPSite site)
        {
            RemovePreviewFieldFromSiteContentTypes(site);

            using (SPWeb rootWeb = site.RootWeb)
            {
                rootWeb.AllowUnsafeUpdates = true;
                DeletePreviewSiteColumns(rootWeb);
            }
        }

        /// <summary>
        /// Runs only the content-type part of the cleanup on every manageable site collection: site
        /// content types on the root web first, then the content types of every list in every web.
        /// Fields, item values and lists are left in place.
        /// </summary>
        public void RemovePreviewFieldFromContentTypesOnly()
        {
            foreach (SPSite site in wapp.Sites)
            {
                try
                {
                    ShowInfo("Site: " + site.Url);
                    using (SPWeb root = site.RootWeb)
                    {
                        if (!root.DoesUserHavePermissions(SPBasePermissions.ManagePermissions))
                        {
                            ShowInfo("You have no rights for site-collection " + site.Url);
                            continue;
                        }
                    }

                    RemovePreviewFieldFromSiteContentTypes(site);
                    RemovePreviewFieldFromListContentTypes(site);
                }
                catch (Exception ex)
                {
                    ShowWarning("Legacy Preview field content type cleanup failed on site: " + site.Url + ". Exception: " + ex.Message);
                }
                finally
                {
                    site.Dispose();
                }
            }
        }

        /// <summary>
        /// True when the server-relative URL is "/" or empty; for example "/" gives true and
        /// "/sites/hr" gives false. Any exception while reading the URL counts as not top-level.
        /// </summary>
        private bool IsTopLevelSiteCollection(SPSite site)
        {
            if (site == null) return false;
            try
            {
                string relativeUrl = site.ServerRelativeUrl;
                return string.IsNullOrEmpty(relativeUrl) || relativeUrl == "/";
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Order per library: drop the column from views, unlink it from the list's content types,
        /// null out stored values, then delete the list field. Each step catches and reports its
        /// own failures, so a later step still runs if an earlier one fails.
        /// </summary>
        private void RemovePreviewFromList(SPList lst)
        {
            if (lst == null) return;

            RemovePreviewFieldFromViews(lst);
            RemovePreviewFieldFromContentTypes(lst.ContentTypes, "list '" + lst.Title + "'", false);
            ClearPreviewFieldValues(lst);
            DeletePreviewFieldFromList(lst);
        }

        /// <summary>
        /// Hidden views are skipped; a view is only updated when it actually contains the column.
        /// </summary>
        private void RemovePreviewFieldFromViews(SPList lst)
        {
            try
            {
                ShowInfo("Deleting Preview from Views of List " + lst.Title);
            }
            catch
            {
            }

            for (int v = 0; v < lst.Views.Count; v++)
            {
                SPView view = lst.Views[v];
                if (view.Hidden) continue;

                // A new EventFiringHandler is created per view and event firing is turned back on
                // in the finally, even when the update fails.
                EventFiringHandler oNewHandler = new EventFiringHandler();
                oNewHandler.DisableHandleEventFiring();
                try
                {
                    try
                    {
                        if (view.ViewFields.Exists("Lorlevo_x0020_Document_x0020_Preview"))
                        {
                            view.ViewFields.Delete("Lorlevo_x0020_Document_x0020_Preview");
                            view.Update();
                        }
                    }
                    catch (Exception ex)
                    {
                        ShowWarning("List: " + lst.Title + "; View: " + view.Title + " Update failed: " + ex.Message);
                        continue;
                    }
                }
                finally
                {
                    oNewHandler.EnableHandleEventFiring();
                }
            }
        }

        /// <summary>
        /// Only content types that link the column are touched; updateChildren is passed through
        /// unchanged to each one.
        /// </summary>
        private void RemovePreviewFieldFromContentTypes(SPContentTypeCollection contentTypes, string scopeName, bool updateChildren)
        {
            if (contentTypes == null) return;

            for (int i = 0; i < contentTypes.Count; i++)
            {
                SPContentType ct = contentTypes[i];
                SPFieldLink previewLink = TryGetPreviewFieldLink(ct);
                if (previewLink == null) continue;

                RemovePreviewFieldFromContentType(ct, scopeName, updateChildren);
            }
        }

        /// <summary>
        /// Removes the column link from every content type on the root web, Document first, in up
        /// to three rounds. Each round collects the ids that still have the link and returns as
        /// soon as none are left, so a link that stays after the third round is left in place.
        /// </summary>
        private void RemovePreviewFieldFromSiteContentTypes(SPSite site)
        {
            if (site == null) return;

            Guid rootWebId = Guid.Empty;
            using (SPWeb rootWeb = site.RootWeb)
            {
                rootWebId = rootWeb.ID;
            }

            // Each round collects ids from a freshly opened root web, so links already removed or
            // pushed down to child types in the previous round are not counted again.
            for (int attempt = 0; attempt < 3; attempt++)
            {
                List<string> contentTypeIds = new List<string>();

                using (SPWeb rootWeb = site.OpenWeb(rootWebId))
                {
                    rootWeb.AllowUnsafeUpdates = true;

                    for (int i = 0; i < rootWeb.ContentTypes.Count; i++)
                    {
                        SPContentType ct = rootWeb.ContentTypes[i];
                        if (TryGetPreviewFieldLink(ct) != null) contentTypeIds.Add(ct.Id.ToString());
                    }
                }

                if (contentTypeIds.Count == 0) return;

                // The sort puts the Document content type first, so its update with updateChildren
                // can remove the link from derived content types before they are visited one by
                // one.
                contentTypeIds.Sort(CompareContentTypeIdsForPreviewRemoval);
                foreach (string ctId in contentTypeIds)
                {
                    using (SPWeb rootWeb = site.OpenWeb(rootWebId))
                    {
                        rootWeb.AllowUnsafeUpdates = true;

                        SPContentType ct = null;
                        try
                        {
                            // Each id is resolved in a new SPWeb opened by id; a content type that
                            // can no longer be found, or no longer has the link, is skipped.
                            ct = rootWeb.ContentTypes[new SPContentTypeId(ctId)];
                        }
                        catch
                        {
                        }

                        if (ct == null || TryGetPreviewFieldLink(ct) == null)
                        {
                            continue;
                        }

                        // Child content types are updated only for Document and only in the first
                        // round; later rounds handle any remaining types individually.
                        bool updateChildren = attempt == 0 && string.Equals(ctId, "0x0101", StringComparison.OrdinalIgnoreCase);
                        RemovePreviewFieldFromContentType(ct, "site '" + site.Url + "'", updateChildren);
                    }
                }
            }
        }

        /// <summary>
        /// Visits all lists of all webs, hidden ones too, and unlinks the column from their content
        /// types. A failure inside one web warns and goes on with the next web, and each web is
        /// disposed in the finally.
        /// </summary>
        private void RemovePreviewFieldFromListContentTypes(SPSite site)
        {
            if (site == null) return;

            SPWebCollection webs = null;
            try
            {
                webs = site.AllWebs;
            }
            catch
            {
                ShowInfo("You have no rights for site-collection " + site.Url);
                return;
            }

            foreach (SPWeb web in webs)
            {
                try
                {
                    web.AllowUnsafeUpdates = true;
                    for (int i = 0; i < web.Lists.Count; i++)
                    {
                        SPList lst = web.Lists[i];
                        RemovePreviewFieldFromContentTypes(lst.ContentTypes, "list '" + lst.Title + "'", false);
                    }
                }
                catch (Exception ex)
                {
                    ShowWarning("Cannot clean list content types in web '" + web.Url + "'. Exception: " + ex.Message);
                }
                finally
                {
                    web.Dispose();
                }
            }
        }

        /// <summary>
        /// Returns true as soon as any manageable site collection's Document content type links the
        /// column; the finally still disposes that site. Sites without rights or that fail to read
        /// are skipped.
        /// </summary>
        private bool PreviewFieldExistsInContentTypes()
        {
            foreach (SPSite site in wapp.Sites)
            {
                try
                {
                    ShowInfo("Checking Preview field in Document content type. Site: " + site.Url);
                    using (SPWeb root = site.RootWeb)
                    {
                        if (!root.DoesUserHavePermissions(SPBasePermissions.ManagePermissions))
                        {
                            ShowInfo("You have no rights for site-collection " + site.Url + ". Document content type check will be skipped.");
                            continue;
                        }
                    }

                    if (PreviewFieldExistsInSiteContentTypes(site))
                    {
                        ShowInfo("Preview field was found in Document content type. Site: " + site.Url);
                        return true;
                    }

                    ShowInfo("Preview field was not found in Document content type. Site: " + site.Url);
                }
                catch (Exception ex)
                {
                    ShowWarning("Cannot check Preview field in Document content type. Site: " + site.Url + ". Exception: " + ex.Message);
                }
                finally
                {
                    site.Dispose();
                }
            }

            return false;
        }

        /// <summary>
        /// Checks only the Document content type (id 0x0101) on the root web; a missing type or any
        /// read error gives false.
        /// </summary>
        private bool PreviewFieldExistsInSiteContentTypes(SPSite site)
        {
            if (site == null) return false;

            using (SPWeb rootWeb = site.RootWeb)
            {
                try
                {
                    SPContentType documentContentType = rootWeb.ContentTypes[new SPContentTypeId("0x0101")];
                    if (documentContentType == null)
                    {
                        ShowInfo("Document content type was not found. Site: " + site.Url);
                        return false;
                    }

                    bool hasPreview = TryGetPreviewFieldLink(documentContentType) != null;
                    ShowInfo("Document content type '" + documentContentType.Name + "' has Preview field: " + hasPreview);
                    return hasPreview;
                }
                catch (Exception ex)
                {
                    ShowWarning("Cannot read Document content type. Site: " + site.Url + ". Exception: " + ex.Message);
                    return false;
                }
            }
        }

        /// <summary>
        /// Orders "0x0101" before every other id, then the rest ordinally, ignoring case. Example:
        /// "0x0120", "0x0101", "0x010100AB" sort to "0x0101", "0x010100AB", "0x0120", since after
        /// the shared "0x01" the fifth character '0' sorts before '2'.
        /// </summary>
        private int CompareContentTypeIdsForPreviewRemoval(string x, string y)
        {
            bool xIsDocument = string.Equals(x, "0x0101", StringComparison.OrdinalIgnoreCase);
            bool yIsDocument = string.Equals(y, "0x0101", StringComparison.OrdinalIgnoreCase);

            if (xIsDocument && !yIsDocument) return -1;
            if (!xIsDocument && yIsDocument) return 1;

            return string.Compare(x, y, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// First clears ReadOnly, Hidden and Required on the link and saves, then deletes the link
        /// and saves again. If unlocking fails, only a warning is written and the delete is still
        /// attempted.
        /// </summary>
        private void RemovePreviewFieldFromContentType(SPContentType ct, string scopeName, bool updateChildren)
        {
            SPFieldLink previewLink = TryGetPreviewFieldLink(ct);
            if (previewLink == null) return;

            try
            {
                previewLink.ReadOnly = false;
                previewLink.Hidden = false;
                previewLink.Required = false;
                UpdateContentType(ct, updateChildren);
            }
            catch (Exception ex)
            {
                ShowWarning("Cannot unlock Preview field link in content type '" + ct.Name + "' in " + scopeName + ". Delete will be attempted. Exception: " + ex.Message);
            }

            try
            {
                ct.FieldLinks.Delete("Lorlevo_x0020_Document_x0020_Preview");
                UpdateContentType(ct, updateChildren);
                ShowInfo("Removed Preview field from content type '" + ct.Name + "' in " + scopeName);
            }
            catch (Exception ex)
            {
                ShowWarning("Cannot remove Preview field from content type '" + ct.Name + "' in " + scopeName + ". Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Tries the normal update first; if it throws, the update is repeated through
        /// UpdateIncludingSealedAndReadOnly. A failure there reaches the caller, which reports it
        /// as a warning.
        /// </summary>
        private void UpdateContentType(SPContentType ct, bool updateChildren)
        {
            try
            {
                ct.Update(updateChildren, false);
            }
            catch
            {
                ct.UpdateIncludingSealedAndReadOnly(updateChildren);
            }
        }

        /// <summary>
        /// Any exception while looking up the link is turned into null, so callers treat it as "no
        /// link".
        /// </summary>
        private SPFieldLink TryGetPreviewFieldLink(SPContentType ct)
        {
            if (ct == null) return null;

            try
            {
                return ct.FieldLinks["Lorlevo_x0020_Document_x0020_Preview"];
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Deletes the exact column repeatedly until it is no longer found, then sweeps every field
        /// whose name contains both "Lorlevo" and "Preview".
        /// </summary>
        private void DeletePreviewSiteColumns(SPWeb web)
        {
            while (true)
            {
                SPField oldField = TryGetPreviewField(web.Fields);
                if (oldField == null) break;

                try
                {
                    ShowInfo("Removing Site Column");
                    PrepareFieldForDeletion(oldField);
                    web.Fields.Delete(oldField.InternalName);
                    web.Update();
                }
                catch (Exception ex)
                {
                    ShowWarning("Cannot delete Preview site column. Exception: " + ex.Message);
                    // Without this break, a delete that keeps failing would find the same field
                    // again and loop forever.
                    break;
                }
            }

            // Goes backwards because each delete shortens the collection; a failed delete warns
            // and the sweep continues with the next lower index.
            for (int n = web.Fields.Count - 1; n >= 0; n--)
            {
                SPField fld = web.Fields[n];
                if (!IsLegacyPreviewField(fld)) continue;

                try
                {
                    PrepareFieldForDeletion(fld);
                    web.Fields.Delete(fld.InternalName);
                    web.Update();
                }
                catch (Exception ex)
                {
                    ShowWarning("Cannot delete legacy Preview site column. Field: " + fld.InternalName + ". Exception: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Returns at once when the list has no column; otherwise it sets the value to null on
        /// every item where it is not null.
        /// </summary>
        private void ClearPreviewFieldValues(SPList lst)
        {
            if (!ContainsPreviewField(lst.Fields)) return;

            ShowInfo("Cleaning items");
            SPQuery query = new SPQuery();
            // The CAML filter returns only items with a value, so the progress count and the
            // updates skip items that are already empty.
            query.Query = "<Where><IsNotNull><FieldRef Name=\"Lorlevo_x0020_Document_x0020_Preview\" /></IsNotNull></Where>";

            SPListItemCollection items = null;
            try
            {
                items = lst.GetItems(query);
            }
            catch (Exception ex)
            {
                ShowWarning("Cannot query Preview field values in list '" + lst.Title + "'. Exception: " + ex.Message);
                return;
            }

            int iCount = 0;
            if (InitProgress != null) InitProgress(items.Count);
            EventFiringHandler oNewHandler = new EventFiringHandler();
            oNewHandler.DisableHandleEventFiring();
            try
            {
                foreach (SPListItem listItem in items)
                {
                    iCount++;
                    if (OnProgress != null) OnProgress(iCount);

                    try
                    {
                        listItem["Lorlevo_x0020_Document_x0020_Preview"] = null;
                        // SystemUpdate(false) saves without a new version and without changing
                        // Modified or Editor; event firing is off for the whole loop.
                        listItem.SystemUpdate(false);
                    }
                    catch (Exception ex)
                    {
                        ShowWarning("Cannot clear Preview field value. List: " + lst.Title + "; Item ID: " + listItem.ID + ". Exception: " + ex.Message);
                    }
                }
            }
            finally
            {
                oNewHandler.EnableHandleEventFiring();
                if (EndProgress != null) EndProgress(0);
            }
        }

        /// <summary>
        /// Does nothing when the list has no column; the field is unlocked first, and a failed
        /// delete is reported as a warning.
        /// </summary>
        private void DeletePreviewFieldFromList(SPList lst)
        {
            SPField previewField = TryGetPreviewField(lst.Fields);
            if (previewField == null) return;

            EventFiringHandler oNewHandler = new EventFiringHandler();
            oNewHandler.DisableHandleEventFiring();
            try
            {
                PrepareFieldForDeletion(previewField);
                lst.Fields.Delete(previewField.InternalName);
                lst.Update();
                ShowInfo("Removed Preview field from list " + lst.Title);
            }
            catch (Exception ex)
            {
                ShowWarning("Cannot delete Preview field from list '" + lst.Title + "'. Exception: " + ex.Message);
            }
            finally
            {
                oNewHandler.EnableHandleEventFiring();
            }
        }

        /// <summary>
        /// GetFieldByInternalName throws when the name is missing; that, and any other exception,
        /// becomes null here.
        /// </summary>
        private SPField TryGetPreviewField(SPFieldCollection fields)
        {
            if (fields == null) return null;
            try
            {
                return fields.GetFieldByInternalName("Lorlevo_x0020_Document_x0020_Preview");
            }
            catch
            {
                return null;
            }
        }

        private bool ContainsPreviewField(SPFieldCollection fields)
        {
            return TryGetPreviewField(fields) != null;
        }

        /// <summary>
        /// A loose match on substrings: any internal name containing both "Lorlevo" and "Preview",
        /// case-sensitive, counts. This includes the current exact column.
        /// </summary>
        private bool IsLegacyPreviewField(SPField fld)
        {
            if (fld == null) return false;
            return fld.InternalName.Contains("Lorlevo") && fld.InternalName.Contains("Preview");
        }

        /// <summary>
        /// Clears Sealed, ReadOnlyField, Hidden and Required and sets AllowDeletion, saving only if
        /// something changed. A failure here only warns; the callers still try the delete
        /// afterwards.
        /// </summary>
        private void PrepareFieldForDeletion(SPField fld)
        {
            if (fld == null) return;

            bool changed = false;
            try
            {
                if (fld.Sealed)
                {
                    fld.Sealed = false;
                    changed = true;
                }
                if (fld.ReadOnlyField)
                {
                    fld.ReadOnlyField = false;
                    changed = true;
                }
                if (fld.Hidden)
                {
                    fld.Hidden = false;
                    changed = true;
                }
                if (fld.Required)
                {
                    fld.Required = false;
                    changed = true;
                }
                if (fld.AllowDeletion != true)
                {
                    fld.AllowDeletion = true;
                    changed = true;
                }

                if (changed) fld.Update();
            }
            catch (Exception ex)
            {
                ShowWarning("Cannot prepare field '" + fld.InternalName + "' for deletion. Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Finds app instances in the web and uninstalls every one that matches the modern preview
        /// app, by product id or by the title "Modern Preview Field" in any case. A null list from
        /// GetAppInstances means nothing is done.
        /// </summary>
        private void UninstallModernPreviewAppFromWeb(SPSite site, SPWeb web)
        {
            if (site == null || web == null) return;

            try
            {
                IList<SPAppInstance> appInstances = GetAppInstances(site, web);
                if (appInstances == null) return;

                Guid modernPreviewAppProductId = new Guid(globfunc.cn_modern_preview_app_product_id);

                foreach (SPAppInstance appInstance in appInstances)
                {
                    if (appInstance == null) continue;

                    bool modernPreviewApp =
                        appInstance.ProductId == modernPreviewAppProductId ||
                        string.Equals(appInstance.Title, "Modern Preview Field", StringComparison.OrdinalIgnoreCase);

                    if (!modernPreviewApp) continue;

                    try
                    {
                        // Uninstall returns a job id, which is only logged; a failure for one
                        // instance warns and the loop goes on with the others.
                        Guid jobId = appInstance.Uninstall();
                        ShowInfo("Removing Modern Preview Field app from Site Contents. Web: " + web.Url + "; Job ID: " + jobId);
                    }
                    catch (Exception ex)
                    {
                        ShowWarning("Cannot remove Modern Preview Field app from Site Contents. Web: " + web.Url + ". Exception: " + ex.Message);
                    }
                }
            }
            catch (Exception ex)
            {
                ShowWarning("Cannot enumerate app instances. Web: " + web.Url + ". Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Reads a web's app instances through reflection on types of the SharePoint assembly. It
        /// returns null if SprocWrappers, a four-parameter GetAppInstances or any of the three Sql
        /// types cannot be found, or if the result is not an IList&lt;SPAppInstance&gt;.
        /// </summary>
        private IList<SPAppInstance> GetAppInstances(SPSite site, SPWeb web)
        {
            Type sprocWrappersType = typeof(SPAppInstance).Assembly.GetType("Microsoft.SharePoint.Lifecycle.SprocWrappers");
            if (sprocWrappersType == null) return null;

            MethodInfo getAppInstancesMethod = null;
            // The first method named GetAppInstances with exactly four parameters is taken; the
            // argument array passed in below follows that order.
            foreach (MethodInfo method in sprocWrappersType.GetMethods(BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Public))
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name == "GetAppInstances" && parameters.Length == 4)
                {
                    getAppInstancesMethod = method;
                    break;
                }
            }

            if (getAppInstancesMethod == null) return null;

            Assembly spAssembly = typeof(SPAppInstance).Assembly;
            Type sqlPartitionKeyType = spAssembly.GetType("Microsoft.SharePoint.Utilities.SqlPartitionKey");
            Type sqlSessionType = spAssembly.GetType("Microsoft.SharePoint.Utilities.SqlSession");
            Type sqlSessionIdentityType = spAssembly.GetType("Microsoft.SharePoint.Utilities.SqlSessionIdentity");
            if (sqlPartitionKeyType == null || sqlSessionType == null || sqlSessionIdentityType == null) return null;

            // The partition key is built from the site id, and the session from the site's content
            // database, the current session identity, false, null and that key.
            object partitionKey = Activator.CreateInstance(sqlPartitionKeyType, new object[] { site.ID });
            object currentIdentity = sqlSessionIdentityType.GetField("Current", BindingFlags.Static | BindingFlags.Public).GetValue(null);
            object sqlSession = Activator.CreateInstance(
                sqlSessionType,
                new object[] { site.ContentDatabase, currentIdentity, false, null, partitionKey });

            // The call passes the session, web id, site id and the web's locale LCID; exceptions
            // thrown here reach the caller's catch.
            object result = getAppInstancesMethod.Invoke(null, new object[] { sqlSession, web.ID, site.ID, web.Locale.LCID });
            return result as IList<SPAppInstance>;
        }

        private void AddSiteColumn(Guid siteID)
        {
        }

        /// <summary>
        /// Returns true when the list ends up with the column. An existing column only has its
        /// rendering adjusted; otherwise the site column is found, given the modern renderer, added
        /// to the list, and the list is checked again after Update.
        /// </summary>
        private bool EnsurePreviewFieldOnList(SPWeb web, SPList lst)
        {
            if (lst.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview"))
            {
                EnsurePreviewFieldRenderingOnList(lst);
                return true;
            }

            // With no site column available on the web, in its available fields or on the root
            // web, nothing is added and false is returned.
            SPField sourcePreviewField = GetPreviewSiteField(web);
            if (sourcePreviewField == null)
            {
                ShowWarning("List can't be extended. Site column 'Lorlevo Document Preview' was not found. List: " + lst.Title);
                return false;
            }

            EventFiringHandler oNewHandler = new EventFiringHandler();
            oNewHandler.DisableHandleEventFiring();
            try
            {
                ShowInfo("Adding Preview field to List " + lst.Title);
                EnsureModernPreviewComponentOnField(sourcePreviewField);
                lst.Fields.Add(sourcePreviewField);
                lst.Update();
                // Rendering is set only if the add really gave the list the column, and the same
                // check decides the return value.
                if (lst.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview")) EnsurePreviewFieldRenderingOnList(lst);
                return lst.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview");
            }
            catch (Exception ex)
            {
                ShowWarning("List can't be extended. List " + lst.Title + " doesn't contain Document Preview Field. Exception: " + ex.Message);
                return false;
            }
            finally
            {
                oNewHandler.EnableHandleEventFiring();
            }
        }

        /// <summary>
        /// Looks in three places in order and returns the first match: the web's own fields, the
        /// fields the web can see (including parent webs), then the root web's fields. Errors at
        /// each step are swallowed and the next place is tried.
        /// </summary>
        private SPField GetPreviewSiteField(SPWeb web)
        {
            if (web == null) return null;

            try
            {
                if (web.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview"))
                    return web.Fields.GetFieldByInternalName("Lorlevo_x0020_Document_x0020_Preview");
            }
            catch
            {
            }

            try
            {
                if (web.AvailableFields.ContainsField("Lorlevo_x0020_Document_x0020_Preview"))
                    return web.AvailableFields.GetFieldByInternalName("Lorlevo_x0020_Document_x0020_Preview");
            }
            catch
            {
            }

            try
            {
                SPWeb rootWeb = web.Site.RootWeb;
                if (rootWeb.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview"))
                    return rootWeb.Fields.GetFieldByInternalName("Lorlevo_x0020_Document_x0020_Preview");
            }
            catch
            {
            }

            return null;
        }

        /// <summary>
        /// Points the field at the client-side component id from globfunc and empties its
        /// properties to "{}", saving only if one of them differed.
        /// </summary>
        private void EnsureModernPreviewComponentOnField(SPField fld)
        {
            if (fld == null) return;

            try
            {
                bool changed = false;
                Guid modernPreviewFieldRendererId = new Guid(globfunc.cn_modern_preview_component_id);

                if (fld.ClientSideComponentId != modernPreviewFieldRendererId)
                {
                    fld.ClientSideComponentId = modernPreviewFieldRendererId;
                    changed = true;
                }
                if (fld.ClientSideComponentProperties != "{}")
                {
                    fld.ClientSideComponentProperties = "{}";
                    changed = true;
                }
                if (changed) fld.Update();
            }
            catch (Exception ex)
            {
                ShowWarning("Cannot update Modern Preview Field renderer. Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Sets the list field's JSLink by the list's experience: "New" clears it, "Classic" sets
        /// the layouts script path, and "Auto" or an unreadable setting leaves it unchanged. The
        /// component id is set first, in every case.
        /// </summary>
        private void EnsurePreviewFieldRenderingOnList(SPList lst)
        {
            if (lst == null || !lst.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview")) return;

            SPField fld = lst.Fields.GetFieldByInternalName("Lorlevo_x0020_Document_x0020_Preview");
            EnsureModernPreviewComponentOnField(fld);

            try
            {
                bool changed = false;
                bool modernList = ShouldUseModernPreviewRendering(lst);
                bool classicList = ShouldUseClassicPreviewRendering(lst);

                // Example: a modern library whose column has JSLink set gets it cleared; a classic
                // one that already has the script path stays unchanged, so no Update is made.
                if (modernList && !string.IsNullOrEmpty(fld.JSLink))
                {
                    fld.JSLink = string.Empty;
                    changed = true;
                }
                else if (classicList && fld.JSLink != "/_layouts/15/QuaviVan/scripts/previewlink.js")
                {
                    fld.JSLink = "/_layouts/15/QuaviVan/scripts/previewlink.js";
                    changed = true;
                }

                if (changed) fld.Update();
            }
            catch (Exception ex)
            {
                ShowWarning("Cannot update Preview Field JSLink. Exception: " + ex.Message);
            }
        }

        private bool ShouldUseModernPreviewRendering(SPList lst)
        {
            try
            {
                // Any error reading the setting counts as "not modern", and in the next method as
                // "not classic".
                return lst.ListExperienceOptions == SPListExperience.NewExperience;
            }
            catch
            {
                return false;
            }
        }

        private bool ShouldUseClassicPreviewRendering(SPList lst)
        {
            try
            {
                return lst.ListExperienceOptions == SPListExperience.ClassicExperience;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns Auto if the setting cannot be read.
        /// </summary>
        private SPListExperience GetListExperienceOptions(SPList lst)
        {
            try
            {
                return lst.ListExperienceOptions;
            }
            catch
            {
                return SPListExperience.Auto;
            }
        }

        /// <summary>
        /// Writes and saves the list only when the current setting differs from the saved one; a
        /// failure only warns.
        /// </summary>
        private void RestoreListExperienceOptions(SPList lst, SPListExperience listExperience)
        {
            try
            {
                if (lst.ListExperienceOptions != listExperience)
                {
                    lst.ListExperienceOptions = listExperience;
                    lst.Update();
                }
            }
            catch (Exception ex)
            {
                ShowWarning("Cannot restore list experience. List: " + lst.Title + "; Exception: " + ex.Message);
            }
        }

        /// <summary>
        /// Creates the site column with a new id if it is missing, then checks that it exists and
        /// has the custom type "QuaviVan". Returns false when it does not, and the caller then skips
        /// the site collection.
        /// </summary>
        private bool AddFieldToContentType(SPSite site)
        {
            using (SPWeb rootWeb = site.RootWeb)
            {
                rootWeb.AllowUnsafeUpdates = true;

                SPField field = null;
                try
                {
                    field = rootWeb.Fields.GetFieldByInternalName("Lorlevo_x0020_Document_x0020_Preview");
                }
                catch
                {
                }

                if (field == null)
                {
                    ShowInfo("Adding Site Column");
                    // A new id is created each time the site column is missing, so after removal
                    // and setup again the site column has a different id.
                    Guid id = Guid.NewGuid();
                    // The doubled braces in cn_fieldXML produce the literal "{}" for
                    // ClientSideComponentProperties.
                    string schemaXml = String.Format(globfunc.cn_fieldXML, id.ToString());
                    rootWeb.Fields.AddFieldAsXml(schemaXml);
                    field = rootWeb.Fields.GetFieldByInternalName("Lorlevo_x0020_Document_x0020_Preview");
                }
                else
                    ShowInfo("Site Column already exists");

                if (field == null || !rootWeb.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview"))
                {
                    ShowError("Site column 'Lorlevo Document Preview' was not created on site: " + site.Url);
                    return false;
                }

                EnsureModernPreviewComponentOnField(field);
                // The field is read again after EnsureModernPreviewComponentOnField may have
                // updated it, so the type check uses the saved state.
                field = rootWeb.Fields.GetFieldByInternalName("Lorlevo_x0020_Document_x0020_Preview");

                if (field == null || field.TypeAsString != "QuaviVan")
                {
                    ShowError("Site column 'Lorlevo Document Preview' has invalid field type on site: " + site.Url);
                    return false;
                }

                ShowInfo("Preview field is kept as a site column and is added directly to document libraries.");
            }

            return true;
        }

        /// <summary>
        /// Looks for a persisted child of the web application by name. The two known job names are
        /// tried first through GetChild with their own types, ignoring case; after that, for any
        /// name, the non-public "Children" property is read by reflection and searched by name.
        /// Every error leads on to the next step, and in the end false.
        /// </summary>
        private bool PersistedChildExists(string objectName)
        {
            if (string.IsNullOrEmpty(objectName)) return false;

            try
            {
                if (string.Equals(objectName, "docPreviewJob2026", StringComparison.OrdinalIgnoreCase) && wapp.GetChild<wsPreviewTimerJob>(objectName) != null)
                {
                    return true;
                }
            }
            catch
            {
            }

            try
            {
                if (string.Equals(objectName, "docPreviewAssignmentJob2026", StringComparison.OrdinalIgnoreCase) && wapp.GetChild<wsPreviewAssigner>(objectName) != null)
                {
                    return true;
                }
            }
            catch
            {            }

            try
            {
                // When the property is missing or is not enumerable, the method returns false
                // without trying anything else.
                PropertyInfo childrenProperty = wapp.GetType().GetProperty("Children", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (childrenProperty == null) return false;

                System.Collections.IEnumerable children = childrenProperty.GetValue(wapp, null) as System.Collections.IEnumerable;
                if (children == null) return false;

                foreach (object child in children)
                {
                    SPPersistedObject persistedChild = child as SPPersistedObject;
                    if (persistedChild != null && string.Equals(persistedChild.Name, objectName, StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }
        


        /// <summary>
        /// Searches the farm's feature definitions by DisplayName and returns the first match;
        /// Guid.Empty means none was found, which callers check.
        /// </summary>
        private Guid GetFeatureID(string featureName)
        {
            Guid ID = Guid.Empty;
            foreach (SPFeatureDefinition spFeature in SPFarm.Local.FeatureDefinitions)
            {
                if (spFeature.DisplayName == featureName)
                {
                    ID = spFeature.Id;
                    break;
                }
            }

            return ID;
        }

        /// <summary>
        /// Raises OnInfo only if someone has subscribed; ShowError and ShowWarning below do the
        /// same for their events.
        /// </summary>
        private void ShowInfo(string sInfo)
        {
            if (OnInfo != null)
            {
                OnInfo(sInfo);
            }
        }

        private void ShowError(string sError)
        {
            if (OnError != null)
            {
                OnError(sError);
            }
        }

        private void ShowWarning(string sWarning)
        {
            if (OnWarning != null)
            {
                OnWarning(sWarning);
            }
        }

        /// <summary>
        /// Rewrites stored preview values to a new query format, optionally limited by siteID,
        /// webID and listID (Guid.Empty means all). Every document library with the column is read
        /// in pages, and each value gets new ID, WebID and SiteID parameters while its old ones are
        /// kept as ID10, WebID10 and SiteID10.
        /// </summary>
        public void ConvertThumbnailsAddedFrom10(Guid siteID, Guid webID, Guid listID)
        {
            EventFiringHandler oNewHandler = new EventFiringHandler();
            // Event firing is turned off once for the whole run, not per item, and turned back on
            // in the outer finally even after an exception.
            oNewHandler.DisableHandleEventFiring();
            try
            {
                foreach (SPSite site in wapp.Sites)
                {
                    if (siteID != Guid.Empty && site.ID != siteID) continue;

                    try
                    {
                        ShowInfo("Site: " + site.Url);

                        using (SPWeb root = site.RootWeb)
                        {
                            if (!root.DoesUserHavePermissions(SPBasePermissions.ManagePermissions))
                            {
                                ShowInfo("You have no rights for site-collection " + site.Url);
                                continue;
                            }
                        }


                        using (SPWeb rootWeb = site.RootWeb)
                        {
                            SPWebCollection oWebs = null;

                            try
                            {
                                oWebs = site.AllWebs;
                            }
                            catch
                            {
                                ShowInfo("You have no rights for site-collection " + site.Url);
                                continue;
                            }

                            try
                            {

                                foreach (SPWeb web in oWebs)
                                {
                                    if (webID != Guid.Empty && webID != web.ID) continue;

                                    try
                                    {
                                        ShowInfo("Web: " + web.Title);
                                    }
                                    catch
                                    {
                                    }

                                    try
                                    {
                                        web.AllowUnsafeUpdates = true;

                                        for (int i = 0; i < web.Lists.Count; i++)
                                        {
                                            SPList lst = web.Lists[i];

                                            if (listID != Guid.Empty && listID != lst.ID) continue;


                                            if (lst.Hidden || lst.Title == "Lorlevo Preview Receiver" || lst.Title == "Lorlevo Preview Data" || lst.Title == "Lorlevo Job List Data" || lst.Title == "Lorlevo Job Data")
                                            {
                                            }
                                            else
                                            {
                                                if (lst.BaseType == SPBaseType.DocumentLibrary)
                                                {
                                                    try
                                                    {
                                                        ShowInfo("List " + lst.Title);
                                                    }
                                                    catch
                                                    {
                                                    }

                                                    if (!lst.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview"))
                                                    {
                                                        try
                                                        {
                                                            ShowInfo("List " + lst.Title + "does not contain filed 'Lorlevo Document Preview'");
                                                        }
                                                        catch
                                                        {
                                                        }

                                                    }
                                                    else
                                                    {

                                                        PreviewCommon pc = new PreviewCommon();

                                                        SPListItemCollectionPosition position = null;

                                                        // Reads the library in pages of up to 2000 rows; the
                                                        // position of each batch is passed to the next query
                                                        // until it comes back null.
                                                        do
                                                        {
                                                            SPQuery query = new SPQuery();

                                                            query.ListItemCollectionPosition = position;

                                                            query.ViewXml = @"<View>
                                                                    <ViewFields>
                                                                      <FieldRef Name='FileLeafRef'/>
                                                                       <FieldRef Name='Lorlevo_x0020_Document_x0020_Preview'/>
                                                                    </ViewFields>
                                                                    <RowLimit>2000</RowLimit>
                                                                  </View>";

                                                            // RecursiveAll brings in items from subfolders, and
                                                            // the folders themselves, not just the top level.
                                                            query.ViewAttributes = "Scope=\"RecursiveAll\"";

                                                            SPListItemCollection items = lst.GetItems(query);
                                                            position = items.ListItemCollectionPosition;


                                                            int iCount = 0;

                                                            // Progress starts again with each page, while
                                                            // EndProgress is raised only once after all pages.
                                                            if (InitProgress != null) InitProgress(items.Count);

                                                            foreach (SPListItem item in items)
                                                            {
                                                                iCount++;

                                                                if (OnProgress != null) OnProgress(iCount);

                                                                string strFileName = item["FileLeafRef"].ToString();

                                                                try
                                                                {
                                                                    if (item.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview"))
                                                                    {
                                                                        object oPreview = item["Lorlevo_x0020_Document_x0020_Preview"];

                                                                        if (oPreview != null)
                                                                        {
                                                                            string strPrev = oPreview.ToString();
                                                                            if (string.IsNullOrEmpty(strPrev))
                                                                            {
                                                                                ShowInfo("Site: " + site.Url + "; Web: " + web.Title + "; List: " + lst.Title + "; File : " + strFileName + " Preview info is empty");
                                                                                continue;
                                                                            }
                                                                            // The text after the first '?' is parsed as a query
                                                                            // string; only the ID, WebID, SiteID and ID10 keys
                                                                            // are read.
                                                                            string[] spl = strPrev.Split('?');

                                                                            NameValueCollection nvp = HttpUtility.ParseQueryString(spl[1]);

                                                                            // A value that already has ID10 is skipped, so
                                                                            // running the conversion again does not double-wrap
                                                                            // entries.
                                                                            if (!string.IsNullOrEmpty(nvp["ID10"]))
                                                                            {
                                                                                ShowInfo("Site: " + site.Url + "; Web: " + web.Title + "; List: " + lst.Title + "; File : " + strFileName + " is already converted");
                                                                                continue;
                                                                            }

                                                                            string sID = nvp["ID"];
                                                                            string sWebID = nvp["WebID"];
                                                                            string sSiteID = nvp["SiteID"];
                                                                            // Example: "prefix?ID=5&WebID=W&SiteID=S" becomes
                                                                            // "prefix?ID=<item
                                                                            // UniqueId>&WebID=<web.ID>&SiteID=<site.ID>&ID10=5&WebID10=W&SiteID10=S".
                                                                            // Only the text before the first '?' is kept as it
                                                                            // was.
                                                                            string newVal = spl[0] + "?ID=" + item.UniqueId.ToString() + "&WebID=" + web.ID.ToString() + "&SiteID=" + site.ID.ToString() + "&ID10=" + sID + "&WebID10=" + sWebID + "&SiteID10=" + sSiteID;

                                                                            try
                                                                            {
                                                                                item["Lorlevo_x0020_Document_x0020_Preview"] = newVal;

                                                                                // A failed save is reported as an error for that
                                                                                // file, and the loop goes on with the next item.
                                                                                item.SystemUpdate();
                                                                            }
                                                                            catch (Exception ex)
                                                                            {
                                                                                ShowError("Update Failed. Site: " + site.Url + "; Web: " + web.Title + "; List: " + lst.Title + "; File : " + strFileName + ". Error: " + ex.Message);
                                                                            }
                                                                        }
                                                                        else
                                                                            ShowInfo("Site: " + site.Url + "; Web: " + web.Title + "; List: " + lst.Title + "; File : " + strFileName + " does not contain Preview info");
                                                                    }
                                                                }
                                                                catch (Exception ex)
                                                                {
                                                                    ShowError("Site: " + site.Url + "; Web: " + web.Title + "; List: " + lst.Title + "; File : " + strFileName + " failed to upgrade" + ex.Message);
                                                                }
                                                            }

                                                            ShowInfo("Site: " + site.Url + "; Web: " + web.Title + "; List: " + lst.Title + "; Proceeded bulk of : " + iCount + " items");

                                                        } while (position != null);
                                                        // Raised after the last page of a library, once per
                                                        // library that has the column.
                                                        if (EndProgress != null) EndProgress(0);
                                                    }

                                                }
                                            }
                                        }
                                    }
                                    finally
                                    {
                                        web.Dispose();
                                    }
                                }
                            }
                            catch
                            {
                                ShowInfo("You have no rights for site-collection " + site.Url);
                                continue;
                            }
                        }
                    }
                    finally
                    {
                        site.Dispose();
                    }
                }
            }
            finally
            {
                oNewHandler.EnableHandleEventFiring();
            }
        }

    }
}
