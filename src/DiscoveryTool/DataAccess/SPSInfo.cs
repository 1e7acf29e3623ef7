/*
 * Reads SPS firmware versions through a native library built for x86 and x64. Two P/Invoke classes
 * declare the same four entry points against each dll, and the SPS class picks one on every call
 * from Utils.is64Bit(). SPSInfo.Read drives the sequence: initialize, fetch the recovery and
 * operational version blocks, optionally read the status registers, then deinitialize. Read
 * reports failure as false rather than throwing, and the versions it reads are kept in
 * SPSFwVersions.
 */
using DiscoveryTool.DataAccess.MeData;
using System;
using System.Runtime.InteropServices;

namespace DiscoveryTool.DataAccess
{
    /// <summary>
    /// The dll is loaded on the first call into one of these methods, so a missing file shows up as
    /// a DllNotFoundException at that call.
    /// </summary>
    internal class SPSDiscovery_x86
    {
        [DllImport("SPSDiscovery_x86.dll", EntryPoint = "SPS_Initialize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_Initialize();

        [DllImport("SPSDiscovery_x86.dll", EntryPoint = "SPS_Deinitialize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_Deinitialize();

        [DllImport("SPSDiscovery_x86.dll", EntryPoint = "SPS_GetFwStatus", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_GetFwStatus(out UInt32 fwSts1, out UInt32 fwSts2);

        /// <summary>
        /// Both blocks are passed by ref, so the caller allocates them and reads them back after
        /// the call.
        /// </summary>
        [DllImport("SPSDiscovery_x86.dll", EntryPoint = "SPS_GetFwVersion", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_GetFwVersion(ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr);
    };

    internal class SPSDiscovery_x64
    {
        [DllImport("SPSDiscovery_x64.dll", EntryPoint = "SPS_Initialize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_Initialize();

        [DllImport("SPSDiscovery_x64.dll", EntryPoint = "SPS_Deinitialize", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_Deinitialize();

        [DllImport("SPSDiscovery_x64.dll", EntryPoint = "SPS_GetFwStatus", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_GetFwStatus(out UInt32 fwSts1, out UInt32 fwSts2);

        [DllImport("SPSDiscovery_x64.dll", EntryPoint = "SPS_GetFwVersion", CallingConvention = CallingConvention.Cdecl)]
        internal static extern bool SPS_GetFwVersion(ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr);
    };

    /// <summary>
    /// Each wrapper checks Utils.is64Bit() on every call and forwards to the matching dll, passing
    /// the arguments and the return value through unchanged.
    /// </summary>
    internal class SPS
    {
        public static bool Initialize()
        {
            if (Utils.is64Bit())
            {
                return SPSDiscovery_x64.SPS_Initialize();
            }
            return SPSDiscovery_x86.SPS_Initialize();
        }

        public static bool Deinitialize()
        {
            if (Utils.is64Bit())
            {
                return SPSDiscovery_x64.SPS_Deinitialize();
            }
            return SPSDiscovery_x86.SPS_Deinitialize();
        }

        public static bool GetFwStatus(out UInt32 fwSts1, out UInt32 fwSts2)
        {
            if (Utils.is64Bit())
            {
                return SPSDiscovery_x64.SPS_GetFwStatus(out fwSts1, out fwSts2);
            }
            return SPSDiscovery_x86.SPS_GetFwStatus(out fwSts1, out fwSts2);
        }

        public static bool GetFwVersion(ref MkhiHeci.FW_VERSION_BLOCK rcv, ref MkhiHeci.FW_VERSION_BLOCK opr)
        {
            if (Utils.is64Bit())
            {
                return SPSDiscovery_x64.SPS_GetFwVersion(ref rcv, ref opr);
            }
            return SPSDiscovery_x86.SPS_GetFwVersion(ref rcv, ref opr);
        }
    };

    /// <summary>
    /// SPSFwVersions starts as an empty Versions, so callers get a non-null object even before Read
    /// or after a failed Read.
    /// </summary>
    public class SPSInfo
    {
        public Versions SPSFwVersions { get; private set; }

        public SPSInfo()
        {
            SPSFwVersions = new Versions();
        }

        /// <summary>
        /// Returns whether the version call succeeded, not whether the firmware is SPS; callers
        /// check SPSFwVersions.IsSps separately. Any exception, including a missing dll, becomes
        /// false, so it never reaches the caller's DllNotFoundException handler.
        /// </summary>
        public bool Read()
        {
            try
            {
                // If initialization fails, Read returns at once and Deinitialize is not called.
                if (!SPS.Initialize())
                {
                    Messages.WriteDebugLine("SPS not initialized");
                    return false;
                }

                MkhiHeci.FW_VERSION_BLOCK sps_rcv_version = new MkhiHeci.FW_VERSION_BLOCK();
                MkhiHeci.FW_VERSION_BLOCK sps_opr_version = new MkhiHeci.FW_VERSION_BLOCK();

                bool SPSSuccess = SPS.GetFwVersion(ref sps_rcv_version, ref sps_opr_version);
                Messages.WriteDebugLine(string.Format("SPS status {0}", SPSSuccess));
                if (SPSSuccess)
                {
                    SPSFwVersions.SetRecovery(sps_rcv_version);
                    SPSFwVersions.SetOperational(sps_opr_version);

                    Messages.WriteDebugLine(string.Format("IsSps {0}", SPSFwVersions.IsSps));

                    // For versions that do not set IsSps, the status registers are consulted only
                    // when the operational MajorHi is 1 or 2.
                    if (!SPSFwVersions.IsSps)
                    {
                        // Looks like an outdated SPS version, so read the status registers to figure out 
                        // if its SPS or something else
                        if (SPSFwVersions.OperationalFwVersionBlock.MajorHi == 1 || SPSFwVersions.OperationalFwVersionBlock.MajorHi == 2)
                        {
                            Messages.WriteDebugLine("May be old SPS, checking...");
                            UInt32 fwsts1 = 0, fwsts2 = 0;
                            var sts = SPS.GetFwStatus(out fwsts1, out fwsts2);
                            Messages.WriteDebugLine(string.Format("SPS fwstatus {0}", sts));
                            Messages.WriteDebugLine(string.Format("fwsts1 {0}", fwsts1));
                            Messages.WriteDebugLine(string.Format("fwsts2 {0}", fwsts2));
                           
                            // All four bits 16 to 19 of fwsts1 must be set. For example,
                            // 0x000F0003 masks to 0x000F0000 and marks SPS, while 0x00070000 stays
                            // 0x00070000 and does not. A failed status call also leaves IsSps
                            // false.
                            const UInt32 NM_WORKING_MASK = 0x000F0000;
                            if (sts && ((fwsts1 & NM_WORKING_MASK) == NM_WORKING_MASK))
                            {
                                SPSFwVersions.IsSps = true;
                            }

                            Messages.WriteDebugLine(string.Format("IsSps {0}", SPSFwVersions.IsSps));
                        }
                    }
                }

                // Runs whether or not the versions were read, and its own result is ignored.
                SPS.Deinitialize();
                return SPSSuccess;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
