using System;
using System.Security.Permissions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using Microsoft.SharePoint.Workflow;
using Microsoft.SharePoint.Security;
using System.Security;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Security.Policy;
using System.Security.Cryptography;
using System.Web;

namespace QuaviVan
{
    /// <summary>
    /// This class handles jobfor assigning document library preview field in 
    /// web application.
    /// </summary>
    public class wsPreviewAssigner : SPJobDefinition
    {
        private Byte[] ba;
        /// <summary>
        ///  describes job
        /// </summary>
        public override string Description
        {
            get
            {
                return "Adds preview field to Document Libraries";
            }
        }
        private Int32 iLogLevel = 0;
        public wsPreviewAssigner()
            : base()
        {
            // SharePoint rebuilds stored jobs through the parameterless constructor, so ba is set
            // here before Execute passes it to CheckLicense.
            ba = System.Text.Encoding.ASCII.GetBytes("LICENSE_KEY_PLACEHOLDER");
        }

        public wsPreviewAssigner(String jobName, SPService service, SPServer server, SPJobLockType targetType)
            : base(jobName, service, server, targetType)
        {
        }

        /// <summary>
        /// this constructor handles creation/upgrade of web application assignment job
        /// </summary>
        /// <param name="jobName"></param>
        /// <param name="webApplication"></param>
        public wsPreviewAssigner(string jobName, SPWebApplication webApplication)
            : base(jobName, webApplication, null, SPJobLockType.Job)
        {
            this.Title = "Document Preview Field Library Assignment job";
        }
        /// <summary>
        /// Get log level from configuration file
        /// </summary>
        private void SetLogLevel()
        {
            iLogLevel = LorlevoPreviewFarmSettings.Load().LogLevel;
        }

        /// <summary>
        /// Execute the job: adds document preview to the parent web application.
        /// </summary>
        public override void Execute(Guid contentDbId)
        {
            // Reload the farm log level on every run, so logging follows current settings rather
            // than the default of zero.
            SetLogLevel();
            globfunc.WriteToLog(iLogLevel, "Assignment Job Started", false, "");
            string sInfo = "";
            // Only an expired trial or an invalid key stops the job; every other license state
            // goes on to the assignment.
            switch (globfunc.CheckLicense(ba,false,ref sInfo))
            {
                case LicState.TrialExpired :
                    globfunc.WriteToLog(iLogLevel, "ERROR: Asssignment Job Execute: Trial version expired", true, "");
                    return;
                case LicState.Invalid :
                    globfunc.WriteToLog(iLogLevel, "ERROR: Asssignment Job Execute: Invalid license key", true, "");
                    return;
            }

            // cast... in Execute method the parameter is obj we used for construction.
            SPWebApplication webApplication = this.Parent as SPWebApplication;
            WebAppManager wManager = new WebAppManager(webApplication);
            // Subscribe before AddPreviewToApplication runs, so errors and warnings raised during
            // it reach the log.
            wManager.OnError += wManager_OnError;
            wManager.OnWarning += wManager_OnWarning;
            // A false result is logged as an incomplete configuration; the job still ends normally
            // rather than throwing.
            if (!wManager.AddPreviewToApplication())
                globfunc.WriteToLog(iLogLevel, "ERROR: Asssignment Job: Document Preview was not configured completely", true, "");

        }

        void wManager_OnWarning(string sInfo)
        {
            globfunc.WriteToLog(iLogLevel, "WARNING: Asssignment Job: " + sInfo, true, "");
        }

        void wManager_OnError(string sInfo)
        {
            globfunc.WriteToLog(iLogLevel, "ERROR: Asssignment Job: " + sInfo, true, "");
        }
    }
}
