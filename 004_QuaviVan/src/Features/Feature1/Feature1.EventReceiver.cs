using System;
using System.Runtime.InteropServices;
using Microsoft.SharePoint;

namespace QuaviVan.Features.Feature1
{
    /// <summary>
    /// This class handles the event raised after feature activation.
    /// </summary>
    /// <remarks>
    /// The GUID attached to this class may be used during packaging and should not be modified.
    /// </remarks>

    [Guid("8bb21676-871b-4795-9a2b-176624e9729e")]
    public class Feature1EventReceiver : SPFeatureReceiver
    {
        /// <summary>
        /// Runs when the feature is activated; the job data list is created for the site the
        /// feature belongs to.
        /// </summary>
        public override void FeatureActivated(SPFeatureReceiverProperties properties)
        {
            // The cast gives null when the feature is not site-scoped, and reading ID then throws
            // outside the try below.
            SPSite thisSite = properties.Feature.Parent as SPSite;
            Guid SiteID = thisSite.ID;
            try
            {
                PreviewCommon ob = new PreviewCommon();
                ob.CreateJobDataList(SiteID);
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, so activation still succeeds without the
                // list.
                globfunc.WriteToLog(1, "ERROR: Feature activated. CreateJobList section. " + ex.Message, true);
            }
        }
    }
}
