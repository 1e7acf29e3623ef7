/*
 * Covers each job of the program in run order. The first tests start the built program under mono
 * or call its non-public RunOptions by reflection. The rest rebuild each job from the classes the
 * program uses, inside Machine.Run, so VproData starts fresh from the machine the test describes.
 * Results come back as console text, as files in the machine's folder, or as registry values.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using DiscoveryTool.CLI;
using DiscoveryTool.DataAccess;
using Microsoft.Win32;
using Xunit;

namespace DiscoveryTool.Tests
{
    /// <summary>
    /// One test a job, in the order the program runs them. The program itself stops at the folder
    /// check on this machine, so the jobs behind it run through its classes as Program joins them.
    /// </summary>
    public class JobTests
    {
        /// <summary>
        /// A fixed scan time makes the log and XML file names and the log's first line predictable.
        /// </summary>
        private static readonly DateTime ScanTime = new DateTime(2026, 12, 14, 9, 30, 0);

        private static string RunProgram(string arguments, out int exitCode)
        {
            // Runs the built assembly as its own process so that its exit code can be read; only
            // standard output is returned.
            var start = new ProcessStartInfo("mono", "\"" + typeof(Program).Assembly.Location + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process program = Process.Start(start))
            {
                // Output is read to the end before waiting, so the child can't stall on a full
                // pipe while the test waits for it to exit.
                string output = program.StandardOutput.ReadToEnd();
                program.WaitForExit();
                exitCode = program.ExitCode;
                return output;
            }
        }

        [Fact]
        public void AnUnknownOptionExitsWith11()
        {
            RunProgram("--unknown", out int exitCode);
            Assert.Equal(11, exitCode);
        }

        [Fact]
        public void AnOutputFolderThatCantBeResolvedExitsWith11()
        {
            // An empty folder argument is reported on standard output and exits with the same code
            // 11 as an unknown option.
            string output = RunProgram("-p \"\"", out int exitCode);
            Assert.Equal("Error in filepath parameter.", output.Trim());
            Assert.Equal(11, exitCode);
        }

        [Fact]
        public void AnOutputFolderOtherThanTheDefaultKeepsItsFullPath()
        {
            // RunOptions is non-public, so it is called by reflection. Record.Exception absorbs
            // whatever the call throws, which leaves only the rewrite of FilePath to check.
            var options = new Options { FilePath = @"..\out" };
            // The folder check after it stops the run on this machine.
            Record.Exception(() => typeof(Program).GetMethod("RunOptions", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { options }));
            // A relative folder is resolved against the test's current directory.
            Assert.Equal(Path.GetFullPath(@"..\out"), options.FilePath);
        }

        [Fact]
        public void TheSignatureCheckRefusesTheFirstUnsignedLibrary()
        {
            // Authenticate throws on the first unsigned library it meets and names that library in
            // the message.
            var refused = Assert.Throws<FileExtractor.CertSignException>(() => FileExtractor.Authenticate());
            Assert.Equal("Intel.Security.Metee.dll", refused.Message);
        }

        [Fact]
        public void HostInformationComesFromWmi()
        {
            using (var machine = new Machine(Machine.IntelHost))
            {
                // The job reports through the console, since Run hands back only what the job
                // wrote there. If VproData.Host is null, nothing is written and the comparison
                // fails.
                string host = machine.Run(() =>
                {
                    if (VproData.Host != null)
                        Console.Write(string.Join("|", OsData.ComputerName, OsData.ComputerManufacturer, OsData.ComputerModel,
                            OsData.CpuBrandstring, OsData.CpuManufacturer, OsData.OsVersion));
                });
                Assert.Equal("HOST-7|Contoso|Desk 5000|Intel(R) Core(TM) i7-8650U CPU|GenuineIntel|Microsoft Windows 10 Pro", host);
            }
        }

        /// <summary>
        /// The FWVer child becomes an embedded object in the FWVer property of a
        /// TeeDriverMeVersionWmiInfo instance, and its attributes give 11.8.50.3468.
        /// </summary>
        public const string WmiEngine =
            "<Repository><TeeDriverMeVersionWmiInfo>" +
            "<FWVer major='11' serversegmentcode='0' minor='8' hotfix='50' build='3468' />" +
            "</TeeDriverMeVersionWmiInfo></Repository>";

        [Theory]
        [InlineData(WmiEngine, "METEE_FW=12.0.1.1.1", "CSME 0 11.8.50.3468  True")]
        [InlineData(null, "METEE_FW=4.10.1.4.339,4.10.1.4.338", "SPS 0 4.1.4.339 4.1.4.338 True")]
        [InlineData(null, "SPS_FW=4.10.1.4.339,4.10.1.4.338", "SPS 0 4.1.4.339 4.1.4.338 False")]
        [InlineData(null, "SPS_FWSTS1=0", "None 10   False")]
        public void FirmwareComesFromTheFirstSourceThatAnswers(string repository, string engine, string expected)
        {
            using (new Machine(repository, engine))
            {
                var driver = new MeDriverData();
                Assert.Equal(expected, string.Join(" ", driver.FwPlatformType, driver.errorCode,
                    driver.FwVersions?.OperationalFwVersion, driver.FwVersions?.RecoveryFwVersion, driver.DriverAvailable));
            }
        }

        [Fact]
        public void RiskIsAssessedOnTheMachineThatVproDataHolds()
        {
            using (var machine = new Machine(Machine.IntelHost, "METEE_FW=11.0.8.50.3468"))
            {
                // Rated through VproData, 11.0.8.50.3468 gives the same risk that BizLogicTests
                // expects for the 11.0.8 line, with errorCode ending at 3.
                string risk = machine.Run(() => Console.Write(BizLogic.AssessRisk() + " " + VproData.MeDriver.errorCode));
                Assert.Equal("DISCOVERY_VULNERABLE_NOT_PATCHED 3", risk);
            }
        }

        [Fact]
        public void TheConsoleReportExplainsARatedEngine()
        {
            using (var machine = new Machine(Machine.IntelHost, "METEE_FW=11.0.8.50.3468"))
            {
                // Splitting on both separators yields whole lines on either platform, so each
                // Contains check matches an exact line.
                string[] report = machine.Run(() =>
                {
                    BizLogic.AssessRisk();
                    // WriteToConsole runs after AssessRisk, so the report has a rating to show and
                    // explain.
                    typeof(Program).GetMethod("WriteToConsole", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
                }).Split(new[] { Environment.NewLine, "\r\n" }, StringSplitOptions.None);

                Assert.Contains("Computer Name: HOST-7", report);
                Assert.Contains("Processor Name: Intel(R) Core(TM) i7-8650U CPU", report);
                Assert.Contains("Engine: Intel(R) CSME (Converged Security and Management Engine)", report);
                Assert.Contains("Version: 11.8.50.3468", report);
                Assert.Contains("Based on the analysis performed by this tool: <span style=\"color:red\">Vulnerable</span>", report);
                // The explanation is checked on the line right after the Explanation: heading.
                Assert.Equal("The detected version of the Intel(R) CSME (Converged Security and Management Engine) firmware has a vulnerability listed in one or more of the public Security Advisories.",
                    report[Array.IndexOf(report, "Explanation:") + 1]);
            }
        }

        [Fact]
        public void TheLogFileHoldsTheHostAndTheStatus()
        {
            using (var machine = new Machine(Machine.IntelHost, "METEE_FW=11.0.8.50.3468"))
            {
                machine.Run(() =>
                {
                    BizLogic.AssessRisk();
                    // The log is named from the computer name and the scan time, and its lines are
                    // written between start and stop.
                    var logger = new logWriter(Machine.OutputFolder, ScanTime);
                    logger.start();
                    logger.log_system_info(OsData.ComputerName, OsData.ComputerManufacturer, OsData.ComputerModel, OsData.CpuBrandstring, OsData.OsVersion);
                    logger.log("Status: " + BizLogic.riskFullNames(BizLogic.currentRisk));
                    logger.stop();
                });

                string log = File.ReadAllText(Path.Combine(machine.Folder, "CSME-Version-Detection-Tool-HOST-7-2026-12-14-09-30-00.log"));
                // Line endings are normalised before comparing, and the trailing empty entry means
                // the file ends with a line break.
                Assert.Equal(string.Join("\n",
                    "Tool Started " + ScanTime,
                    "Name: HOST-7", "Manufacturer: Contoso", "Model: Desk 5000",
                    "Processor Name: Intel(R) Core(TM) i7-8650U CPU", "OS Version: Microsoft Windows 10 Pro",
                    "Status: <span style=\"color:red\">Vulnerable</span>",
                    "Tool Stopped", ""), log.Replace("\r\n", "\n").Replace(Environment.NewLine, "\n"));
            }
        }

        [Fact]
        public void TheXmlReportHoldsTheScan()
        {
            // Two blocks with MajorLo 10 make the engine SPS, so the XML holds both versions.
            using (var machine = new Machine(Machine.IntelHost, "METEE_FW=4.10.1.4.339,4.10.1.4.338"))
            {
                machine.Run(() =>
                {
                    BizLogic.AssessRisk();
                    xmlDocWriter.writeDoc(Machine.OutputFolder, ScanTime);
                });

                XElement report = XDocument.Load(Path.Combine(machine.Folder, "CSME-Version-Detection-Tool-HOST-7-2026-12-14-09-30-00.xml")).Root;
                Assert.Equal("HOST-7", (string)report.Element("Computer_Name"));
                Assert.Equal("Microsoft Windows 10 Pro", (string)report.Element("Hardware_Inventory").Element("OperatingSystem"));
                XElement engine = report.Element("ME_Firmware_Information");
                // The engine element's children, in order: a flag, the operational version, the
                // recovery version and the family's name.
                Assert.Equal(new[] { "True", "4.1.4.339", "4.1.4.338", "Intel(R) SPS" }, engine.Elements().Select(element => element.Value));
                Assert.Equal("3", (string)report.Element("System_Status").Element("System_Risk_Value"));
            }
        }

        [Fact]
        public void TheXmlReportNeedsAnExistingFolder()
        {
            using (var machine = new Machine(Machine.IntelHost))
            {
                // A missing folder is reported on the console and no file is written, so the
                // folder still holds only the repository.
                string console = machine.Run(() => xmlDocWriter.writeDoc(Path.Combine(Machine.OutputFolder, "missing"), ScanTime));
                Assert.Equal("The path specified does not exist " + Path.Combine(machine.Folder, "missing"), console.Trim());
                Assert.Equal(new[] { "repository.xml" }, Directory.GetFiles(machine.Folder).Select(Path.GetFileName));
            }
        }

        [Fact]
        public void TheRegistryHoldsTheScan()
        {
            using (var machine = new Machine(Machine.IntelHost, "METEE_FW=11.0.8.50.3468"))
            {
                string values = machine.Run(() =>
                {
                    BizLogic.AssessRisk();
                    registryWriter.writeRegistry();
                    // Values are read back from the key at registryWriter.path under
                    // HKEY_LOCAL_MACHINE.
                    RegistryKey tool = Registry.LocalMachine.OpenSubKey(registryWriter.path);
                    Console.Write(string.Join("|",
                        tool.GetValue("Computer Name"),
                        tool.OpenSubKey("Hardware Inventory").GetValue("Processor"),
                        tool.OpenSubKey("ME Firmware Information").GetValue("ME Version"),
                        tool.OpenSubKey("ME Firmware Information").GetValue("ME Version Build"),
                        tool.OpenSubKey("ME Firmware Information").GetValue("ME Version Hotfix"),
                        tool.OpenSubKey("ME Firmware Recovery Information").GetValue("ME Version"),
                        tool.OpenSubKey("System Status").GetValue("System Risk"),
                        tool.OpenSubKey("System Status").GetValue("System Risk Value")));
                    // The key is deleted so that a later run doesn't find this scan's values.
                    Registry.LocalMachine.DeleteSubKeyTree(registryWriter.path);
                });
                // A single-block CSME reply has no recovery version, which is stored as Unknown.
                // The build and hotfix are also kept as separate values.
                Assert.Equal("HOST-7|Intel(R) Core(TM) i7-8650U CPU|11.8.50.3468|3468|50|Unknown|<span style=\"color:red\">Vulnerable</span>|3", values);
            }
        }
    }
}
