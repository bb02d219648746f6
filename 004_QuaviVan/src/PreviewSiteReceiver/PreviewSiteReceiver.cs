using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;
using Microsoft.SharePoint.Workflow;

namespace QuaviVan.PreviewSiteReceiver
{
    /// <summary>
    /// Web Events
    /// </summary>
    public class PreviewSiteReceiver : SPWebEventReceiver
    {
        /// <summary>
        /// A site was provisioned.
        /// </summary>
        public override void WebProvisioned(SPWebEventProperties properties)
        {
            // Runs the base handler first, then queues every visible document library of the new
            // site so their files get previews.
            base.WebProvisioned(properties);

            // Only the IDs are captured, because the elevated block below reopens the site with
            // its own objects rather than reusing the caller's.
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

                        PreviewCommon oLib = new PreviewCommon();

                        // First, ensure that the Job List Data List exists
                        // otherwise cancel the operation:
                        SPList list = oLib.CreateJobListDataList(mySite, myRootWeb);
                        // Without the job list there is nowhere to queue libraries, so the whole
                        // site is skipped after logging.
                        if (list == null)
                        {
                            globfunc.WriteToLog(0, "ERROR: List Lorlevo Job List Data cannot be created on site " + mySite.Url, true, "");
                            return;
                        }

                        using (SPWeb currentWeb = mySite.OpenWeb(webID))
                        {
                            foreach (SPList thisList in currentWeb.Lists)
                            {
                                // Hidden lists and anything that is not a document library never
                                // get queued.
                                if (thisList.Hidden || (thisList.BaseType != SPBaseType.DocumentLibrary))
                                {
                                    continue;
                                }

                                Guid listID = thisList.ID;

                                // First, change event firing settings
                                this.EventFiringEnabled = false;
                                try
                                {
                                    // Do real work without triggering events.
                                    Guid idFieldTitle = list.Fields.GetFieldByInternalName("Title").Id;
                                    // Each queued library becomes one job list entry with Title
                                    // "A" and the site, web and list IDs as text; the same shape
                                    // is written by the list receiver.
                                    SPListItem newItem = list.Items.Add();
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


                    }
                }
            };

            // Call RunWithElevatedPrivileges and pass it the elevated code block.
            SPSecurity.RunWithElevatedPrivileges(elevatedPrivileges);
        }
    }
}
