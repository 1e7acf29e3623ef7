/*
 * Appends a plain-text run log to one file per run, named from the computer name and the start
 * time. start, stop and the two info methods all go through log, which opens, appends to and
 * closes the file on every call.
 */
namespace DiscoveryTool
{
    using System;
    using System.IO;
    using System.Security.Principal;
    using DiscoveryTool.DataAccess;
    using MeData = DiscoveryTool.DataAccess.MeData;

    public class logWriter
    {
        /// <summary>
        /// Each placeholder count must match the arguments passed by log_system_info and
        /// log_me_info.
        /// </summary>
        private const string STR_SYSTEM_INFO = "Name: {0}\r\nManufacturer: {1}\r\nModel: {2}\r\nProcessor Name: {3}\r\nOS Version: {4}";
        private const string STR_ME_INFO = "Engine: {0}\r\nVersion: {1}";
        private const string STR_ME_INFO_SPS = "Engine: {0}\r\nOperational Version: {1}\r\nRecovery Version: {2}";

        private string fileName;
        DateTime date;

        public logWriter(string filepath, DateTime _date)
        {
            date = _date;
            // The timestamp uses dashes instead of colons so it stays valid in a Windows file
            // name. The directory and name are joined with a single backslash.
            fileName = filepath + "\\CSME-Version-Detection-Tool-" + OsData.ComputerName +"-"+ date.ToString("yyyy-MM-dd-HH-mm-ss")+".log";
        }

        public void start()
        {
            this.log("Tool Started " + date.ToString());
        }
        public void stop()
        {
            this.log("Tool Stopped");
        }

        public void log(string message)
        {
            try
            {
                // AppendAllText creates the file on the first write. Any IO failure is printed to
                // the console and swallowed, so logging never stops the tool.
                File.AppendAllText(fileName, message + Environment.NewLine);
            }
            catch (Exception e)
            {
                Console.WriteLine("Exception while writing log file. " + e.Message);
            }
        }
        public void log_system_info(string hostname,string manufacturer, string model, string processor, string distribution)
        {
            this.log(String.Format(STR_SYSTEM_INFO, hostname, manufacturer, model, processor, distribution));
        }

        public void log_me_info(MeDriverData.PlatformType family, MeData.Versions versions)
        {
            if (family == MeDriverData.PlatformType.SPS)
            {
                // SPS logs both operational and recovery versions, and every other family logs
                // only the operational one.
                this.log(String.Format(STR_ME_INFO_SPS, MeDriverData.getFamilyName(family), versions.OperationalFwVersion, versions.RecoveryFwVersion));
            }
            else
            {
                this.log(String.Format(STR_ME_INFO, MeDriverData.getFamilyName(family), versions.OperationalFwVersion));
            }
        }

    }

}
