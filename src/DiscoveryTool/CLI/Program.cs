/*
 * Entry point of the detection tool: Main parses the arguments into Options and then either runs
 * RunOptions or exits with DetectionErrorExitCode. RunOptions resolves the output folder and stops
 * unless its own folder grants access only to built-in Administrators and its helper DLLs pass
 * signature checks. It then assesses risk and reports the result to a log, the console, an XML
 * file and the registry, as the options allow. The reporting steps read static state in BizLogic,
 * MeDriver and OsData rather than passing results around. Every path ends in Environment.Exit, so
 * the process exit code is the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using CommandLine;
using CommandLine.Text;
using DiscoveryTool.DataAccess;
using static DiscoveryTool.VproData;

namespace DiscoveryTool.CLI
{
    class Program
    {
        /// <summary>
        /// Exit code for each failure the tool itself detects: bad arguments, a bad filepath, a
        /// folder ACL that is too open, or a DLL failing its signature check. A run that reaches
        /// the end exits with the driver status instead.
        /// </summary>
        private static readonly int DetectionErrorExitCode = 11;

        /// <summary>
        /// Runs the full scan for the parsed options and never returns normally, because each
        /// branch ends in Environment.Exit.
        /// </summary>
        private static void RunOptions(Options myOptions)
        {
            // Only the default ".\" is replaced by the current directory; any other path, such as
            // "..\out" or "logs\.\out", resolves to its own full path.
            if (myOptions.FilePath == @".\")
                myOptions.FilePath = Directory.GetCurrentDirectory();
            else
            {
                // An invalid path makes Path.GetFullPath throw; that is reported and ends the run
                // before any other check.
                try
                {
                    myOptions.FilePath = Path.GetFullPath(myOptions.FilePath);
                }
                catch (Exception)
                {
                    Console.WriteLine("Error in filepath parameter.");
                    Environment.Exit(DetectionErrorExitCode);
                }
            }

            // The check covers the folder holding the executable, which is the same folder
            // Authenticate reads the DLLs from, not the output folder.
            if (!FileExtractor.FolderAdminsAccessOnly(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)))
            {
                Console.WriteLine("The current folder can be accessed by non-Admin user.\nPlease refer to the Intel® CSME Version Detection Tool user guide for more information.");
                Environment.Exit(DetectionErrorExitCode);
            }

            // Authentication runs only after the ACL check passes. A CertSignException carries the
            // failing DLL's file name as its message, which is printed here.
            try
            {
                FileExtractor.Authenticate();
            }
            catch (FileExtractor.CertSignException x)
            {
                Console.WriteLine("The signature of the file " + x.Message + " cannot be validated.\nPlease refer to the Intel® CSME Version Detection Tool user guide for more information.");
                Environment.Exit(DetectionErrorExitCode);
            }

            // Initialize detection
            DateTime scanTimeStamp = DateTime.Now;
            // AssessRisk runs before anything below reads BizLogic.currentRisk or the MeDriver and
            // OsData fields.
            BizLogic.AssessRisk();
            
            // Initialize logger
            logWriter logger = new logWriter(myOptions.FilePath, scanTimeStamp);
            // The logger is started before any log call and is stopped only after the XML and
            // registry writes.
            logger.start();
            logger.log_system_info(OsData.ComputerName, OsData.ComputerManufacturer, OsData.ComputerModel, OsData.CpuBrandstring, OsData.OsVersion);
            // Firmware details are logged only when the driver status equals SUCCESS; otherwise
            // the log gets only system info and the status line.
            if (MeDriver.errorCode == (int)MeDriverData.DRIVER_STATUS_ERROR_CODE.SUCCESS)
            {
                logger.log_me_info(MeDriver.FwPlatformType, MeDriver.FwVersions);
            }

            logger.log("Status: " + BizLogic.riskFullNames(BizLogic.currentRisk));

            if (!myOptions.Noconsole)
                WriteToConsole();


            // Generate XML File containing scan results
            xmlDocWriter.writeDoc(myOptions.FilePath, scanTimeStamp);
            
            // Registry writing is on by default and -n/--noregistry skips it; the XML file above
            // is written whatever the options.
            if (!myOptions.DontWriteRegistry)
                registryWriter.writeRegistry();
            
            logger.stop();
            // Exits with the status code the driver recorded, the same value compared with SUCCESS
            // above, so a completed scan can still exit with a non-success code.
            Environment.Exit(MeDriver.errorCode);
        }

        /// <summary>
        /// Any parse error, including the help and version requests that CommandLine reports as
        /// errors, exits with DetectionErrorExitCode; the default parser prints its own messages
        /// first.
        /// </summary>
        private static void HandleParseError(IEnumerable<Error> errs)
        {
            Environment.Exit(DetectionErrorExitCode);
        }

        static void Main(string[] args)
        {
            Parser.Default.ParseArguments<Options>(args)
                .WithParsed(RunOptions)
                .WithNotParsed(HandleParseError);
        }

        /// <summary>
        /// Prints a readable summary from the same static state the log uses.
        /// </summary>
        static void WriteToConsole()
        {
            Console.WriteLine("Intel(R) CSME Version Detection Tool");
            Console.WriteLine("Application Version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            // PlatformType.None means no platform was identified; the DLL hint is added only when
            // MeDriver reports that its DLL files are absent.
            if (MeDriver.FwPlatformType == MeDriverData.PlatformType.None)
            {
                Console.WriteLine();
                Console.Write("Error: Unable to determine platform type.");
                if (!MeDriver.DllFilePresent)
                    Console.Write(" Some DLL files are missing in the tool directory.");
                Console.WriteLine();
                Console.WriteLine();
            }
            Console.WriteLine("Computer Name: " + OsData.ComputerName);
            // Prints a fresh DateTime.Now, which can differ slightly from the scanTimeStamp given
            // to the log and XML writers.
            Console.WriteLine("Scan date: " + DateTime.Now.ToString());
            Console.WriteLine();
            Console.WriteLine("*** Host Computer Information ***");
            Console.WriteLine("Manufacturer: " + OsData.ComputerManufacturer);
            Console.WriteLine("Model: " + OsData.ComputerModel);
            Console.WriteLine("Processor Name: " + OsData.CpuBrandstring);
            Console.WriteLine("OS Version: " + OsData.OsVersion);
            Console.WriteLine();
            Console.WriteLine("*** Intel(R) ME Information ***");
            Console.WriteLine("Engine: " + MeDriverData.getFamilyName(MeDriver.FwPlatformType));
            // SPS platforms show separate operational and recovery versions, and other platforms
            // show only the operational one; each falls back to Unknown when FwVersions or that
            // field is null.
            if (MeDriverData.PlatformType.SPS == MeDriver.FwPlatformType)
            {
                Console.WriteLine("Operational Version: " + ((MeDriver.FwVersions != null && MeDriver.FwVersions.OperationalFwVersion != null) ? MeDriver.FwVersions.OperationalFwVersion.ToString() : "Unknown"));
                Console.WriteLine("Recovery Version: " + ((MeDriver.FwVersions != null && MeDriver.FwVersions.RecoveryFwVersion != null) ? MeDriver.FwVersions.RecoveryFwVersion.ToString() : "Unknown"));
            }
            else
            {
                Console.WriteLine("Version: " + ((MeDriver.FwVersions != null && MeDriver.FwVersions.OperationalFwVersion != null) ? MeDriver.FwVersions.OperationalFwVersion.ToString() : "Unknown"));
            }
            Console.WriteLine("*** Risk Assessment ***");
            Console.WriteLine("Based on the analysis performed by this tool: " + BizLogic.riskFullNames(BizLogic.currentRisk));

            // Only these two risk values get an explanation; every other value prints just the
            // status line above.
            switch (BizLogic.currentRisk)
            {
                case BizLogic.risks.NOT_SUPPORTED:
                    Console.WriteLine("Explanation:");
                    Console.WriteLine("Firmware versions of Intel(R) ME 3.x thru 10.x, Intel(R) TXE 1.x thru 2.x and Intel(R) Server Platform Services 1.x thru 2.x are no longer supported, thus were not assessed for the vulnerabilities/CVEs listed in these Security Advisories. There is no new release planned for these versions.");
                    break;
                case BizLogic.risks.DISCOVERY_VULNERABLE_NOT_PATCHED:
                    Console.WriteLine("Explanation:");
                    Console.WriteLine(String.Format("The detected version of the {0} firmware has a vulnerability listed in one or more of the public Security Advisories.\r\nContact your system manufacturer for support and remediation of this system.", MeDriverData.getFamilyName(MeDriver.FwPlatformType)));
                    break;
                default:
                    break;
            }

            Console.WriteLine();
            Console.WriteLine("For more information refer to the Intel(R) CSME Version Detection Tool User Guide or the related Intel Security Advisory list at: https://advisories.example/support/articles/000031784");
            Console.WriteLine("Copyright (C) 2017 Intel Corporation");
        }
    }
}
