/*
 * Keeps preview data in step with list items. When an item is added, or is updated to a published
 * level, it hands the item to PreviewCommon.AddItemToJobList. When a file item is being deleted,
 * it removes that file's ".wpf" entry in "Lorlevo Preview Data" and its ".ntf" entry in "Lorlevo
 * Notes List", both named after the item's UniqueId. Lists flagged by
 * PreviewListFilter.IsSystemOrServiceLibrary are skipped on both paths. Exceptions inside the
 * handlers' try blocks are swallowed without logging.
 */
using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace QuaviVan.PreviewGlobalReceiver
{
    /// <summary>
    /// List Item Events
    /// </summary>
    public class PreviewGlobalReceiver : SPItemEventReceiver
    {




        /// <summary>
        /// Runs before the item is removed, so its UniqueId and fields can still be read to find
        /// the preview files. The handler never sets Cancel, so the deletion always goes ahead.
        /// </summary>
        public override void ItemDeleting(SPItemEventProperties properties)
        {
            base.ItemDeleting(properties);

            try
            {
                SPListItem currItm = properties.ListItem;
                // Without a list item there is no UniqueId from which to build the preview file
                // names, so there is nothing to clean up.
                if (currItm == null)
                {
                    return;
                }

                // Ignore files in "System" and "Service" libraries
                if (PreviewListFilter.IsSystemOrServiceLibrary(currItm.ParentList))
                    return;


                // check object type to only process files
                if (currItm.FileSystemObjectType != SPFileSystemObjectType.File)
                {
                    // Folders and other non-file objects get no preview cleanup.
                    return;
                }


                // Only lists that carry this field are treated as having previews. The internal
                // name uses SharePoint's "_x0020_" encoding for spaces.
                if (currItm.Fields.ContainsField("Lorlevo_x0020_Document_x0020_Preview"))
                {
                    // Passes IDs rather than the item so that the elevated block can reopen the
                    // site and web under the system account.
                    DeletePreview(currItm.Web.Site.ID, currItm.Web.ID, currItm.UniqueId);
                }
                                

            }
            catch
            {
            }
        }

        public override void ItemAdded(SPItemEventProperties properties)
        {
            base.ItemAdded(properties);

            try
            {
                // No file-type check is made here; ConvertToThumbnail filters only by library.
                this.ConvertToThumbnail(properties.ListItem, "Event Item Added");
            }
            catch
            {
            }
        }

        public override void ItemUpdated(SPItemEventProperties properties)
        {
            base.ItemUpdated(properties);

            try
            {
                // Queues only updates where Versionless is false and the item's level is
                // Published. For example, a draft save (level Draft) or a versionless property
                // change does not create a job.
                if ( (properties.Versionless == false) && (properties.ListItem.Level == SPFileLevel.Published) )
                    this.ConvertToThumbnail(properties.ListItem, "Event Item Updated");
            }
            catch
            {
            }
        }


        /// <summary>
        /// Looks up and deletes two files named after itemID: "&lt;id&gt;.wpf" in the preview data
        /// list and "&lt;id&gt;.ntf" in the notes list. Each list is handled on its own, so a
        /// missing list or file skips only that part.
        /// </summary>
        private void DeletePreview(Guid siteID, Guid webID, Guid itemID)
        {

            try
            {


                // Relax permissions
                // Create a code block containing the code to elevate privileges.
                SPSecurity.CodeToRunElevated elevatedPrivileges = delegate ()
                {
                    // The site is opened by ID inside the delegate so that it runs with elevated
                    // rights; objects from the caller's context would keep the user's rights.
                    using (SPSite mySite = new SPSite(siteID))
                    {
                        using (SPWeb myWeb = mySite.OpenWeb(webID))
                        {
                            SPList listData = myWeb.Lists.TryGetList("Lorlevo Preview Data");
                            if (listData != null)
                            {
                                // Try delete the preview as SYSTEM
                                string sFileRef = listData.RootFolder.ServerRelativeUrl;
                                // The separator is added only when needed. For example,
                                // "/sites/a/Lorlevo Preview Data" becomes "/sites/a/Lorlevo
                                // Preview Data/<guid>.wpf".
                                if (sFileRef.EndsWith("/") == false)
                                {
                                    sFileRef = sFileRef + "/";
                                }
                                sFileRef = sFileRef + itemID.ToString() + ".wpf";

                                object oCheck = null;
                                // Any exception from the lookup is treated as the file being
                                // absent.
                                try
                                {
                                    oCheck = myWeb.GetFileOrFolderObject(sFileRef);
                                }
                                catch
                                {
                                }

                                // Deletes only an existing SPFile; a folder at the same URL is
                                // left untouched.
                                if ((oCheck != null) && (oCheck is SPFile) && ((oCheck as SPFile).Exists))
                                {
                                    // Event firing is turned off so that deleting the preview
                                    // entry does not start this receiver again. The finally block
                                    // sets it back to true even if Delete throws.
                                    myWeb.AllowUnsafeUpdates = true;
                                    // First, change event firing settings
                                    this.EventFiringEnabled = false;
                                    try
                                    {
                                        // Do real work without triggering events.
                                        (oCheck as SPFile).Item.Delete();
                                    }
                                    finally
                                    {
                                        // Finally, restore event firing to its previous value.
                                        this.EventFiringEnabled = true;
                                    }
                                }
                            }

                            // Runs whether or not the preview list was found, because notes are
                            // removed independently.
                            listData = myWeb.Lists.TryGetList("Lorlevo Notes List");
                            if (listData != null)
                            {
                                // Try delete the NTF notes file as SYSTEM
                                string sFileRef = listData.RootFolder.ServerRelativeUrl;
                                if (sFileRef.EndsWith("/") == false)
                                {
                                    sFileRef = sFileRef + "/";
                                }
                                sFileRef = sFileRef + itemID.ToString() + ".ntf";

                                object oCheck = null;
                                try
                                {
                                    oCheck = myWeb.GetFileOrFolderObject(sFileRef);
                                }
                                catch
                                {
                                }

                                if ((oCheck != null) && (oCheck is SPFile) && ((oCheck as SPFile).Exists))
                                {
                                    myWeb.AllowUnsafeUpdates = true;
                                    // First, change event firing settings
                                    this.EventFiringEnabled = false;
                                    try
                                    {
                                        // Do real work without triggering events.
                                        (oCheck as SPFile).Item.Delete();
                                    }
                                    finally
                                    {
                                        // Finally, restore event firing to its previous value.
                                        this.EventFiringEnabled = true;
                                    }
                                }
                            }
                        }
                    }
                };

                // Call RunWithElevatedPrivileges and pass it the elevated code block.
                SPSecurity.RunWithElevatedPrivileges(elevatedPrivileges);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Does nothing for system or service libraries. Otherwise it queues the item with event
        /// firing disabled, so list writes made by AddItemToJobList do not fire receivers. sCaller
        /// is passed on as a label for the event source. Errors are swallowed, and the finally
        /// block always sets event firing back to true.
        /// </summary>
        private void ConvertToThumbnail(SPListItem itm, string sCaller)
        {
            if (PreviewListFilter.IsSystemOrServiceLibrary(itm.ParentList))
                return;
            
            // First, change event firing settings
            this.EventFiringEnabled = false;
            try
            {
                PreviewCommon myHelper = new PreviewCommon();
                // Do real work without triggering events.
                myHelper.AddItemToJobList(itm, sCaller);
            }
            catch
            {
            }
            finally
            {
                // Finally, restore event firing to its previous value.
                this.EventFiringEnabled = true;
            }
        }

    }
}
