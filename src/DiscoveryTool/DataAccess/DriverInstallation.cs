/*
 * Installs or removes the heci.inf driver package stored next to the running executable, using a
 * win10 or win7 subfolder chosen from the reported OS version. Each public entry point resolves
 * that path, then tries the newdev.dll call first. It falls back to the Difxapi.dll package call
 * only when the first attempt returns false. Every outcome is logged through
 * Messages.WriteDebugLine. The bool the public methods return is the success result of whichever
 * attempt ran last, not the reboot flag the native calls report, and both entry points block the
 * caller with fixed sleeps.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace DiscoveryTool.DataAccess
{
    class DriverInstallation
    {
        /// <summary>
        /// Win32 success code, compared against the uint results of the Difxapi calls.
        /// </summary>
        private static int ERROR_SUCCESS = 0;

        [DllImport("newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool DiInstallDriverW(IntPtr hwndParent, string InfPath, int Flags, out bool NeedReboot);

        [DllImport("newdev.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern bool DiUninstallDriverW(IntPtr hwndParent, string InfPath, int Flags, out bool NeedReboot);

        /// <summary>
        /// These Difxapi functions return their error code directly, so the callers log that value
        /// instead of reading the last Win32 error.
        /// </summary>
        [DllImport("Difxapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint DriverPackageInstall(
           [MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags, IntPtr pInstallerInfo,
           out bool pNeedReboot);

        [DllImport("Difxapi.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        public static extern uint DriverPackageUninstall(
           [MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags, IntPtr pInstallerInfo,
           out bool pNeedReboot);

        /// <summary>
        /// Returns true when either attempt succeeded, and waits 10 seconds before returning
        /// whatever the outcome.
        /// </summary>
        public static bool InstallDriver()
        {
            var infPath = getInfPath();

            var NeedsReboot = InstallNewApi(infPath);
            // The old API runs when the new one failed or reported that a reboot is needed.
            if (!NeedsReboot)
                NeedsReboot = InstallOldApi(infPath);
            // Driver Re-Start
            Thread.Sleep(10000);
            return (NeedsReboot);
        }

        public static bool UninstallDriver()
        {
            // Fixed 5-second wait before the path is resolved and any uninstall is tried.
            Thread.Sleep(5000);
            var infPath = getInfPath();

            // Same fallback as in InstallDriver, except that here a reboot request does not count
            // as a failure.
            var NeedsReboot = UninstallNewApi(infPath);
            if (!NeedsReboot)
                NeedsReboot = UninstallOldApi(infPath);
            return (NeedsReboot);
        }

        /// <summary>
        /// A successful call that still asks for a reboot is reported as false, which makes
        /// InstallDriver also try DriverPackageInstall.
        /// </summary>
        private static bool InstallNewApi(string infPath)
        {
            bool NeedsReboot = false;
            if (!DiInstallDriverW(IntPtr.Zero, infPath, 0, out NeedsReboot))
            {
                // The error is read right after the failing call, because with SetLastError = true
                // the value can be overwritten by a later call.
                Messages.WriteDebugLine("Driver Install Failed (using DiInstallDriver). Error:" + Marshal.GetLastWin32Error());
                return false;
            }
            Messages.WriteDebugLine("Reboot is" + (NeedsReboot ? "" : " not") + " needed.");
            if (NeedsReboot)
            {
                Messages.WriteDebugLine("Driver Install Failed.");
                return false;
            }
            Messages.WriteDebugLine("Driver Install Succeeded.");
            return true;
        }

        private static bool UninstallNewApi(string infPath)
        {
            bool NeedsReboot = false;
            try
            {
                if (!DiUninstallDriverW(IntPtr.Zero, infPath, 0, out NeedsReboot))
                {
                    Messages.WriteDebugLine("Driver Uninstall Failed (using DiUninstallDriver). Error:" + Marshal.GetLastWin32Error());
                    return false;
                }
            }
            catch (System.EntryPointNotFoundException ex)
            {
                // A missing DiUninstallDriverW export in newdev.dll throws
                // EntryPointNotFoundException, and it is turned into false here so that
                // UninstallDriver falls back to DriverPackageUninstall.
                Messages.WriteDebugLine("Driver uninstall Failed (using DiUninstallDriver). Error:" + ex.Message);
                return false;
            }

            Messages.WriteDebugLine("Driver Uninstall Succeeded.");
            Messages.WriteDebugLine("Reboot is" + (NeedsReboot ? "" : " not") + " needed.");
            return true;
        }

        private static bool InstallOldApi(string infPath)
        {
            bool NeedsReboot = false;
            var rv = DriverPackageInstall(infPath, 0, IntPtr.Zero, out NeedsReboot);

            // Any nonzero return is a failure; the reboot flag is only logged and never changes
            // the result.
            if (ERROR_SUCCESS != rv)
            {
                Messages.WriteDebugLine("Driver Install Failed (using DriverPackageInstall). Error:" + rv);
                return false;
            }
            Messages.WriteDebugLine("Driver Install Succeeded.");
            Messages.WriteDebugLine("Reboot is" + (NeedsReboot ? "" : " not") + " needed.");
            return true;
        }

        private static bool UninstallOldApi(string infPath)
        {
            bool NeedsReboot = false;
            var rv = DriverPackageUninstall(infPath, 0, IntPtr.Zero, out NeedsReboot);

            if (ERROR_SUCCESS != rv)
            {
                Messages.WriteDebugLine("Driver Uninstall Failed (using DriverPackageUninstall). Error:" + rv);
                return false;
            }
            Messages.WriteDebugLine("Driver Uninstall Succeeded.");
            Messages.WriteDebugLine("Reboot is" + (NeedsReboot ? "" : " not") + " needed.");
            return true;
        }

        /// <summary>
        /// Version 6.1 maps to win7\heci.inf, while 6.2 and 10.0 both map to win10\heci.inf.
        /// </summary>
        private static string getInfPath()
        {
            string exePath = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            string infPath = string.Empty;


            Version winVersion = System.Environment.OSVersion.Version;

            Messages.WriteDebugLine(string.Format("Major OS Version: {0}, Minor OS Version: {1}", winVersion.Major, winVersion.Minor));

            //If Windows 8 or higher
            if (((winVersion.Major == 6) && (winVersion.Minor >= 2)) ||
                (winVersion.Major > 6))
            {
                //OS is Windows 8 or higher
                infPath = Path.Combine(exePath, "win10", "heci.inf");

            }
            else
            {
                //OS is Windows 7 or lower
                infPath = Path.Combine(exePath, "win7", "heci.inf");

            }

            if (File.Exists(infPath))
            {
                Messages.WriteDebugLine("Inf Path: " + infPath);
                return infPath;
            }

            // When the file is missing, the empty string is returned, and the install and
            // uninstall methods pass it to the native calls unchanged.
            Messages.WriteDebugLine("Could not find matching Inf file: " + infPath);
            return string.Empty;
        }
    }
}
