/*
 * Reads firmware versions from the driver's TeeDriverMeVersionWmiInfo class in root\WMI and turns
 * them into a Versions object. Only the first returned instance is used. An empty result or any
 * error yields null, which sends MeDriverData on to its HECI fallback.
 */
using DiscoveryTool.DataAccess.MeData;
using System;
using System.Management;

namespace DiscoveryTool.DataAccess
{
    public class WMI
    {
        /// <summary>
        /// Each property is turned into text and parsed back, so a null property or a value out of
        /// range throws; for example, a major of 300 overflows Byte. serversegmentcode is stored in
        /// MajorLo.
        /// </summary>
        private static MkhiHeci.FW_VERSION_BLOCK ExtractVer(ManagementBaseObject obj)
        {
            MkhiHeci.FW_VERSION_BLOCK ver = new MkhiHeci.FW_VERSION_BLOCK
            {
                BuildNo = Convert.ToUInt16(obj["build"].ToString()),
                HotFix = Convert.ToUInt16(obj["hotfix"].ToString()),
                MajorHi = Convert.ToByte(obj["major"].ToString()),
                MajorLo = Convert.ToByte(obj["serversegmentcode"].ToString()),
                Minor = Convert.ToUInt16(obj["minor"].ToString())
            };

            return ver;
        }

        public static Versions WMI_GetVersion()
        {
            using (ManagementObjectSearcher objSearcher = new ManagementObjectSearcher("root\\WMI", "SELECT * FROM TeeDriverMeVersionWmiInfo"))
            {
                try
                {
                    using (ManagementObjectCollection results = objSearcher.Get())
                    {
                        foreach (ManagementObject mnObj in results)
                        {
                            Versions versions = new Versions();

                            ManagementBaseObject[] verBlocks = (ManagementBaseObject[])mnObj["FWVer"];

                            // Element 0 is the operational block. Element 1 is read as the
                            // recovery block only when the operational data marks SPS.
                            versions.SetOperational(ExtractVer(verBlocks[0]));

                            if (versions.IsSps)
                            {
                                versions.SetRecovery(ExtractVer(verBlocks[1]));
                            }

                            Messages.WriteDebugLine("WMI_GetVersion got version");

                            return versions;
                        }
                    }
                }
                catch (Exception e)
                {
                    Messages.WriteDebugLine("WMI_GetVersion got exception " + e.ToString());

                    return null;
                }
            }

            // Reached when the query returns no instances.
            return null;
        }
    }
}
