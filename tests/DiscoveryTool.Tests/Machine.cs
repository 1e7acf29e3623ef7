using System;
using System.IO;
using System.Linq;
using DiscoveryTool.DataAccess.MeData;

namespace DiscoveryTool.Tests
{
    /// <summary>
    /// A machine as the stand-ins see it: the environment variables that describe it and a folder
    /// for its repository and the program's output. Dispose clears both.
    /// </summary>
    internal sealed class Machine : IDisposable
    {
        public const string IntelHost =
            "<Repository>" +
            "<Win32_ComputerSystem Name='HOST-7' Manufacturer='Contoso' Model='Desk 5000' />" +
            "<Win32_Processor Name='Intel(R) Core(TM) i7-8650U CPU' Manufacturer='GenuineIntel' />" +
            "<Win32_OperatingSystem Caption='Microsoft Windows 10 Pro' />" +
            "</Repository>";

        private static readonly string[] Variables = { "WMI_REPOSITORY", "METEE_FW", "SPS_FW", "SPS_FWSTS1" };

        public string Folder { get; } = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        /// <param name="repository">The WMI repository's XML, or null for a machine without WMI.</param>
        /// <param name="environment">Further variables, each as NAME=value.</param>
        public Machine(string repository, params string[] environment)
        {
            Directory.CreateDirectory(Folder);
            if (repository != null)
            {
                string path = Path.Combine(Folder, "repository.xml");
                File.WriteAllText(path, repository);
                Environment.SetEnvironmentVariable("WMI_REPOSITORY", path);
            }
            foreach (string variable in environment)
            {
                int split = variable.IndexOf('=');
                Environment.SetEnvironmentVariable(variable.Substring(0, split), variable.Substring(split + 1));
            }
        }

        /// <summary>
        /// Runs the job in a fresh AppDomain, where VproData builds OsData and MeDriverData anew
        /// from this machine, and returns what the job wrote on the console. The job finds the
        /// machine's folder in OutputFolder.
        /// </summary>
        public string Run(CrossAppDomainDelegate job)
        {
            AppDomain domain = AppDomain.CreateDomain("machine", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.SetData("folder", Folder);
                domain.SetData("job", job);
                domain.DoCallBack(RunJob);
                return (string)domain.GetData("console");
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        public static string OutputFolder => (string)AppDomain.CurrentDomain.GetData("folder");

        private static void RunJob()
        {
            var console = new StringWriter();
            Console.SetOut(console);
            ((CrossAppDomainDelegate)AppDomain.CurrentDomain.GetData("job"))();
            AppDomain.CurrentDomain.SetData("console", console.ToString());
        }

        /// <summary>
        /// A version block written as MajorHi.MajorLo.Minor.HotFix.BuildNo.
        /// </summary>
        public static MkhiHeci.FW_VERSION_BLOCK Block(string version)
        {
            ushort[] parts = version.Split('.').Select(ushort.Parse).ToArray();
            return new MkhiHeci.FW_VERSION_BLOCK
            {
                MajorHi = (byte)parts[0],
                MajorLo = (byte)parts[1],
                Minor = parts[2],
                HotFix = parts[3],
                BuildNo = parts[4]
            };
        }

        public void Dispose()
        {
            foreach (string variable in Variables)
                Environment.SetEnvironmentVariable(variable, null);
            Directory.Delete(Folder, true);
        }
    }
}
