/*
 * Abstract base for preview generators. Subclasses supply a license name, thumbnail creation and
 * the formats they support, while the base provides a license check and a runner for external
 * tools. CheckLicense is a case-insensitive substring test: addinfo "Pdf;OFFICE" with license name
 * "office" returns true. ExecuteCommand starts the tool with no shell and no window and reads
 * stdout and stderr asynchronously. It waits up to 10 seconds, kills the tool and returns false if
 * it is still running, and otherwise returns true only for exit code 0.
 */
using System;
using System.Linq;
using Microsoft.SharePoint;

namespace QuaviVan
{
    public abstract class PreviewExtension
    {

        protected abstract string GetLicenseName();
        public int iLogLevel { get; set; }
        public string InstallPath { get; set; }
        public virtual bool CheckLicense(string addinfo)
        {
            // addinfo must not be null, since ToLower is called on it directly.
            return addinfo.ToLower().Contains(GetLicenseName().ToLower());
        }

        public abstract string CreateThumbnail(SPListItem itm, int sitePagesCount, string tempDirectory, ref bool bRetryNextRun);

        public abstract string[] SupportedFormats();

    
        protected bool ExecuteCommand(string sCommand, string sArgs) //napr ExecuteCommand("mkdir", sPath)
        {
            globfunc.WriteToLog(iLogLevel, sCommand + " " + sArgs, false, "");
            System.Diagnostics.Process proc = new System.Diagnostics.Process();
            proc.StartInfo.FileName = sCommand;
            proc.StartInfo.Arguments = sArgs;
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.CreateNoWindow = true;
            proc.StartInfo.ErrorDialog = true;
            proc.StartInfo.RedirectStandardOutput = true;
            proc.StartInfo.RedirectStandardError = true;
            globfunc.WriteToLog(iLogLevel, sCommand + " Start", false, "");
            proc.Start();
            // Both pipes are read while the tool runs, so that a full pipe cannot block it.
            System.Threading.Tasks.Task<string> tOutput = proc.StandardOutput.ReadToEndAsync();
            System.Threading.Tasks.Task<string> tError = proc.StandardError.ReadToEndAsync();
            globfunc.WriteToLog(iLogLevel, sCommand + " Wait To Exit", false, "");
            // The return value of the timed wait is ignored; HasExited below decides whether the
            // tool finished.
            proc.WaitForExit(10000);
            try
            {
                if (!proc.HasExited)
                {
                    proc.Kill();
                    globfunc.WriteToLog(iLogLevel, sCommand + " " + sArgs + "; Killed", true, "");
                    return false;
                }
            }
            catch
            {
                try
                {
                    proc.Kill();
                    globfunc.WriteToLog(iLogLevel, sCommand + " " + sArgs + "; Killed", true, "");
                    return false;
                }
                catch { }
            }

            // Result waits for the stream to reach its end before the output is logged.
            string sOutput = tOutput.Result;
            globfunc.WriteToLog(iLogLevel, sCommand + " Info: " + sOutput, false, "");
            string sError = tError.Result;
            globfunc.WriteToLog(iLogLevel, sCommand + " Error: " + sError, false, "");
            globfunc.WriteToLog(iLogLevel, sCommand + " Exit code: " + proc.ExitCode, false, "");
            // A non-zero exit code is logged again with the arguments and stderr, and the method
            // returns false.
            if (proc.ExitCode != 0)
            {
                globfunc.WriteToLog(iLogLevel, sCommand + " " + sArgs + "; Error: " + sError, true, "");
                return false;
            }

            return true;
        }
    }
}
