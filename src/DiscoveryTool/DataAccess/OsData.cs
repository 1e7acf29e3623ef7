/*
 * Collects machine, processor, OS and runtime details through WMI and the Environment class and
 * stores them in static properties. Constructing one OsData therefore fills values that the XML
 * report writer later reads without an instance. The three WMI queries run in order against one
 * root\CIMv2 scope, and each uses only the first instance returned. Any exception stops the
 * remaining queries and is logged but not rethrown, so properties not yet reached keep their
 * defaults.
 */
using System;
using System.Linq;
using System.Management;


namespace DiscoveryTool.DataAccess
{
    public class OsData
    {
        /// <summary>Returns Operating System name with process bitness</summary>
        public static string OsVersion { get; set; }

        public static string DotNetVersion { get; set; }

        /// <summary>
        /// Holds x64 or x86 according to the operating system's bitness, not the running process's.
        /// </summary>
        public static string OsBits { get; set; }

        public OsData()
        {
            try
            {
                // These two come from Environment and are set before the WMI connection, so they
                // survive a WMI failure.
                DotNetVersion = Environment.Version.ToString();
                OsBits = Environment.Is64BitOperatingSystem ? "x64" : "x86";

                var connectionScope = new ManagementScope("root\\CIMv2");
                connectionScope.Connect();
                // All three queries share this scope and run only when it reports a connection.
                if (connectionScope.IsConnected)
                {
                    {
                        //***Query for computer system information***//
                        var queryObj = new SelectQuery("Win32_ComputerSystem");
                        using (var searcher = new ManagementObjectSearcher(connectionScope, queryObj))
                        {
                            using (var results = searcher.Get())
                            {
                                // Only the first computer-system instance is used; Name,
                                // Manufacturer and Model all come from that one object.
                                var response = results.Cast<ManagementObject>().FirstOrDefault();
                                {
                                    ComputerName = response?["Name"].ToString();
                                    ComputerManufacturer = response?["Manufacturer"].ToString();
                                    ComputerModel = response?["Model"].ToString();
                                }
                            }
                        }
                    }
                    {
                        //***Query for processor information***//
                        var queryObj = new SelectQuery("Win32_Processor");
                        using (var searcher = new ManagementObjectSearcher(connectionScope, queryObj))
                        {
                            using (var results = searcher.Get())
                            {
                                // Several Win32_Processor instances can be returned; only the
                                // first one's Name and Manufacturer are kept.
                                var response = results.Cast<ManagementObject>().FirstOrDefault();
                                {
                                    CpuBrandstring = response?["Name"].ToString();
                                    CpuManufacturer = response?["Manufacturer"].ToString();
                                }
                            }
                        }
                    }
                    {
                        //***Query for Os Info***//
                        var query = new SelectQuery("Win32_OperatingSystem");
                        using (var searcher = new ManagementObjectSearcher(connectionScope, query))
                        {
                            using (var results = searcher.Get())
                            {
                                var os = results.Cast<ManagementObject>().FirstOrDefault();
                                {
                                    // The null check keeps OsVersion at its previous value when
                                    // the query returns nothing.
                                    if (os != null)
                                    {
                                        OsVersion = os["Caption"].ToString();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch(Exception e)
            {
                // Only the message is logged, and construction completes normally with whatever
                // was set so far.
                Messages.WriteDebugLine("Threw an exception connecting to WMI. " + e.Message);
            }
        }
        
        /// <summary>Returns WMI Win32_ComputerSystem: Name</summary>
        public static string ComputerName { get; set; } = "Unknown";

        /// <summary>Returns WMI Win32_ComputerSystem: Manufacturer</summary>
        public static string ComputerManufacturer { get; set; } = "Unknown";

        /// <summary>Returns WMI Win32_ComputerSystem: Model</summary>
        public static string ComputerModel { get; set; } = "Unknown";

        /// <summary>Returns WMI Win32_Processor: Name</summary>
        public static string CpuBrandstring { get; set; } = "Unknown";

        /// <summary>Returns WMI Win32_Processor: Manufacturer</summary>
        public static string CpuManufacturer { get; set; } = "Unknown";
    }
}
