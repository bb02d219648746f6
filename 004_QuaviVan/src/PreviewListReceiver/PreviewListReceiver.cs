using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace QuaviVan.PreviewListReceiver
{
    /// <summary>
    /// List Events
    /// </summary>
    public class PreviewListReceiver : SPListEventReceiver
    {
        /// <summary>
        /// A list was added.
        /// </summary>
        public override void ListAdded(SPListEventProperties properties)
        {
            // Queues a newly added document library for preview processing, reusing the job list
            // entry format of the site receiver.
            base.ListAdded(properties);


            // run this for document libraries only
            SPList currList = properties.List;
            // A null list, a hidden list or a non-library list ends the handler before any
            // elevation happens.
            if ((currList == null) || (currList.Hidden))
            {
                return;
            }

            if (currList.BaseType != SPBaseType.DocumentLibrary)
            {
                return;
            }

            // Get the list in which to add the item
            Guid listID = properties.ListId;
            Guid siteID = properties.SiteId;
            Guid webID = properties.WebId;

            // Create a code block containing the code to elevate privileges.
            SPSecurity.CodeToRunElevated elevatedPrivileges = delegate ()
            {
                using (SPSite mySite = new SPSite(siteID))
                {
                    using (SPWeb myRootWeb = mySite.RootWeb)
                    {
                        // Need to update as SYSTEM:
                        myRootWeb.AllowUnsafeUpdates = true;

                        SPList listJQ = null;

                        // Event firing is off while the job list is created, so provisioning it
                        // does not raise further list events in this receiver.
                        this.EventFiringEnabled = false;
                        try
                        {
                            // Do real work without triggering events.
                            PreviewCommon currCommon = new PreviewCommon();
                            listJQ = currCommon.CreateJobListDataList(mySite, myRootWeb);
                        }
                        finally
                        {
                            // Finally, restore event firing to its previous value.
                            this.EventFiringEnabled = true;
                        }

                        // Creation failure is logged and nothing is queued for the new library.
                        if (listJQ == null)
                        {
                            globfunc.WriteToLog(0, "ERROR: List Lorlevo Job List Data cannot be created on site " + mySite.Url, true, "");
                            return;
                        }

                        // Add the list information to the Job Queue
                        this.EventFiringEnabled = false;
                        try
                        {
                            // Do real work without triggering events.
                            Guid idFieldTitle = listJQ.Fields.GetFieldByInternalName("Title").Id;

                            // One entry per library: Title "A" plus site, web and list IDs stored
                            // as strings.
                            SPListItem newItem = listJQ.Items.Add();
                            newItem[idFieldTitle] = "A";
                            newItem["Site"] = siteID.ToString();
                            newItem["Web"] = webID.ToString();
                            newItem["List"] = listID.ToString();
                            newItem.Update();
                        }
                        finally
                        {
                            // Finally, restore event firing to its previous value.
                            this.EventFiringEnabled = true;
                        }
                    }
                }
            };

            // Call RunWithElevatedPrivileges and pass it the elevated code block.
            SPSecurity.RunWithElevatedPrivileges(elevatedPrivileges);
        }
    }
}
