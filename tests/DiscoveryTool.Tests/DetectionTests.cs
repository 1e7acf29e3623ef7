/*
 * Tests detection piece by piece. MkhiHeci's version request and reply parsing are checked on
 * bytes built here. MeDriverData, SPSInfo and HeciWrapper are checked against machines described
 * through Machine's environment variables.
 */
using System;
using System.Linq;
using DiscoveryTool.DataAccess;
using DiscoveryTool.DataAccess.MeData;
using Xunit;

namespace DiscoveryTool.Tests
{
    /// <summary>
    /// The rules that firmware detection rests on: the MKHI request and reply, the mapping of a
    /// version block, the engine family, the old server engine's status register and the HECI
    /// client's status.
    /// </summary>
    public class DetectionTests
    {
        [Fact]
        public void TheVersionRequestIsGroup0xFFCommand2()
        {
            // The header is little-endian: group 0xFF in the low byte and command 2 in the next,
            // the same check Metee.Read makes before it answers.
            Assert.Equal(new byte[] { 0xFF, 0x02, 0x00, 0x00 }, new MkhiHeci().PrepareGetVersionRequest());
        }

        /// <summary>
        /// A reply: the request's header marked as a response, then the version blocks.
        /// </summary>
        private static byte[] Reply(uint header, params string[] blocks)
        {
            // A header of 0x82FF keeps group 0xFF and command 2 (0x82 with bit 7 cleared) and sets
            // bit 15, the response flag.
            return BitConverter.GetBytes(header)
                .Concat(blocks.SelectMany(block => MkhiHeci.GetBytes(Machine.Block(block))))
                .ToArray();
        }

        [Fact]
        public void AClientReplyOf28BytesGivesTheOperationalVersion()
        {
            // A header plus three 8-byte blocks makes 28 bytes, a client reply. Only the first
            // block is kept, and the Version drops MajorLo, so 11.0.8.50.3468 reads as
            // 11.8.50.3468.
            Versions versions = new MkhiHeci().ParseGetVersionResponse(Reply(0x82FF, "11.0.8.50.3468", "11.0.8.1.1", "11.0.8.1.1"));
            Assert.Equal(new Version(11, 8, 50, 3468), versions.OperationalFwVersion);
            Assert.Null(versions.RecoveryFwVersion);
            Assert.False(versions.IsSps);
        }

        [Fact]
        public void AServerReplyOf20BytesGivesBothVersions()
        {
            // A header plus two blocks makes 20 bytes, a server reply. Both blocks are kept,
            // MajorLo survives only in the raw block, and IsSps is set.
            Versions versions = new MkhiHeci().ParseGetVersionResponse(Reply(0x82FF, "4.10.1.4.339", "4.10.1.4.338"));
            Assert.Equal(new Version(4, 1, 4, 339), versions.OperationalFwVersion);
            Assert.Equal(new Version(4, 1, 4, 338), versions.RecoveryFwVersion);
            Assert.Equal(10, versions.OperationalFwVersionBlock.MajorLo);
            Assert.True(versions.IsSps);
        }

        /// <summary>
        /// A wrong group (0xFE), a wrong command (3), or a length of 12 or 36 bytes each give null.
        /// </summary>
        [Theory]
        [InlineData(0x82FE, 2)]
        [InlineData(0x83FF, 2)]
        [InlineData(0x82FF, 1)]
        [InlineData(0x82FF, 4)]
        public void AReplyOfAnotherLengthOrHeaderIsRefused(uint header, int blocks)
        {
            Assert.Null(new MkhiHeci().ParseGetVersionResponse(Reply(header, Enumerable.Repeat("4.10.1.4.339", blocks).ToArray())));
        }

        [Theory]
        [InlineData("4.0.0.57.1", MeDriverData.PlatformType.TXE)]
        [InlineData("12.0.1.1.1", MeDriverData.PlatformType.CSME)]
        [InlineData("10.0.55.3000.1", MeDriverData.PlatformType.ME)]
        public void TheFamilyFollowsTheMajorVersion(string engine, MeDriverData.PlatformType family)
        {
            // Metee answers from METEE_FW, so the major alone picks the family: 4 gives TXE, 12
            // gives CSME and 10 gives ME, each with errorCode 0.
            using (new Machine(null, "METEE_FW=" + engine))
            {
                var driver = new MeDriverData();
                Assert.Equal(family, driver.FwPlatformType);
                Assert.Equal(0, driver.errorCode);
            }
        }

        [Theory]
        [InlineData("0x000F1234", true)]
        [InlineData("0x00071234", false)]
        public void AnOldServerEngineIsKnownByItsStatusRegister(string status, bool sps)
        {
            // The two register values differ only in bit 19, and for the same SPS_FW versions that
            // bit alone flips IsSps.
            using (new Machine(null, "SPS_FW=2.0.1.4.339,2.0.1.4.339", "SPS_FWSTS1=" + status))
            {
                var helper = new SPSInfo();
                Assert.True(helper.Read());
                Assert.Equal(sps, helper.SPSFwVersions.IsSps);
            }
        }

        [Theory]
        [InlineData("MKHI", HeciStatus.NoDriver)]
        [InlineData("AMTHI", HeciStatus.Disconnected)]
        public void HeciReportsWhyItReadNoVersions(string client, HeciStatus status)
        {
            // With no METEE_FW set, Metee.Connect throws NO_DEVICE. MKHI is expected to report
            // NoDriver and AMTHI Disconnected, and neither yields versions.
            using (new Machine(null))
            {
                var heci = new HeciWrapper(client);
                Assert.Equal(status, heci.GetStatus());
                Assert.Null(heci.GetVersions());
            }
        }
    }
}
