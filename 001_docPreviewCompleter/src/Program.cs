/*
 * Prepares working folders beside the running assembly. It finds the assembly's folder, creates
 * Temporary, Log and Config folders there if they are missing, then grants the group with the
 * well-known SID S-1-5-32-568 full control over each one. The helper returns the string "OK" or an
 * error text, and Main turns any other result into an ApplicationException, so the first failing
 * folder stops the grants after it.
 */
using System;
using System.Security.AccessControl;
using System.IO;
using System.Security.Principal;
using System.Reflection;

namespace docPreviewCompleter
{
    class Program
    {
        static void Main(string[] args)
        {
            string strMyPath
                , strLog
                , strConfig       
                , strMsg = "";

            try //--> Setting required paths
            {
                strMyPath = Assembly.GetExecutingAssembly().CodeBase;
                strMyPath = strMyPath.Substring(8).Replace("/", "\\");
                // Cutting at the last backslash drops the file name, leaving "C:\App\bin".
                strMyPath = strMyPath.Substring(0, strMyPath.LastIndexOf("\\"));

                strMyPath += @"\Temporary";
                // Log and Config strip "\Temporary" again, so all three folders are siblings, e.g.
                // "C:\App\bin\Log".
                strLog = strMyPath.Substring(0, strMyPath.LastIndexOf("\\")) + @"\Log";
                strConfig = strMyPath.Substring(0, strMyPath.LastIndexOf("\\")) + @"\Config";

                if (!Directory.Exists(strMyPath)) { Directory.CreateDirectory(strMyPath); }
                if (!Directory.Exists(strLog)) { Directory.CreateDirectory(strLog); }       
                if (!Directory.Exists(strConfig)) { Directory.CreateDirectory(strConfig); }
            }
            catch (Exception Ex) { throw new ApplicationException(Ex.Message); }

            /***************************************PERMISSIONS************************************************/
            strMsg = AddFullPermissionsOnFolderForUser(strMyPath);
            if (strMsg != "OK") 
            { throw new ApplicationException(strMsg); }

            strMsg = AddFullPermissionsOnFolderForUser(strLog);
            if (strMsg != "OK") 
            { throw new ApplicationException(strMsg); }

            strMsg = AddFullPermissionsOnFolderForUser(strConfig);
            if (strMsg != "OK") 
            { throw new ApplicationException(strMsg); }
            /**************************************************************************************************/
        }

        #region AddFullPermissionsOnFolderForUser
        /// <summary>
        /// Returns "OK" once the rules are saved; failures while reading or writing the folder's
        /// ACL come back as a message naming the path instead of an exception.
        /// </summary>
        public static string AddFullPermissionsOnFolderForUser(string p_strPath)
        {
            SecurityIdentifier objSI = new SecurityIdentifier("S-1-5-32-568"); //IIS_IUSRS: the worker processes, not every local user.

            try
            {
                DirectoryInfo objDirInfo = new DirectoryInfo(p_strPath);
                DirectorySecurity objDirSecurity = objDirInfo.GetAccessControl();

                // The container-inherit rule and the object-inherit rule together cover subfolders
                // and files, and PropagationFlags.None lets both pass down through every level.
                objDirSecurity.AddAccessRule(new FileSystemAccessRule(objSI
                    , FileSystemRights.FullControl
                    , InheritanceFlags.ContainerInherit
                    , PropagationFlags.None, AccessControlType.Allow)); //Used to inherit subfolders.

                objDirSecurity.AddAccessRule(new FileSystemAccessRule(objSI
                    , FileSystemRights.FullControl
                    , InheritanceFlags.ObjectInherit
                    , PropagationFlags.None, AccessControlType.Allow)); //Used to inherit folder files.

                // The added rules exist only in memory until this call writes them back to the
                // folder.
                objDirInfo.SetAccessControl(objDirSecurity);

                return "OK";
            }
            catch (Exception Ex)
            {
                return string.Format("An unhandled exception was thrown while attempting to set full permissions on '{0}', The message returned was: {1}"
                                     , p_strPath, Ex.Message);
            }
        }
        #endregion
    }
}
