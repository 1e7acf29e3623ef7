/*
 * Turns the collected host and firmware data into one risk verdict, stored in the static
 * currentRisk, and mirrors each verdict as a numeric scan code in VproData.MeDriver.errorCode.
 * AssessRisk is the entry point. It screens the CPU brand and vendor, then the error code left by
 * the driver scan, and only then hands off to the SPS evaluator or to the per-version evaluator
 * for the other engine families. Both evaluators return nothing and instead write currentRisk and
 * errorCode as a pair, so callers read the outcome from that shared state. riskFullNames maps a
 * verdict to its resource text, which the registry writer stores next to errorCode.
 */
namespace DiscoveryTool
{
    using DiscoveryTool.DataAccess;
    using MeData = DiscoveryTool.DataAccess.MeData;
    using System;

   public class BizLogic
    {
        #region enums
        /// <summary>
        /// UNSET is the zero member, so currentRisk holds UNSET until AssessRisk assigns it. The
        /// member order fixes the underlying numbers, and the one ordering comparison in
        /// EvaluateDefaultPlatform depends on them.
        /// </summary>
        public enum risks { UNSET, NOTVULNERABLE, NOT_SUPPORTED, DISCOVERY_VULNERABLE_PATCHED, DISCOVERY_UNKNOWN, HECI_NOT_INSTALLED, HECI_ERROR, DISCOVERY_VULNERABLE_NOT_PATCHED }
        #endregion

        #region Properties
        /// <summary>
        /// Holds the result of the latest assessment. Every branch that sets it also sets
        /// VproData.MeDriver.errorCode, so the two stay in step for anything that reports both.
        /// </summary>
        public static risks currentRisk { get; set; }
        #endregion

        #region Methods
        /// <summary>
        /// Get the risk description string
        /// </summary>
        /// <param name="risk">risk level to convert to text</param>
        /// <returns>text describing the risk level</returns>
        public static string riskFullNames(risks risk)
        {
            // DISCOVERY_UNKNOWN has no case of its own, so like UNSET and HECI_ERROR it yields the
            // generic MSG_MAY_BE text. Only a missing driver gets the driver-specific variant.
            switch (risk)
            {
                case risks.DISCOVERY_VULNERABLE_NOT_PATCHED:
                    return Properties.Resources.MSG_VULNERABLE;

                case risks.DISCOVERY_VULNERABLE_PATCHED:
                    return Properties.Resources.MSG_PATCHED;

                case risks.NOTVULNERABLE:
                    return Properties.Resources.MSG_NOT_VULNERABLE;

                case risks.HECI_ERROR:
                    return Properties.Resources.MSG_MAY_BE;

                case risks.NOT_SUPPORTED:
                    return Properties.Resources.NOT_SUPPORTED_MSG;

                case risks.HECI_NOT_INSTALLED:
                    return Properties.Resources.MSG_MAY_BE_DRIVER;

                default: //also UNSET
                    return Properties.Resources.MSG_MAY_BE;
            }
        }

        /// <summary>
        /// Attempts to assess the risk level based on all three collected pieces off intel
        /// </summary>
        /// <returns></returns>
        public static risks AssessRisk()
        {
            // Read once up front. It may be null when the scan produced no version data, but that
            // is checked only after the CPU and error-code screens below.
            MeData.Versions versionSpec = VproData.MeDriver.FwVersions;

            // The CPU brand check runs first. A brand string of exactly "Unknown" ends the
            // assessment as unknown without examining firmware, and forces the error code to
            // HECI_UNAVAILABLE.
            if (OsData.CpuBrandstring.Equals("Unknown"))
            {
                currentRisk = risks.DISCOVERY_UNKNOWN; //we couldn't check
                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.HECI_UNAVAILABLE;
                return currentRisk;
            }
            // A CPU whose manufacturer string lacks the checked vendor substring is reported not
            // vulnerable without looking at the firmware. String.Contains is ordinal, so the match
            // is case-sensitive.
            if (!OsData.CpuManufacturer.Contains("Intel"))
            {
                currentRisk = risks.NOTVULNERABLE;
                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_VULNERABLE;
                return currentRisk;
            }

            // errorCode here is the value left by the earlier driver scan, so this switch must run
            // before any branch below overwrites it. The two scan failures map straight to a
            // verdict and keep their code unchanged.
            switch(VproData.MeDriver.errorCode)
            {
                case (int)MeDriverData.ScanStructureReturnCode.HECI_UNAVAILABLE:
                    currentRisk = risks.HECI_NOT_INSTALLED;
                    return currentRisk;

                case (int)MeDriverData.ScanStructureReturnCode.DEVICE_NOT_FOUND_ERROR:
                    currentRisk = risks.HECI_ERROR;
                    return currentRisk;

                default:
                    // A scan that reported no failure but yielded no versions counts as unknown,
                    // and the code becomes DEVICE_NOT_FOUND_ERROR. A second call on the same state
                    // would therefore take the HECI_ERROR case above.
                    if (versionSpec == null)
                    {
                        currentRisk = risks.DISCOVERY_UNKNOWN; //we couldn't check
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.DEVICE_NOT_FOUND_ERROR;
                        return currentRisk;
                    }

                    // SPS firmware is judged on its operational and recovery blocks together.
                    // Every other family is judged one version at a time.
                    if (VproData.MeDriver.FwPlatformType == MeDriverData.PlatformType.SPS)
                    {
                        EvaluateRiskForSpsPlatform(versionSpec);
                    }
                    else
                    {
                        // Each EvaluateDefaultPlatform call overwrites currentRisk and errorCode
                        // without looking at earlier results. When GetAllVersions yields several
                        // versions, the verdict for the last one is what gets returned.
                        foreach (Version testedVer in versionSpec.GetAllVersions())
                        {
                            Messages.WriteDebugLine(String.Format("Firmware data: Maj: {0}, Min: {1}, Rev: {2}, Build: {3}",
                                                                           testedVer.Major, testedVer.Minor, testedVer.Build, testedVer.Revision));
                            EvaluateDefaultPlatform(testedVer);

                        }
                    }

                    // Returns the shared field, so the result matches what the evaluators just
                    // stored.
                    return currentRisk;
            }
        }

        /// <summary>
        /// Picks a threshold Version from the major-high and major-low parts of the operational
        /// block, then compares the full operational Version against it. Recovery data only gates
        /// entry, through the match test below and, for major-high 4, a revision check.
        /// </summary>
        private static void EvaluateRiskForSpsPlatform(MeData.Versions versions)
        {
            // If the operational and recovery blocks differ in major-high, major-low or minor, no
            // single threshold fits both, so the verdict is unknown with DEVICE_NOT_FOUND_ERROR.
            if (versions.OperationalFwVersionBlock.MajorHi != versions.RecoveryFwVersionBlock.MajorHi ||
                versions.OperationalFwVersionBlock.MajorLo != versions.RecoveryFwVersionBlock.MajorLo ||
                versions.OperationalFwVersionBlock.Minor != versions.RecoveryFwVersionBlock.Minor)
            {
                currentRisk = risks.DISCOVERY_UNKNOWN;
                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.DEVICE_NOT_FOUND_ERROR;
                return;
            }

            // A major-high below 3 is not supported and one above 6 is not vulnerable, which
            // leaves only 3 to 6 for the threshold table.
            if (versions.OperationalFwVersionBlock.MajorHi < 3)
            {
                currentRisk = risks.NOT_SUPPORTED;
                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_SUPPORTED;
                return;
            }
            if (versions.OperationalFwVersionBlock.MajorHi > 6)
            {
                currentRisk = risks.NOTVULNERABLE;
                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_VULNERABLE;
                return;
            }

            Version fwPatched;
            // Within 3 to 6, each listed major-low value names a threshold. Any major-low value
            // that is not listed yields not vulnerable and skips the comparison at the end.
            switch (versions.OperationalFwVersionBlock.MajorHi)
            {
                case 3:
                    switch (versions.OperationalFwVersionBlock.MajorLo)
                    {
                        case 5:
                            fwPatched = new Version(3, 1, 3, 116);
                            break;
                        case 6:
                            fwPatched = new Version(3, 0, 3, 117);
                            break;
                        case 7:
                            fwPatched = new Version(3, 1, 3, 78);
                            break;
                        default:
                            currentRisk = risks.NOTVULNERABLE;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_VULNERABLE;
                            return;
                    }
                    break;
                case 4:
                    // For major-high 4, either image having a Revision below 4 is reported
                    // unpatched at once, before the threshold lookup. For example, an operational
                    // revision of 5 with a recovery revision of 3 gives
                    // DISCOVERY_VULNERABLE_NOT_PATCHED.
                    if (versions.OperationalFwVersion.Revision < 4 || versions.RecoveryFwVersion.Revision < 4)
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                        return;
                    }
                    switch (versions.OperationalFwVersionBlock.MajorLo)
                    {
                        case 10:
                            fwPatched = new Version(4, 1, 4, 516);
                            break;
                        case 14:
                            fwPatched = new Version(4, 0, 4, 326);
                            break;
                        case 11:
                            fwPatched = new Version(4, 0, 4, 501);
                            break;
                        case 9:
                            if (versions.OperationalFwVersion.Minor < 1)
                            {
                                fwPatched = new Version(0, 0, 0, 0);
                            }
                            else
                            {
                                fwPatched = new Version(4, 1, 4, 700);
                            }
                            break;
                        case 13:
                            fwPatched = new Version(4, 8, 4, 65);
                            break;
                        case 15:
                            fwPatched = new Version(4, 4, 4, 801);
                            break;
                        default:
                            currentRisk = risks.NOTVULNERABLE;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_VULNERABLE;
                            return;
                    }
                    break;
                case 5:
                    switch (versions.OperationalFwVersionBlock.MajorLo)
                    {
                        case 16:
                            fwPatched = new Version(5, 1, 5, 101);
                            break;
                        case 18:
                            fwPatched = new Version(5, 0, 3, 411);
                            break;
                        default:
                            currentRisk = risks.NOTVULNERABLE;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_VULNERABLE;
                            return;
                    }
                    break;
                case 6:
                    switch (versions.OperationalFwVersionBlock.MajorLo)
                    {
                        case 23:
                            fwPatched = new Version(6, 0, 3, 35);
                            break;
                        case 24:
                            fwPatched = new Version(6, 1, 2, 48);
                            break;
                        default:
                            currentRisk = risks.NOTVULNERABLE;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_VULNERABLE;
                            return;
                    }
                    break;
                default:
                    currentRisk = risks.NOTVULNERABLE;
                    VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_VULNERABLE;
                    return;
            }

            if ( versions.OperationalFwVersion < fwPatched)
            {
                currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
            }
            else
            {
                currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
            }

        }

        /// <summary>
        /// Judges one version of a non-SPS engine by its Version parts. The platform type in
        /// VproData.MeDriver picks the rule table, and every exit leaves a matching currentRisk and
        /// errorCode pair.
        /// </summary>
        private static void EvaluateDefaultPlatform(Version testedVer)
        {
            // The fallback verdict is set first. A Major of 0, or a platform type that matches
            // none of the branches below, therefore leaves unknown with DEVICE_NOT_FOUND_ERROR.
            currentRisk = risks.DISCOVERY_UNKNOWN;     //we couldn't check
            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.DEVICE_NOT_FOUND_ERROR;

            if (testedVer.Major == 0)
            {
                if (currentRisk < risks.DISCOVERY_UNKNOWN)
                {
                    currentRisk = risks.DISCOVERY_UNKNOWN;
                    VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.ME_SEC_RESPONSE_ERROR;
                }
            }
            else if (VproData.MeDriver.FwPlatformType == MeDriverData.PlatformType.ME)
            {
                // Any ME-family version with a nonzero Major is reported not supported, whatever
                // its numbers.
                currentRisk = risks.NOT_SUPPORTED;
                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_SUPPORTED;
            }
            else if (VproData.MeDriver.FwPlatformType == MeDriverData.PlatformType.CSME)
            {
                // Every CSME branch follows one pattern. A Minor outside the accepted set is
                // unknown with ME_SEC_RESPONSE_ERROR, and an accepted Minor is patched once its
                // Build reaches that Minor's threshold, otherwise unpatched. A Major with no
                // branch of its own, such as 17 or anything below 11, falls to the final else and
                // is unknown.
                if (testedVer.Major == 11)
                {
                    // For Major 11, the unknown test fires only for a Minor above 9 that is not in
                    // 10 to 13 or 20 to 23. Any other Minor goes to the patch check, where only
                    // Minors 9, 13 and 23 can pass, each at Build 1 or more. So 11.8.x and 11.12.x
                    // are always unpatched, 11.9.1.x is patched and 11.9.0.x is not.
                    if ((testedVer.Minor > 9) && (testedVer.Minor != 10) && (testedVer.Minor != 11) && (testedVer.Minor != 12) && (testedVer.Minor != 13) && (testedVer.Minor != 20) && (testedVer.Minor != 21) && (testedVer.Minor != 22) && (testedVer.Minor != 23))
                    {
                        currentRisk = risks.DISCOVERY_UNKNOWN;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.ME_SEC_RESPONSE_ERROR;
                    }
                    else
                    {
                        if ((testedVer.Minor == 9 && testedVer.Build >= 1) ||
                            (testedVer.Minor == 13 && testedVer.Build >= 1) ||
                            (testedVer.Minor == 23 && testedVer.Build >= 1))
                        {
                            currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                        }
                        else
                        {
                            currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                        }
                    }
                }

                else if (testedVer.Major == 12)
                {
                    // Major 12: a Minor above 1 is unknown, 12.1 needs Build 1 or more, and 12.0
                    // is unpatched at any Build.
                    if (testedVer.Minor > 1)
                    {
                        currentRisk = risks.DISCOVERY_UNKNOWN;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.ME_SEC_RESPONSE_ERROR;
                    }
                    else
                    {
                        if (testedVer.Minor == 1 && testedVer.Build >= 1)
                        { 
                            currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                        }
                        else
                        {
                            currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                        }
                    }
                }

                else if (testedVer.Major == 13)
                {
                    // Major 13 accepts Minors 0, 30 and 50. Minor 30 is reported not supported, 0
                    // needs Build 72 and 50 needs Build 32, so 13.0.71.x is unpatched and
                    // 13.0.72.x is patched.
                    if (testedVer.Minor != 0 && testedVer.Minor != 30 && testedVer.Minor != 50)
                    {
                        currentRisk = risks.DISCOVERY_UNKNOWN;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.ME_SEC_RESPONSE_ERROR;
                    }
                    else
                    {
                        if (testedVer.Minor == 30)
                        {
                            currentRisk = risks.NOT_SUPPORTED;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_SUPPORTED;
                        }
                        else
                        {
                            if ((testedVer.Minor == 0 && testedVer.Build >= 72) || (testedVer.Minor == 50 && testedVer.Build >= 32))
                            {
                                currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                            }
                            else
                            {
                                currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                            }
                        }
                    }
                }

                else if (testedVer.Major == 14)
                {
                    // Major 14 accepts Minors 0, 1 and 5. 14.0 is unpatched at any Build, 14.1
                    // needs Build 79 and 14.5 needs Build 57.
                    if (testedVer.Minor != 0 && testedVer.Minor != 1 && testedVer.Minor != 5)
                    {
                        currentRisk = risks.DISCOVERY_UNKNOWN;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.ME_SEC_RESPONSE_ERROR;
                    }
                    else
                    {
                        if (testedVer.Minor == 0)
                        {
                            currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                        }
                        else
                        {
                            if ((testedVer.Minor == 1 && testedVer.Build >= 79) || (testedVer.Minor == 5 && testedVer.Build >= 57))
                            {
                                currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                            }
                            else
                            {
                                currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                                VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                            }
                        }
                    }
                }

                else if (testedVer.Major == 15)
                {
                    // Major 15 accepts Minors 0, 20 and 40, with Build thresholds of 55, 25 and 37
                    // in that order. For example, 15.20.24.x is unpatched and 15.20.25.x is
                    // patched.
                    if (testedVer.Minor != 0 && testedVer.Minor != 20 && testedVer.Minor != 40)
                    {
                        currentRisk = risks.DISCOVERY_UNKNOWN;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.ME_SEC_RESPONSE_ERROR;
                    }
                    else
                    {
                        if ((testedVer.Minor == 0 && testedVer.Build >= 55) || (testedVer.Minor == 20 && testedVer.Build >= 25) || (testedVer.Minor == 40 && testedVer.Build >= 37))
                        {
                            currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                        }
                        else
                        {
                            currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                        }
                    }
                }

                else if (testedVer.Major == 16)
                {
                    // Major 16 accepts Minors 0, 1, 10, 11 and 50, but only 11 (Build 25), 50
                    // (Build 22) and 1 (Build 40) can reach patched. 16.0 and 16.10 are therefore
                    // unpatched at any Build.
                    if (testedVer.Minor != 0 && testedVer.Minor != 1 && testedVer.Minor != 10 && testedVer.Minor != 11 && testedVer.Minor != 50)
                    {
                        currentRisk = risks.DISCOVERY_UNKNOWN;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.ME_SEC_RESPONSE_ERROR;
                    }
                    else
                    {
                        if ((testedVer.Minor == 11 && testedVer.Build >= 25) ||
                            (testedVer.Minor == 50 && testedVer.Build >= 22))
                        {
                            currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                        }
                        else if (testedVer.Minor == 1 && testedVer.Build >= 40)
                        { //Normal servicing
                            currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                        }
                        else
                        {
                            currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                            VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                        }
                    }
                }

                else if (testedVer.Major == 18)
                {
                    // Major 18 has no unknown case. Minors 0 and 1 need Build 18, and any other
                    // Minor is reported unpatched.
                    if ((testedVer.Minor == 0 && testedVer.Build >= 18) ||
                        (testedVer.Minor == 1 && testedVer.Build >= 18))
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                    }
                    else
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                    }
                }

                else if (testedVer.Major == 19)
                {
                    // Major 19: 19.0 needs Build 5, 19.10 is not vulnerable, and every other
                    // Minor, as well as 19.0 below Build 5, is unpatched.
                    if (testedVer.Minor == 0 && testedVer.Build >= 5)
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                    }
                    else if (testedVer.Minor == 10) //issue is not relevant to this platform.
                    {
                        currentRisk = risks.NOTVULNERABLE;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_VULNERABLE;
                    }
                    else
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                    }
                }

                else if (testedVer.Major == 20)
                {
                    // Major 20: only 20.0 at Build 5 or more is patched, and everything else is
                    // unpatched.
                    if (testedVer.Minor == 0 && testedVer.Build >= 5)
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                    }
                    else
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                    }
                }

                else if (testedVer.Major == 21)
                {
                    // Major 21 is not vulnerable for Minors 0 and 50 at any Build, and unpatched
                    // for every other Minor.
                    if (testedVer.Minor == 0 || testedVer.Minor == 50)
                    {
                        currentRisk = risks.NOTVULNERABLE;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_VULNERABLE;
                    }
                    else
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                    }
                }

                else
                {
                    // Covers every CSME Major without a branch of its own.
                    currentRisk = risks.DISCOVERY_UNKNOWN;
                    VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.ME_SEC_RESPONSE_ERROR;
                }
            }

            //TXE
            else if (VproData.MeDriver.FwPlatformType == MeDriverData.PlatformType.TXE)
            {
                // TXE: a Major below 3 is not supported and one above 4 is not vulnerable. Majors
                // 3 and 4 are judged on Minor and Build.
                if (testedVer.Major < 3)
                {
                    currentRisk = risks.NOT_SUPPORTED;
                    VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_SUPPORTED;
                }
                else if (testedVer.Major > 4)
                {
                    currentRisk = risks.NOTVULNERABLE; //these are NOT supported on Cannonlake+, nor are they vulnerable.
                    VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_NOT_VULNERABLE;
                }
                else if (testedVer.Major == 3)
                {
                    // Major 3: a Minor above 1 is unknown, 3.1 needs Build 98, and 3.0 is
                    // unpatched at any Build.
                    if (testedVer.Minor > 1)
                    {
                        currentRisk = risks.DISCOVERY_UNKNOWN;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.ME_SEC_RESPONSE_ERROR;
                    }

                    else if (testedVer.Minor == 1 && testedVer.Build >= 98)
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                    }
                    else
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                    }
                }
                else if (testedVer.Major == 4)
                {
                    // Major 4 accepts only Minor 0, which needs Build 57. For example, 4.0.56.x is
                    // unpatched and 4.0.57.x is patched.
                    if (testedVer.Minor > 0)
                    {
                        currentRisk = risks.DISCOVERY_UNKNOWN;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.ME_SEC_RESPONSE_ERROR;
                    }
                    else if (testedVer.Build >= 57)
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_PATCHED;
                    }
                    else
                    {
                        currentRisk = risks.DISCOVERY_VULNERABLE_NOT_PATCHED;
                        VproData.MeDriver.errorCode = (int)MeDriverData.ScanStructureReturnCode.SCAN_RESULT_VULNERABLE_NOT_PATCHED;
                    }
                }
            }
            //TXE - END
        }
        #endregion
    }
}
