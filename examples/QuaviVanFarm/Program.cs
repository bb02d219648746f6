/*
 * Command-line host that needs SPFARM to name a farm file, then runs one command per process,
 * chosen by the first argument, against the farm held in that file, so a scenario is a series of
 * runs. Deploy must come first: run-job, add-web, add-library, upload, delete and show all go
 * through WebApplication() and RootSite(), which take the first web application and its first site
 * collection and throw when there are none. Optional positional arguments arrive as null and the
 * helpers turn them into defaults: the root web, the "Documents" library and LCID 1033.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Administration;
using QuaviVan;

namespace QuaviVanFarm
{
    /// <summary>
    /// Plays SharePoint's part for the QuaviVan solution: deploys it, runs its timer jobs as the
    /// timer service would, and does what users do in SharePoint, on the farm file named by SPFARM.
    /// </summary>
    public static class FarmHost
    {
        public const string cn_DefaultUrl = "http://127.0.0.1:8080";

        static int Main(string[] args)
        {
            // Without SPFARM the farm would live only in this process and nothing a command
            // changed would outlast it, so the run stops with exit code 2, the same code as a
            // usage error.
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable("SPFARM")))
            {
                Console.WriteLine("Set SPFARM to the farm file first.");
                return 2;
            }
            // A missing argument becomes null; for example "upload a.docx" leaves sArg2 and sArg3
            // null, so the file goes into the Documents library of the root web.
            string sArg1 = args.Length > 1 ? args[1] : null;
            string sArg2 = args.Length > 2 ? args[2] : null;
            string sArg3 = args.Length > 3 ? args[3] : null;
            switch (args.Length > 0 ? args[0] : "")
            {
                case "deploy":
                    Deploy(sArg1 ?? cn_DefaultUrl);
                    break;
                case "trial":
                    LorlevoLicenseStatus status = LorlevoLicense.StartTrial();
                    Console.WriteLine(status.Kind + ": " + status.Message);
                    break;
                case "run-job":
                    RunJob(sArg1);
                    break;
                case "add-web":
                    // The title defaults to the URL and the locale to 1033; a non-numeric LCID
                    // makes uint.Parse throw, and nothing in Main catches it.
                    SPWeb web = RootSite().AllWebs.Add(sArg1, sArg2 ?? sArg1, "", sArg3 == null ? 1033 : uint.Parse(sArg3), "STS#0", false, false);
                    Console.WriteLine("Created web " + web.Url);
                    break;
                case "add-library":
                    // With no WEB-URL argument, OpenWeb gives the root web, so the library is
                    // created there.
                    OpenWeb(sArg2).Lists.Add(sArg1, "", SPListTemplateType.DocumentLibrary);
                    Console.WriteLine("Created library " + sArg1);
                    break;
                case "upload":
                    // The file keeps its own name in the library, and the true argument overwrites
                    // a file of that name already there.
                    using (FileStream fs = File.OpenRead(sArg1))
                        Console.WriteLine("Uploaded " + Library(sArg2, sArg3).RootFolder.Files.Add(Path.GetFileName(sArg1), fs, true).ServerRelativeUrl);
                    break;
                case "delete":
                    SPList library = Library(sArg2, sArg3);
                    ((SPFile)library.ParentWeb.GetFileOrFolderObject(library.RootFolder.ServerRelativeUrl + "/" + sArg1)).Item.Delete();
                    Console.WriteLine("Deleted " + sArg1);
                    break;
                case "show":
                    Show();
                    break;
                default:
                    Console.WriteLine("QuaviVanFarm deploy [url] | trial | run-job NAME | add-web URL [TITLE [LCID]] | add-library TITLE [WEB-URL]");
                    Console.WriteLine("             upload FILE [LIBRARY [WEB-URL]] | delete NAME [LIBRARY [WEB-URL]] | show");
                    return 2;
            }
            // Every command that returns without throwing ends with exit code 0.
            return 0;
        }

        /// <summary>
        /// Creates the web application with its root site collection, installs the solution's
        /// features and field type from its files, and creates its two timer jobs.
        /// </summary>
        public static SPWebApplication Deploy(string sUrl)
        {
            // The feature and field type files are looked up relative to the executable's folder,
            // not the working directory.
            string sFiles = AppDomain.CurrentDomain.BaseDirectory;
            SPFarm farm = SPFarm.Local;
            SPWebApplication wapp = SPWebService.ContentService.WebApplications.Add(new Uri(sUrl));
            // The root site collection is created at "/" with the current user as owner, which is
            // the site that RootSite() later returns.
            wapp.Sites.Add("/", Environment.UserName, "");
            farm.FeatureDefinitions.Add(Path.Combine(sFiles, "Features/Feature1/Feature.xml"), "QuaviVan_QuaviVan");
            farm.FeatureDefinitions.Add(Path.Combine(sFiles, "Features/FeatureHelper/Feature.xml"), "QuaviVan_QuaviVanHelper");
            farm.InstallFieldTypes(Path.Combine(sFiles, "XML/fldtypes_QuaviVan.xml"));
            // Update stores each job under wapp, which is what lets RunJob find it by name in
            // later runs; deploying twice adds a second web application, which the other commands
            // never reach.
            new wsPreviewTimerJob(globfunc.cn_doc_preview_timer_job_name, wapp).Update();
            new wsPreviewAssigner(globfunc.cn_doc_preview_timer__assignment_job_name, wapp).Update();
            Console.WriteLine("Deployed QuaviVan to " + sUrl + " (farm " + farm.Id + ")");
            return wapp;
        }

        /// <summary>
        /// Runs a timer job of the web application, as the timer service does.
        /// </summary>
        public static void RunJob(string sName)
        {
            // First throws InvalidOperationException when no job has that name, which includes
            // "run-job" given without a name, because sName is then null.
            SPJobDefinition job = WebApplication().JobDefinitions.First(j => j.Name == sName);
            job.Execute(Guid.Empty);
            Console.WriteLine("Ran job " + job.Name + " (" + job.Title + ")");
        }

        private static SPWebApplication WebApplication()
        {
            return SPWebService.ContentService.WebApplications.First();
        }

        private static SPSite RootSite()
        {
            return WebApplication().Sites.First();
        }

        private static SPWeb OpenWeb(string sWebUrl)
        {
            // A null URL gives the root web of the first site collection; any other value is
            // opened relative to that site collection.
            return sWebUrl == null ? RootSite().RootWeb : RootSite().OpenWeb(sWebUrl);
        }

        private static SPList Library(string sTitle, string sWebUrl)
        {
            // A null title falls back to "Documents"; when TryGetList finds nothing, the null
            // becomes an ArgumentException, whose message carries no name in the default case.
            SPList list = OpenWeb(sWebUrl).Lists.TryGetList(sTitle ?? "Documents");
            if (list == null)
                throw new ArgumentException("No library " + sTitle);
            return list;
        }

        /// <summary>
        /// Every web with its lists; each list with the columns of its default view and its items'
        /// values in them.
        /// </summary>
        private static void Show()
        {
            foreach (SPWeb web in RootSite().AllWebs)
            {
                Console.WriteLine("Web " + web.Url + " (" + web.Title + ")");
                foreach (SPList list in web.Lists)
                {
                    // Only the default view's columns are printed, so fields outside that view
                    // never appear.
                    string[] columns = list.DefaultView.ViewFields.Cast<string>().ToArray();
                    Console.WriteLine("  " + list.Title + (list.Hidden ? " (hidden)" : "") + ": " + string.Join(" | ", columns));
                    foreach (SPListItem item in list.Items)
                        Console.WriteLine("    " + item.ID + ": " + string.Join(" | ", columns.Select(c => list.Fields.ContainsField(c) ? Convert.ToString(item[c]) : "")));
                }
            }
        }
    }
}
