/*
 * Works out which firmware family the machine runs and which versions it reports, all inside the
 * constructor. It asks WMI first and falls back to HECI connections under two device names. When
 * no driver answers, it tries the SPS native library. The resulting Versions, platform type,
 * errorCode and the two availability flags are then read by the report writer and the risk logic.
 * Static helpers turn a PlatformType into a display string or into an explanation resource.
 */
using DiscoveryTool.DataAccess.MeData;
using DiscoveryTool.Properties;
using System;

namespace DiscoveryTool.DataAccess
{
    public class MeDriverData
    {
        /// <summary>
        /// None marks a platform that was never classified; every failure path in the constructor
        /// leaves or resets the value to None.
        /// </summary>
        public enum PlatformType
        {
            None = 0,
            ME,
            CSME,
            TXE,
            SPS
        };

        /// <summary>
        /// Codes that BizLogic writes to errorCode. HECI_UNAVAILABLE and DEVICE_NOT_FOUND_ERROR are
        /// the 10 and 11 that the constructor sets; none is 0, which means no error.
        /// </summary>
        public enum ScanStructureReturnCode
        {
            SCAN_RESULT_NOT_VULNERABLE = 1,
            SCAN_RESULT_VULNERABLE_PATCHED = 2,
            SCAN_RESULT_VULNERABLE_NOT_PATCHED = 3,
            SCAN_RESULT_NOT_SUPPORTED = 4,
            HECI_UNAVAILABLE = 10,
            DEVICE_NOT_FOUND_ERROR = 11,
            ME_SEC_RESPONSE_ERROR = 12
        }

        /// <summary>
        /// SUCCESS is the only member; its 0 is written into errorCode when the SPS fallback
        /// identifies the platform, replacing the HECI_UNAVAILABLE set just before.
        /// </summary>
        public enum DRIVER_STATUS_ERROR_CODE
        {
            SUCCESS = 0
        }
        
        /// <summary>
        /// None and any value outside the four named members fall to the default and give UNKNOWN.
        /// </summary>
        public static string PlatformTypeString(PlatformType type)
        {
            switch (type)
            {
                case PlatformType.ME:
                    return "Intel(R) ME";
                case PlatformType.CSME:
                    return "Intel(R) CSME";
                case PlatformType.TXE:
                    return "Intel(R) TXE";
                case PlatformType.SPS:
                    return "Intel(R) SPS";
                default:
                    return "UNKNOWN";
            }
        }

        /// <summary>
        /// Unlike PlatformTypeString, None and unrecognised values fall through to the ME
        /// explanation, so a caller always gets some resource text.
        /// </summary>
        public static string getFamilyName(MeDriverData.PlatformType type)
        {
            switch(type)
            {
                case PlatformType.TXE:
                    // Intel(R) TXE (Trusted Execution Engine)
                    return Resources.MSG_EXPLANATION_ENG_TXE;
                case PlatformType.SPS:
                    // Intel(R) SPS (Server Platform Services)
                    return Resources.MSG_EXPLANATION_ENG_SPS;
                case PlatformType.CSME:
                    // Intel(R) CSME (Converged Security and Management Engine)
                    return Resources.MSG_EXPLANATION_ENG_CSME;
                case PlatformType.ME:
                default:
                    // Intel(R) ME (Management Engine)
                    return Resources.MSG_EXPLANATION_ENG_ME;
            }
        }

        /// <summary>
        /// Starts as an empty Versions and is then replaced by whatever source answers. It can end
        /// up null, for example after an exception, or when neither WMI nor HECI returns versions
        /// and SPS does not read, so readers must check it.
        /// </summary>
        public Versions FwVersions { get; private set; }

        public PlatformType FwPlatformType { get; private set; }

        /// <summary>
        /// Stays 0 when WMI or HECI supplies versions. The catch blocks leave it as it was.
        /// </summary>
        public int errorCode { get; set; }

        /// <summary>
        /// Cleared only when a DllNotFoundException escapes the lookup.
        /// </summary>
        public bool DllFilePresent { get; private set; } = true;

        /// <summary>
        /// Cleared when there is no HECI wrapper or the last one tried reports NoDriver, and it
        /// stays false even if SPS is found afterwards.
        /// </summary>
        public bool DriverAvailable { get; private set; } = true;
        
        public MeDriverData()
        {
            FwVersions = new Versions();

            try
            {
                FwPlatformType = PlatformType.None;

                // A null result, not an exception, is what sends the constructor on to the HECI
                // path.
                FwVersions = WMI.WMI_GetVersion();

                if (FwVersions == null)
                {
                    HeciWrapper heci = null;
                    // Device names are tried in order. The loop stops at the first one that
                    // connects and returns versions, so afterwards heci holds either the wrapper
                    // that succeeded or the last one tried.
                    string[] heciDeviceString = { "MKHI", "MKHI_FIX" };

                    foreach (var deviceString in heciDeviceString)
                    {
                        heci = new HeciWrapper(deviceString);
                        Messages.WriteDebugLine(string.Format("{0} status: {1}", deviceString, heci.GetStatus()));
                        if (heci.GetStatus() == HeciStatus.Connected)
                        {
                            FwVersions = heci.GetVersions();
                            if (FwVersions != null)
                            {
                                break;
                            }
                        }
                    }

                    // Also reached when a wrapper connected but returned null versions; that case
                    // reports DEVICE_NOT_FOUND_ERROR, because its status is not NoDriver.
                    if (heci == null || FwVersions == null || heci.GetStatus() != HeciStatus.Connected)
                    {
                            // Without a driver, the SPS library is the only remaining source.
                            // errorCode becomes HECI_UNAVAILABLE first and goes back to SUCCESS
                            // only if SPS both reads and confirms IsSps. If Read succeeds without
                            // IsSps, FwVersions holds those versions but the platform stays None.
                            if (heci == null || heci.GetStatus() == HeciStatus.NoDriver)
                            {
                                Messages.WriteDebugLine("IsSps?");
                                DriverAvailable = false;
                                errorCode = (int)ScanStructureReturnCode.HECI_UNAVAILABLE;
                                SPSInfo sps = new SPSInfo();
                                if (sps.Read())
                                {
                                    FwVersions = sps.SPSFwVersions;
                                    if (FwVersions.IsSps)
                                    {
                                        FwPlatformType = PlatformType.SPS;
                                        errorCode = (int)DRIVER_STATUS_ERROR_CODE.SUCCESS;
                                    }
                                }
                            }
                            else
                            {
                                errorCode = (int)ScanStructureReturnCode.DEVICE_NOT_FOUND_ERROR;
                            }

                            // Returning here skips the classification below, so on this path the
                            // platform type must already be set.
                            return;
                    }
                }

                if (FwVersions != null)
                {
                    Messages.WriteDebugLine(string.Format("Firmware data: Maj: {0}, Min: {1}, Rev: {2}, Build: {3}", FwVersions.OperationalFwVersion.Major, FwVersions.OperationalFwVersion.Minor, FwVersions.OperationalFwVersion.Build, FwVersions.OperationalFwVersion.Revision));

                    // Order matters: SPS wins first, then a major version of 3 or 4 means TXE,
                    // then 11 or above means CSME, and anything else is ME. For example, major 4
                    // gives TXE, 12 gives CSME and 9 gives ME.
                    if (FwVersions.IsSps)
                    {
                        FwPlatformType = PlatformType.SPS;
                    }
                    else
                    {
                        Messages.WriteDebugLine("isTxePlatform?");
                        if (isTxePlatform())
                        {
                            FwPlatformType = PlatformType.TXE;
                        }
                        else
                        {
                            FwPlatformType = IsCsmePlatform() ? PlatformType.CSME : PlatformType.ME;
                        }
                    }
                }
            }
            catch (DllNotFoundException e)
            {
                // The HECI native code dll is not present
                Messages.WriteDebugLine("We have an exception: " + e.ToString());

                // A missing native HECI dll is told apart from other failures only through
                // DllFilePresent. Both catch paths drop the versions and the platform.
                FwVersions = null;
                FwPlatformType = PlatformType.None;
                DllFilePresent = false;
            }
            catch (Exception e)
            {
                Messages.WriteDebugLine("We have an exception: " + e.ToString());

                FwVersions = null;
                FwPlatformType = PlatformType.None;
            }
        }

        /// <summary>
        /// A null operational version counts as not TXE. It is called only once FwVersions is known
        /// to be non-null.
        /// </summary>
        private bool isTxePlatform()
        {
            if (FwVersions.OperationalFwVersion == null)
            {
                return false;
            }

            if (FwVersions.OperationalFwVersion.Major == 3 || FwVersions.OperationalFwVersion.Major == 4)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Checked only after the TXE test has failed, so majors 3 and 4 never reach this method. A
        /// null operational version counts as not CSME.
        /// </summary>
        private bool IsCsmePlatform()
        {
            if (FwVersions.OperationalFwVersion == null)
            {
                return false;
            }

            if (FwVersions.OperationalFwVersion.Major >= 11)
            {
                return true;
            }

            return false;
        }
    }
}
