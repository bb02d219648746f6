/*
 * Holds shared constants for the preview field, its script link, the solution package and the
 * timer job names, along with a file logger and a license check. WriteToLog appends timestamped
 * lines to one log file per day. CheckLicense turns the license status into a LicState value.
 */
using System;
using Microsoft.SharePoint;
using Microsoft.SharePoint.WebControls;


namespace QuaviVan
{
    public static class globfunc
    {
        public const string cn_modern_preview_component_id = "dd813a75-7a65-4070-abdc-640360ba0b41";
        public const string cn_modern_preview_app_product_id = "3d3c9eef-3c30-41c5-a30d-c4338d8b9f1b";
        public const string cn_classic_preview_jslink = "/_layouts/15/QuaviVan/scripts/previewlink.js";
        public const string cn_preview_field_internal_name = "Lorlevo_x0020_Document_x0020_Preview";
        public const string cn_preview_field_display_name = "Lorlevo Document Preview";
        /// <summary>
        /// Under string.Format, {0} takes the field ID and the doubled braces become the literal {}
        /// of ClientSideComponentProperties.
        /// </summary>
        public const string cn_fieldXML = "<Field Type=\"QuaviVan\" DisplayName=\"Lorlevo Document Preview\" ShowInDisplayForm=\"FALSE\" ShowInEditForm=\"FALSE\" ShowInNewForm=\"FALSE\" ShowInVersionHistory=\"FALSE\" Required=\"FALSE\" Group=\"Lorlevo\" ID=\"{0}\" StaticName=\"Lorlevo_x0020_Document_x0020_Preview\" Name=\"Lorlevo_x0020_Document_x0020_Preview\"  Sortable=\"FALSE\" Filterable=\"FALSE\" ShowInFileDlg=\"FALSE\" JSLink=\"/_layouts/15/QuaviVan/scripts/previewlink.js\" ClientSideComponentId=\"dd813a75-7a65-4070-abdc-640360ba0b41\" ClientSideComponentProperties=\"{{}}\" />";
        public const string cn_solution = "quavivan.wsp";
        public const string cn_doc_preview_legacy_timer_job_name = "docPreviewJob";
        public const string cn_doc_preview_legacy_timer__assignment_job_name = "docPreviewAssignmentJob";
        public const string cn_doc_preview_timer_job_name = "docPreviewJob2026";
        public const string cn_doc_preview_timer__assignment_job_name = "docPreviewAssignmentJob2026";

        public static byte[] newformat = new byte[] { 1, 9, 7, 0, 0, 2, 1, 1 };
        public static byte[] delimiter = new byte[] { 60, 60, 60, 60 };

        /// <summary>
        /// Messages with bError false are dropped when iLogLevel is 0, and errors are always
        /// attempted. Any failure, such as a missing log folder, is swallowed so that logging
        /// cannot break the caller.
        /// </summary>
        public static void WriteToLog(int iLogLevel, string sInfo, bool bError, string logprefix = "")
        {
            if (!bError && iLogLevel == 0) return;
            try
            {
                string dir = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
                if (!dir.EndsWith("\\"))
                    dir += "\\";
                // The name is the prefix plus year_month_day of the local date without leading
                // zeros, so month 3, day 7 ends the name with "_3_7.log".
                dir += @"Lorlevo Information Solutions\Lorlevo Document Preview 2026\log\" + logprefix + System.DateTime.Today.Year.ToString() + "_"  + System.DateTime.Today.Month.ToString() + "_" + System.DateTime.Today.Day.ToString() + ".log";

                // Append creates the file when it is missing, but not its folder;
                // FileShare.ReadWrite lets other writers use the same file at once.
                System.IO.FileStream fs = new System.IO.FileStream(dir, System.IO.FileMode.Append, System.IO.FileAccess.Write, System.IO.FileShare.ReadWrite);
                System.IO.StreamWriter logwriter = new System.IO.StreamWriter(fs);
                logwriter.WriteLine(System.DateTime.Now.ToString() + ":   " + sInfo);
                logwriter.Flush();
                logwriter.Close();
                fs.Close();
            }
            catch { }
        }

        /// <summary>
        /// Trial and Licensed map directly and Expired becomes TrialExpired; any other kind, or any
        /// exception, gives Invalid. addinfo is set only when the status is read.
        /// </summary>
        public static LicState CheckLicense(byte[] ba, bool cached, ref string addinfo)
        {
            try {
                var status = LorlevoLicense.GetStatus(cached);
                addinfo = status.AdditionalInfo;
                switch (status.Kind)
                {
                    case LorlevoLicenseStatusKind.Trial:
                        return LicState.Trial;
                    case LorlevoLicenseStatusKind.Licensed:
                        return LicState.Licensed;
                    case LorlevoLicenseStatusKind.Expired:
                        return LicState.TrialExpired;
                    default:
                        return LicState.Invalid;
                }
            }
            catch {
                return LicState.Invalid;
            }
        }
    }
}
