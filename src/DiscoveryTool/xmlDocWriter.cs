/*
 * Builds an XML report of the scan and saves it into a given folder. writeDoc creates the static
 * XmlDocument and adds a System root. It then calls the section writers in a fixed order, each
 * appending elements to the node it is handed. They read the static OsData properties, the
 * MeDriverData in VproData.MeDriver, and BizLogic's current risk. The document is built in full
 * before the folder is checked, and errors are printed to the console instead of thrown.
 */
using DiscoveryTool.DataAccess;
using System;
using System.IO;
using System.Reflection;
using System.Xml;

namespace DiscoveryTool
{
    public class xmlDocWriter
    {
        /// <summary>
        /// Shared by every helper; it is created at the start of writeDoc, so the helpers work only
        /// when called from there.
        /// </summary>
        private static XmlDocument doc;

        /// <summary>
        /// path names a folder, not a file, and date is used only in the file name.
        /// </summary>
        public static void writeDoc(string path, DateTime date)
        {
            try
            {
                doc = new XmlDocument();
                //Create XML declaration
                XmlNode docNode = doc.CreateXmlDeclaration("1.0", "UTF-8", null);
                doc.AppendChild(docNode);

                //Create System
                XmlNode SystemInfo = doc.CreateElement("System");
                doc.AppendChild(SystemInfo);

                //Write relevant system information
                WriteBaseInfo(SystemInfo);

                //Hardware inventory section
                XmlNode sectionInfo = doc.CreateElement("Hardware_Inventory");
                SystemInfo.AppendChild(sectionInfo);
                WriteHwInventory(sectionInfo);

                //ME Info section
                sectionInfo = doc.CreateElement("ME_Firmware_Information");
                SystemInfo.AppendChild(sectionInfo);
                WriteMeInventory(sectionInfo);

                //Status information
                sectionInfo = doc.CreateElement("System_Status");
                SystemInfo.AppendChild(sectionInfo);
                WriteStatus(sectionInfo);


                //File save
                string fileName = path + @"\CSME-Version-Detection-Tool-" + OsData.ComputerName + "-" + date.ToString("yyyy-MM-dd-HH-mm-ss") + ".xml";
                // A missing folder is reported on the console and nothing is written; the folder
                // is not created.
                if (Directory.Exists(path))
                {
                    Console.WriteLine("Saving results in: " + fileName);
                    doc.Save(fileName);
                }
                else
                {
                    Console.WriteLine("The path specified does not exist " + path);
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception while writing xml data. " + e.Message);
            }
        }

        private static void WriteBaseInfo(XmlNode SystemInfo)
        {
            //Add App name to document
            XmlNode node;
            node = doc.CreateElement("Application_Name");
            node.AppendChild(doc.CreateTextNode("Intel(R) CSME Version Detection Tool"));
            SystemInfo.AppendChild(node);

            //Add App ver to document
            node = doc.CreateElement("Application_Version");
            node.AppendChild(doc.CreateTextNode(Assembly.GetExecutingAssembly().GetName().Version.ToString()));
            SystemInfo.AppendChild(node);

            //Add Computer Name to document
            node = doc.CreateElement("Computer_Name");            
            node.AppendChild(doc.CreateTextNode(OsData.ComputerName));
            SystemInfo.AppendChild(node);

            //Add Scan Date to document
            node = doc.CreateElement("Scan_Date");
            // Read from the clock when the element is written and formatted with the current
            // culture, so it can differ from the date in the file name.
            node.AppendChild(doc.CreateTextNode(DateTime.Now.ToString()));
            SystemInfo.AppendChild(node);
        }

        /// <summary>
        /// The values are whatever the OsData statics hold at this point. Their defaults are
        /// Unknown, except OperatingSystem, which has none.
        /// </summary>
        private static void WriteHwInventory(XmlNode SectionInfo)
        {
            //Add Mfg Name to document
            XmlNode node;
            node = doc.CreateElement("Computer_Manufacturer");
            node.AppendChild(doc.CreateTextNode(OsData.ComputerManufacturer));
            SectionInfo.AppendChild(node);

            //Add Model T\Name to document
            node = doc.CreateElement("Computer_Model");            
            node.AppendChild(doc.CreateTextNode(OsData.ComputerModel));
            SectionInfo.AppendChild(node);

            //Add OS to document
            node = doc.CreateElement("OperatingSystem");                                    
            node.AppendChild(doc.CreateTextNode(OsData.OsVersion));
            SectionInfo.AppendChild(node);

            //Add Processor to document
            node = doc.CreateElement("Processor");            
            node.AppendChild(doc.CreateTextNode(OsData.CpuBrandstring));
            SectionInfo.AppendChild(node);
        }

        private static void WriteMeInventory(XmlNode sectionInfo)
        {
            // Has its own catch, so a failure here is printed and the status section is still
            // written; elements appended before the failure stay in the document.
            try
            {
                //Add driver installed to document
                XmlNode node;
                node = doc.CreateElement("Driver_Installed");
                // Written as True or False by bool.ToString.
                node.AppendChild(doc.CreateTextNode(VproData.MeDriver.DriverAvailable.ToString()));
                sectionInfo.AppendChild(node);

                //Add media info to document
                node = doc.CreateElement("FW_Version");
                // Falls back to Unknown when the firmware lookup left FwVersions or its
                // operational version null.
                node.AppendChild(doc.CreateTextNode(VproData.MeDriver.FwVersions != null && VproData.MeDriver.FwVersions.OperationalFwVersion != null ? VproData.MeDriver.FwVersions.OperationalFwVersion.ToString() : "Unknown"));
                sectionInfo.AppendChild(node);

                // When no recovery version exists, the element is left out entirely rather than
                // written empty.
                if (VproData.MeDriver.FwVersions != null && VproData.MeDriver.FwVersions.RecoveryFwVersion != null)
                {
                    //Add media info to document
                    node = doc.CreateElement("FW_Recovery_Version");
                    node.AppendChild(doc.CreateTextNode(VproData.MeDriver.FwVersions.RecoveryFwVersion.ToString()));
                    sectionInfo.AppendChild(node);
                }

                //Add platform type info to document
                node = doc.CreateElement("Platform");
                // A platform of None is written as UNKNOWN.
                node.AppendChild(doc.CreateTextNode(MeDriverData.PlatformTypeString(VproData.MeDriver.FwPlatformType)));
                sectionInfo.AppendChild(node);
            }
            catch (Exception e)
            {
                Console.WriteLine("WriteMeInventory: " + e.Message + " ");
            }
        }

        /// <summary>
        /// Has no catch of its own, so an exception here reaches writeDoc's handler and the file is
        /// not saved.
        /// </summary>
        private static void WriteStatus(XmlNode sectionInfo)
        {
            XmlNode node;

            // System status
            node = doc.CreateElement("System_Risk");
            node.AppendChild(doc.CreateTextNode(BizLogic.riskFullNames(BizLogic.currentRisk)));
            sectionInfo.AppendChild(node);

            // Risk value
            node = doc.CreateElement("System_Risk_Value");
            // The raw integer code, for example 10 when HECI had no driver and SPS was not found,
            // or 0 when nothing set an error.
            node.AppendChild(doc.CreateTextNode(string.Format("{0}", VproData.MeDriver.errorCode)));
            sectionInfo.AppendChild(node);

            // System Exposure
            node = doc.CreateElement("System_Exposure");
            // Appended without content, so the report always carries an empty System_Exposure
            // element.
            sectionInfo.AppendChild(node);
        }
    }
}
