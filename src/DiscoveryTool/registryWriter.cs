/*
 * Publishes the scan results under HKLM as a fixed tree: base info at the root, plus subkeys for
 * hardware, operational and recovery firmware versions, and risk status. writeRegistry rebuilds
 * the tree from scratch on each call. It reads only shared state in OsData, VproData.MeDriver and
 * BizLogic.currentRisk, so it must run after AssessRisk for the status to reflect the scan.
 */
namespace DiscoveryTool
{
    using System;
    using System.Reflection;
    using DiscoveryTool.DataAccess;
    using Microsoft.Win32;

    public class registryWriter
    {
        //Output path
        public static String path = @"Software\Intel\CSME Version Detection Tool";

        public static void writeRegistry()
        {
            try
            {
                // Deleting the old tree first stops values from an earlier scan from surviving.
                // The false argument means a missing key is not an error.
                Registry.LocalMachine.DeleteSubKeyTree(path, false);

                // Writing under HKLM normally needs elevated rights. Any exception in this block
                // is caught below and printed, so the method never throws to its caller.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(path, RegistryKeyPermissionCheck.ReadWriteSubTree))
                {
                    if (key != null)
                    {
                        //Writing data to registry
                        WriteBaseInfoToRegistry(key);
                        using (RegistryKey hardware = key.CreateSubKey("Hardware Inventory", RegistryKeyPermissionCheck.ReadWriteSubTree))
                            WriteHwInfoToRegistry(hardware);
                        // A null FwVersions passes a null Version, which WriteMeInfoToRegistry
                        // records as "Unknown" with zero parts.
                        using (RegistryKey firmware = key.CreateSubKey("ME Firmware Information", RegistryKeyPermissionCheck.ReadWriteSubTree))
                            WriteMeInfoToRegistry(firmware, 
                                                            VproData.MeDriver.FwVersions != null ? VproData.MeDriver.FwVersions.OperationalFwVersion : null);
                        using (RegistryKey recovery = key.CreateSubKey("ME Firmware Recovery Information", RegistryKeyPermissionCheck.ReadWriteSubTree))
                            WriteMeInfoToRegistry(recovery, 
                                                            VproData.MeDriver.FwVersions != null ? VproData.MeDriver.FwVersions.RecoveryFwVersion : null);
                        using (RegistryKey status = key.CreateSubKey("System Status", RegistryKeyPermissionCheck.ReadWriteSubTree))
                            WriteStatusToRegistry(status);
                    }
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception thrown when writing to registry. " + e.Message);
            }
        }

        private static void WriteBaseInfoToRegistry(RegistryKey regKey)
        {
            regKey.SetValue("Scan Date", DateTime.Now.ToString());
            regKey.SetValue("Computer Name", OsData.ComputerName);
            regKey.SetValue("Application Version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        private static void WriteHwInfoToRegistry(RegistryKey regKey)
        {
            regKey.SetValue("Computer Manufacturer", OsData.ComputerManufacturer);
            regKey.SetValue("Computer Model", OsData.ComputerModel);
            regKey.SetValue("Processor", OsData.CpuBrandstring);
        }

        private static void WriteMeInfoToRegistry(RegistryKey regKey, Version version)
        {
            try
            {
                if (version != null)
                {
                    regKey.SetValue("ME Version", version.ToString());
                    regKey.SetValue("ME Version Major", version.Major);
                    regKey.SetValue("ME Version Minor", version.Minor);
                    regKey.SetValue("ME Version Build", version.Revision);
                    regKey.SetValue("ME Version Hotfix", version.Build);
                }
                else
                {
                    regKey.SetValue("ME Version", "Unknown");
                    regKey.SetValue("ME Version Major", 0);
                    regKey.SetValue("ME Version Minor", 0);
                    regKey.SetValue("ME Version Build", 0);
                    regKey.SetValue("ME Version Hotfix", 0);
                }
            } catch(Exception e)
            {
                Console.WriteLine("Exception in ME: " + e.Message);
            }
        }

        private static void WriteStatusToRegistry(RegistryKey regKey)
        {
            // Stores the resource text for currentRisk next to the numeric errorCode set with it,
            // so both describe the same verdict. If AssessRisk has not run, the text is the one
            // riskFullNames gives for UNSET.
            regKey.SetValue("System Risk", BizLogic.riskFullNames(BizLogic.currentRisk));
            regKey.SetValue("System Risk Value", VproData.MeDriver.errorCode);
        }
    }
}
