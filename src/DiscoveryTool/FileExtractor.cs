/*
 * Guards the tool's own files before a scan. Authenticate checks that each helper DLL next to the
 * executable passes signature checks, and FolderAdminsAccessOnly checks that a folder's ACL grants
 * rights only to built-in Administrators. Program calls the folder check first and then
 * Authenticate, exiting if either fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using Intel.Cyrator.Security.Authenticode;

namespace DiscoveryTool
{
    static class FileExtractor
    {
        /// <summary>
        /// DLLs checked in a 64-bit process; the x86 list differs only in its two
        /// architecture-specific names.
        /// </summary>
        private static readonly string[] X64 = { "Intel.Security.Metee.dll", "metee.dll", "SPSDiscovery_x64.dll", "RunAs_x64.dll" };
        private static readonly string[] X86 = { "Intel.Security.Metee.dll", "metee.dll", "SPSDiscovery_x86.dll", "RunAs_x86.dll" };
        public class CertSignException : Exception
        {
            public CertSignException(String message)
                : base(message)
            {
            }
        }
        /// <summary>
        /// Checks each listed DLL in order from the executable's folder and throws on the first
        /// failure, so the files after it are not checked.
        /// </summary>
        public static void Authenticate()
        {
            string[] fileLists;
            if (Is64Bit())
                fileLists = X64;
            else
                fileLists = X86;

            string path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            foreach (var file in fileLists)
            {
                if (!Authenticode.AuthernicateDLL(Path.Combine(path,file)))
                    throw new CertSignException(file);
            }
        }

        /// <summary>
        /// Pointer size reflects the running process, so a 32-bit process on a 64-bit OS takes the
        /// x86 list.
        /// </summary>
        private static bool Is64Bit()
        {
            return IntPtr.Size == 8;
        }
        private static void CopyFromResourceToDisk(string resourceName, string fullPath)
        {
            //Extract resource and write to disk
            using (Stream fileStream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                using (FileStream tempFile = new FileStream(fullPath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    fileStream.Seek(0, SeekOrigin.Begin);
                    fileStream.CopyTo(tempFile);
                    tempFile.Flush();
                }
            }
        }

        public static bool FolderAdminsAccessOnly(string dirPath)
        {
            DirectoryInfo dInfo = new DirectoryInfo(dirPath);
            var folderSecurity = dInfo.GetAccessControl(AccessControlSections.All);

            // Inherited and explicit rules both count, so one rule for any other account makes
            // this false. A folder with no rules at all yields true, because All is true on an
            // empty sequence.
            return folderSecurity.GetAccessRules(true, true, typeof(SecurityIdentifier))
                .Cast<AuthorizationRule>().All(rule => ((SecurityIdentifier)rule.IdentityReference).IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid));
        }
    }
    
}
