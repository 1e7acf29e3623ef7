/*
 * Drives BizLogic.AssessRisk from state set by hand rather than detected from a machine. Assess
 * writes the processor strings into OsData and the engine's versions, platform type and error code
 * onto VproData.MeDriver. It then runs the assessment, checks that the returned risk equals
 * BizLogic.currentRisk, and returns the risk and the error code that is left as one string. Each
 * case pins a single outcome, so a changed threshold shows up as one failing row.
 */
using System.Reflection;
using DiscoveryTool.DataAccess;
using DiscoveryTool.DataAccess.MeData;
using Xunit;
using static DiscoveryTool.BizLogic.risks;
using static DiscoveryTool.DataAccess.MeDriverData.PlatformType;
using static DiscoveryTool.DataAccess.MeDriverData.ScanStructureReturnCode;

namespace DiscoveryTool.Tests
{
    /// <summary>
    /// BizLogic.AssessRisk on the state it reads: the processor in OsData and the engine in
    /// VproData.MeDriver. One case a branch; versions are written MajorHi.MajorLo.Minor.HotFix.BuildNo.
    /// </summary>
    public class BizLogicTests
    {
        /// <summary>
        /// The defaults describe a processor and vendor that pass the processor checks, so most
        /// cases vary only the engine. recovery is used only when operational is given.
        /// </summary>
        private static string Assess(MeDriverData.PlatformType platform, string operational, string recovery = null,
            int errorCode = 0, string processor = "Intel(R) Core(TM) i7-8650U CPU", string manufacturer = "GenuineIntel")
        {
            // Every call overwrites all five values set here, so a value left by an earlier case
            // doesn't carry into the next.
            OsData.CpuBrandstring = processor;
            OsData.CpuManufacturer = manufacturer;
            // A null operational leaves FwVersions null, the state in which no engine answered
            // (see NoVersionsAreUnknown).
            Versions versions = null;
            if (operational != null)
            {
                versions = new Versions();
                versions.SetOperational(Machine.Block(operational));
                if (recovery != null)
                    versions.SetRecovery(Machine.Block(recovery));
            }
            // Written by reflection onto the instance that VproData.MeDriver holds, which is the
            // object the tests expect AssessRisk to rate.
            typeof(MeDriverData).GetProperty("FwVersions").SetValue(VproData.MeDriver, versions);
            typeof(MeDriverData).GetProperty("FwPlatformType").SetValue(VproData.MeDriver, platform);
            // errorCode is both input and output. Going in as 0 with 11.0.8.77.1, the cases expect
            // AssessRisk to leave SCAN_RESULT_VULNERABLE_NOT_PATCHED here.
            VproData.MeDriver.errorCode = errorCode;

            BizLogic.risks risk = BizLogic.AssessRisk();
            // AssessRisk both returns the risk and stores it in BizLogic.currentRisk, and every
            // case checks that the two agree.
            Assert.Equal(risk, BizLogic.currentRisk);
            return risk + " " + (MeDriverData.ScanStructureReturnCode)VproData.MeDriver.errorCode;
        }

        /// <summary>
        /// An unknown processor name decides before the engine does. The version that otherwise
        /// rates as vulnerable and not patched gives DISCOVERY_UNKNOWN here.
        /// </summary>
        [Fact]
        public void AnUnknownProcessorIsNotChecked()
        {
            Assert.Equal("DISCOVERY_UNKNOWN HECI_UNAVAILABLE", Assess(CSME, "11.0.8.50.3468", processor: "Unknown"));
        }

        /// <summary>
        /// A manufacturer other than the default rates as not vulnerable, even with a version that
        /// would otherwise rate as vulnerable.
        /// </summary>
        [Fact]
        public void AnotherVendorsProcessorIsNotVulnerable()
        {
            Assert.Equal("NOTVULNERABLE SCAN_RESULT_NOT_VULNERABLE", Assess(CSME, "11.0.8.50.3468", manufacturer: "AuthenticAMD"));
        }

        /// <summary>
        /// A nonzero error code decides ahead of a version that would otherwise rate as vulnerable:
        /// 10 gives HECI_NOT_INSTALLED and 11 gives HECI_ERROR.
        /// </summary>
        [Theory]
        [InlineData(10, "HECI_NOT_INSTALLED HECI_UNAVAILABLE")]
        [InlineData(11, "HECI_ERROR DEVICE_NOT_FOUND_ERROR")]
        public void ADriverErrorDecidesBeforeTheVersions(int errorCode, string expected)
        {
            Assert.Equal(expected, Assess(CSME, "11.0.8.50.3468", errorCode: errorCode));
        }

        [Fact]
        public void NoVersionsAreUnknown()
        {
            Assert.Equal("DISCOVERY_UNKNOWN DEVICE_NOT_FOUND_ERROR", Assess(None, null));
        }

        /// <summary>
        /// A version of all zeros counts as no version, even with the platform set to CSME.
        /// </summary>
        [Fact]
        public void MajorZeroIsUnknown()
        {
            Assert.Equal("DISCOVERY_UNKNOWN DEVICE_NOT_FOUND_ERROR", Assess(CSME, "0.0.0.0.0"));
        }

        /// <summary>
        /// The ME platform is not supported, whatever its version.
        /// </summary>
        [Fact]
        public void EveryMeIsUnsupported()
        {
            Assert.Equal("NOT_SUPPORTED SCAN_RESULT_NOT_SUPPORTED", Assess(ME, "10.0.55.3000.1"));
        }

        [Fact]
        public void TheOperationalVersionIsRatedAfterTheRecovery()
        {
            Assert.Equal("DISCOVERY_VULNERABLE_NOT_PATCHED SCAN_RESULT_VULNERABLE_NOT_PATCHED",
                Assess(CSME, "11.0.8.50.3468", recovery: "11.0.9.1.3468"));
        }

        [Theory]
        [InlineData("11.0.14.1.1", DISCOVERY_UNKNOWN, ME_SEC_RESPONSE_ERROR)]
        [InlineData("11.0.9.1.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("11.0.8.77.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("12.0.2.1.1", DISCOVERY_UNKNOWN, ME_SEC_RESPONSE_ERROR)]
        [InlineData("12.0.1.1.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("12.0.0.9.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("13.0.10.1.1", DISCOVERY_UNKNOWN, ME_SEC_RESPONSE_ERROR)]
        [InlineData("13.0.30.1.1", NOT_SUPPORTED, SCAN_RESULT_NOT_SUPPORTED)]
        [InlineData("13.0.0.72.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("13.0.50.31.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("14.0.2.1.1", DISCOVERY_UNKNOWN, ME_SEC_RESPONSE_ERROR)]
        [InlineData("14.0.0.99.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("14.0.1.79.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("14.0.5.56.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("15.0.10.1.1", DISCOVERY_UNKNOWN, ME_SEC_RESPONSE_ERROR)]
        [InlineData("15.0.40.37.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("15.0.0.54.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("16.0.20.1.1", DISCOVERY_UNKNOWN, ME_SEC_RESPONSE_ERROR)]
        [InlineData("16.0.50.22.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("16.0.1.40.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("16.0.10.99.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("18.0.1.18.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("18.0.5.99.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("19.0.0.5.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("19.0.10.1.1", NOTVULNERABLE, SCAN_RESULT_NOT_VULNERABLE)]
        [InlineData("19.0.0.4.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("20.0.0.5.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("20.0.1.9.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("21.0.50.1.1", NOTVULNERABLE, SCAN_RESULT_NOT_VULNERABLE)]
        [InlineData("21.0.10.1.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("17.0.0.1.1", DISCOVERY_UNKNOWN, ME_SEC_RESPONSE_ERROR)]
        public void CsmeIsRatedByMajorMinorAndHotFix(string version, BizLogic.risks risk, MeDriverData.ScanStructureReturnCode code)
        {
            Assert.Equal(risk + " " + code, Assess(CSME, version));
        }

        [Theory]
        [InlineData("2.0.0.99.1", NOT_SUPPORTED, SCAN_RESULT_NOT_SUPPORTED)]
        [InlineData("5.0.0.0.1", NOTVULNERABLE, SCAN_RESULT_NOT_VULNERABLE)]
        [InlineData("3.0.2.1.1", DISCOVERY_UNKNOWN, ME_SEC_RESPONSE_ERROR)]
        [InlineData("3.0.1.98.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("3.0.1.97.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("4.0.1.99.1", DISCOVERY_UNKNOWN, ME_SEC_RESPONSE_ERROR)]
        [InlineData("4.0.0.57.1", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("4.0.0.56.1", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        public void TxeIsRatedByMajorMinorAndHotFix(string version, BizLogic.risks risk, MeDriverData.ScanStructureReturnCode code)
        {
            Assert.Equal(risk + " " + code, Assess(TXE, version));
        }

        [Theory]
        [InlineData("4.10.1.4.600", "4.11.1.4.600", DISCOVERY_UNKNOWN, DEVICE_NOT_FOUND_ERROR)]
        [InlineData("2.0.1.4.339", "2.0.1.4.339", NOT_SUPPORTED, SCAN_RESULT_NOT_SUPPORTED)]
        [InlineData("7.1.0.1.1", "7.1.0.1.1", NOTVULNERABLE, SCAN_RESULT_NOT_VULNERABLE)]
        [InlineData("3.8.1.3.1", "3.8.1.3.1", NOTVULNERABLE, SCAN_RESULT_NOT_VULNERABLE)]
        [InlineData("4.10.1.4.600", "4.10.1.4.3", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        [InlineData("4.9.0.0.4", "4.9.0.0.4", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("4.10.1.4.516", "4.10.1.4.516", DISCOVERY_VULNERABLE_PATCHED, SCAN_RESULT_VULNERABLE_PATCHED)]
        [InlineData("4.10.1.4.515", "4.10.1.4.515", DISCOVERY_VULNERABLE_NOT_PATCHED, SCAN_RESULT_VULNERABLE_NOT_PATCHED)]
        public void SpsIsRatedOnBothImages(string operational, string recovery, BizLogic.risks risk, MeDriverData.ScanStructureReturnCode code)
        {
            Assert.Equal(risk + " " + code, Assess(MeDriverData.PlatformType.SPS, operational, recovery));
        }

        /// <summary>
        /// riskFullNames maps a risk to the text the reports show. The vulnerable text is HTML
        /// markup, the same string the log and registry tests expect.
        /// </summary>
        [Theory]
        [InlineData(DISCOVERY_VULNERABLE_NOT_PATCHED, "<span style=\"color:red\">Vulnerable</span>")]
        [InlineData(NOT_SUPPORTED, "The system is not supported")]
        [InlineData(HECI_NOT_INSTALLED, "Driver not installed")]
        [InlineData(UNSET, "May")]
        public void EachRiskHasItsFullName(BizLogic.risks risk, string fullName)
        {
            Assert.Equal(fullName, BizLogic.riskFullNames(risk));
        }
    }
}
