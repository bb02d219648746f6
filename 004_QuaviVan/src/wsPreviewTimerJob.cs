using System;
using Microsoft.SharePoint.Administration;

namespace QuaviVan
{
    /// <summary>
    /// The preview job of a web application (docPreviewJob2026).
    /// </summary>
    public class wsPreviewTimerJob : SPJobDefinition
    {
        public wsPreviewTimerJob()
            : base()
        {
        }

        public wsPreviewTimerJob(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.Job)
        {
        }
    }
}
