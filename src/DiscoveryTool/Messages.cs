/*
 * Holds the fixed English texts for the report header, host and firmware labels, verdicts and
 * status bar as compile-time constants. It also holds a static WriteDebugLine, which BizLogic
 * calls with each firmware version's parts while it assesses risk.
 */
namespace DiscoveryTool
{

    public class Messages
    {
        public const string MSG_NOT_VULNERABLE = "This system is not vulnerable.";
        public const string MSG_VULNERABLE = "This system is vulnerable.";
        public const string MSG_PATCHED = "This system is not vulnerable. It has already been patched.";
        public const string MSG_RISK_ASSESSMENT = "Risk Assessment";
        public const string MSG_PER_RESULT = "Based on the analysis performed by this tool:";
        public const string MSG_EXPL = "Explanation:";
        /// <summary>
        /// Contains a {0} placeholder, so it must go through String.Format with one argument, which
        /// the wording treats as the firmware name.
        /// </summary>
        public const string CONTACT_OEM_MSG = "The detected version of the {0} firmware has a vulnerability listed in one or more of the public Security Advisories.\r\nContact your system manufacturer for support and remediation of this system.";
        public const string MSG_APP_NAME = "Intel(R) CSME Version Detection Tool";
        public const string MSG_APP_VER = "Application Version:";
        public const string MSG_SCAN_DATE = "Scan date:";
        public const string MSG_SYS_INFO = "Host Computer Information";
        public const string MSG_NAME = "Name:";
        public const string MSG_MANUFACTURER = "Manufacturer:";
        public const string MSG_MODEL = "Model:";
        public const string MSG_PROC = "Processor Name:";
        public const string MSG_OS = "OS Version:";
        public const string MSG_ME_INFO = "Intel(R) ME Information";
        public const string MSG_ENGINE = "Engine:";
        public const string MSG_FW_VERSION = "Version:";
        /// <summary>
        /// The longer form of MSG_MAY_BE, used when the host driver is absent or access to the
        /// engine is blocked. Both texts begin with the same detection-error prefix.
        /// </summary>
        public const string MSG_MAY_BE_DRIVER = "Detection Error: This system may be vulnerable, either the Intel(R) MEI/TXEI driver is not installed (available from your system manufacturer) or the system manufacturer does not permit access to the ME/TXE from the host driver.";
        public const string MSG_MAY_BE = "Detection Error: This system may be vulnerable.";
        public const string MSG_PRIV = "This tool needs elevated privileges to run.";
        public const string MORE_INFO_STR = "For more information refer to the Intel(R) CSME Version Detection Tool User Guide or the related Intel Security Advisory list at: ";
        public const string MORE_INFO_STR_LINK = "https://www.intel.com/content/www/us/en/support/articles/000031784/technologies.html";

        public const string MSG_COMPUTER_NAME = "Computer Name:";
        public const string MSG_OPERATIONAL_FW_VERSION = "Operational Version:";
        public const string MSG_RECOVERY_FW_VERSION = "Recovery Version:";

        //main window messages
        public const string COPYRIGHT_MSG = "Copyright (C) 2017 Intel Corporation";

        //Messages to Status Bar
        public const string RUNNING_MSG = "System analysis running - please wait...";
        public const string NOT_SUPPORTED_MSG = "The system is not supported";
        /// <summary>
        /// Gives the version ranges behind the short NOT_SUPPORTED_MSG. These match the below-3
        /// cut-offs that BizLogic applies to TXE and SPS, and its blanket not-supported verdict for
        /// ME.
        /// </summary>
        public const string NOT_SUPPORTED_DESC_MSG = "Firmware versions of Intel(R) ME 3.x thru 10.x, Intel(R) TXE 1.x thru 2.x and Intel(R) Server Platform Services 1.x thru 2.x are no longer supported, thus were not assessed for the vulnerabilities/CVEs listed in these Security Advisories. There is no new release planned for these versions.";

        public static void WriteDebugLine(string msg)
        {
        }
    }
}
