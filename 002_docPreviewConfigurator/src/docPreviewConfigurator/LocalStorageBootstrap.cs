/*
 * Makes sure a product folder under Program Files exists, along with its log, temporary and
 * extensions subfolders, and returns one message for each change made. Ensure creates the root
 * first and then each subfolder. For the subfolders only, it also gives the worker-process group
 * an inheritable Modify allow rule unless a matching allow rule is already present. A second run
 * against an unchanged setup therefore returns an empty list.
 */
using System.Collections.Generic;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace docPreviewConfigurator
{
    internal static class LocalStorageBootstrap
    {
        /// <summary>
        /// This is combined with the Program Files path of the running process, so a 32-bit process
        /// on a 64-bit system resolves under the x86 Program Files folder.
        /// </summary>
        private const string ProductFolder = @"Lorlevo Information Solutions\Lorlevo Document Preview 2026";

        public static IEnumerable<string> Ensure()
        {
            var messages = new List<string>();
            string installPath = GetInstallPath();

            // The root is only created, and only the three subfolders get the permission check.
            EnsureDirectory(installPath, messages, false);
            EnsureDirectory(Path.Combine(installPath, "log"), messages, true);
            EnsureDirectory(Path.Combine(installPath, "temporary"), messages, true);
            EnsureDirectory(Path.Combine(installPath, "extensions"), messages, true);

            return messages;
        }

        public static string GetInstallPath()
        {
            string programFiles = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles);
            return Path.Combine(programFiles, ProductFolder);
        }

        private static void EnsureDirectory(string path, List<string> messages, bool grantWriteAccess)
        {
            if (!Directory.Exists(path))
            {
                // CreateDirectory would also create missing parents, but Ensure creates the root
                // first so that its own message is recorded.
                Directory.CreateDirectory(path);
                messages.Add("Created local folder: " + path);
            }

            // The ACL is read only when write access is requested, and a message is added only
            // when a rule was actually written.
            if (grantWriteAccess && EnsureModifyToWorkerProcesses(path))
                messages.Add("Granted local write permissions: " + path);
        }
        private static bool EnsureModifyToWorkerProcesses(string path)
        {
            // IIS_IUSRS: the worker processes that write here, not every local user.
            SecurityIdentifier workerProcesses = new SecurityIdentifier("S-1-5-32-568");
            DirectoryInfo directory = new DirectoryInfo(path);
            DirectorySecurity security = directory.GetAccessControl();

            // Returns false so the caller logs nothing when the rule is already in place.
            if (HasModifyToWorkerProcesses(security, workerProcesses))
                return false;

            // ContainerInherit and ObjectInherit make the rule apply to subfolders and files
            // created inside later.
            FileSystemAccessRule workerProcessRule = new FileSystemAccessRule(
                workerProcesses,
                FileSystemRights.Modify,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None,
                AccessControlType.Allow);

            // SetAccessRule replaces any allow rules this ACL holds for the same SID instead of
            // adding another, and SetAccessControl writes the changed ACL back to the folder.
            security.SetAccessRule(workerProcessRule);
            directory.SetAccessControl(security);

            return true;
        }

        private static bool HasModifyToWorkerProcesses(DirectorySecurity security, SecurityIdentifier workerProcesses)
        {
            // Includes both explicit and inherited rules, with identities returned as SIDs so they
            // compare directly with the group SID.
            var rules = security.GetAccessRules(true, true, typeof(SecurityIdentifier));

            foreach (FileSystemAccessRule rule in rules)
            {
                // Deny rules are ignored, so only an existing allow rule can make a new write
                // unnecessary.
                if (rule.AccessControlType != AccessControlType.Allow)
                    continue;

                if (!workerProcesses.Equals(rule.IdentityReference))
                    continue;

                // These are Modify's rights plus Synchronize. A FullControl rule passes the subset
                // test, while ReadAndExecute fails because WriteData is missing.
                FileSystemRights requiredRights = FileSystemRights.ReadData |
                    FileSystemRights.WriteData |
                    FileSystemRights.AppendData |
                    FileSystemRights.ReadExtendedAttributes |
                    FileSystemRights.WriteExtendedAttributes |
                    FileSystemRights.ExecuteFile |
                    FileSystemRights.ReadAttributes |
                    FileSystemRights.WriteAttributes |
                    FileSystemRights.Delete |
                    FileSystemRights.ReadPermissions |
                    FileSystemRights.Synchronize;

                if ((rule.FileSystemRights & requiredRights) != requiredRights)
                    continue;

                InheritanceFlags requiredInheritance = InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit;
                // Both flags must be present, so a rule limited to this folder alone does not
                // count and a new inheritable rule is written.
                if ((rule.InheritanceFlags & requiredInheritance) != requiredInheritance)
                    continue;

                return true;
            }

            return false;
        }
    }
}
