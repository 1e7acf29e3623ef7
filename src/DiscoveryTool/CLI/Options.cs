/*
 * Command-line switches for one detection run; both flags default to false, so registry and
 * console output happen unless turned off.
 */
using CommandLine;

namespace DiscoveryTool.CLI
{
    internal class Options
    {
        [Option('n', "noregistry", HelpText = "Prevent writing to registry. By default data is saved to registry.")]
        public bool DontWriteRegistry { get; set; }

        [Option('c', "noconsole", HelpText = "Prevent output to console.")]
        public bool Noconsole { get; set; }

        /// <summary>
        /// Program replaces this exact default with the current directory.
        /// </summary>
        [Option('p', "filepath",  HelpText = "Optional directory where to save the xml output files.")]
        public string FilePath { get; set; } = @".\";
    }
}
