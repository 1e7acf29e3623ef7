/*
 * Holds the operational and recovery firmware versions, each both as a System.Version and as the
 * block it came from, plus an SPS flag. ParseGetVersionResponse fills it from reply blocks; the
 * Version overloads take values directly. Every setter overwrites IsSps, so the last call decides
 * it.
 */
using System;
using System.Collections.Generic;

namespace DiscoveryTool.DataAccess.MeData
{
    public class Versions
    {
        public Version OperationalFwVersion { get; set; }
        public Version RecoveryFwVersion { get; set; }

        public MkhiHeci.FW_VERSION_BLOCK RecoveryFwVersionBlock { get; set; }
        public MkhiHeci.FW_VERSION_BLOCK OperationalFwVersionBlock { get; set; }

        public bool IsSps { get; set; }

        public void SetOperational(MkhiHeci.FW_VERSION_BLOCK versionBlock)
        {
            // Maps MajorHi.Minor.HotFix.BuildNo to major.minor.build.revision, so MajorHi 16,
            // Minor 1, HotFix 25, BuildNo 2000 gives 16.1.25.2000. Unsigned fields are never
            // negative, so Version does not throw here.
            OperationalFwVersion = new Version(versionBlock.MajorHi,
                versionBlock.Minor,
                versionBlock.HotFix,
                versionBlock.BuildNo);
            OperationalFwVersionBlock = versionBlock;
            IsSps = versionBlock.MajorLo != 0;
        }

        public void SetOperational(Version version, bool sps)
        {
            OperationalFwVersion = version;
            // The block is zeroed, so its MajorLo no longer matches sps.
            OperationalFwVersionBlock = new MkhiHeci.FW_VERSION_BLOCK();
            IsSps = sps;
        }

        public void SetRecovery(MkhiHeci.FW_VERSION_BLOCK versionBlock)
        {
            RecoveryFwVersion = new Version(versionBlock.MajorHi,
                versionBlock.Minor,
                versionBlock.HotFix,
                versionBlock.BuildNo);
            RecoveryFwVersionBlock = versionBlock;
            IsSps = versionBlock.MajorLo != 0;
        }

        public void SetRecovery(Version version, bool sps)
        {
            RecoveryFwVersion = version;
            RecoveryFwVersionBlock = new MkhiHeci.FW_VERSION_BLOCK();
            // A Version holds no MajorLo, so the caller says whether the engine is SPS.
            IsSps = sps;
        }

        /// <summary>
        /// Recovery comes first, then operational, skipping null ones. The list is empty when
        /// neither has been set.
        /// </summary>
        public List<Version> GetAllVersions()
        {
            var versions = new List<Version>();
            if (RecoveryFwVersion != null)
            {
                versions.Add(RecoveryFwVersion);
            }
            if (OperationalFwVersion != null)
            {
                versions.Add(OperationalFwVersion);
            }
            return versions;
        }
    }
}
