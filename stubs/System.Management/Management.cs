// Stand-in for Windows Management Instrumentation (System.Management). Its data is a repository:
// the XML file named by the environment variable WMI_REPOSITORY. Each element under the root is
// one instance, the element's name its class and its attributes its properties; an element's
// child elements are embedded objects, gathered by name into a ManagementBaseObject[] property.
// Only the members that DiscoveryTool calls are here.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    internal static class Repository
    {
        /// <summary>
        /// Reads the repository anew on each call; throws when none is set or it can't be read,
        /// as WMI does when it can't be reached.
        /// </summary>
        public static XDocument Load()
        {
            string path = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (path == null)
                throw new InvalidOperationException("WMI is not available: WMI_REPOSITORY is not set.");
            return XDocument.Load(path);
        }

        public static IEnumerable<ManagementObject> Instances(string className)
        {
            return Load().Root.Elements()
                .Where(element => string.Equals(element.Name.LocalName, className, StringComparison.OrdinalIgnoreCase))
                .Select(element => new ManagementObject(element))
                .ToList();
        }
    }

    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }

        public bool IsConnected { get; private set; }

        public void Connect()
        {
            Repository.Load();
            IsConnected = true;
        }
    }

    public class SelectQuery
    {
        internal string ClassName { get; }

        public SelectQuery(string className)
        {
            ClassName = className;
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string className;

        public ManagementObjectSearcher(ManagementScope scope, SelectQuery query)
        {
            className = query.ClassName;
        }

        /// <summary>
        /// The query's class is the name after FROM, as in "SELECT * FROM Win32_Processor".
        /// </summary>
        public ManagementObjectSearcher(string scope, string queryString)
        {
            className = Regex.Match(queryString, @"\bFROM\s+(\w+)", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        public ManagementObjectCollection Get()
        {
            return new ManagementObjectCollection(Repository.Instances(className));
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly IEnumerable<ManagementObject> instances;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> instances)
        {
            this.instances = instances;
        }

        public IEnumerator GetEnumerator()
        {
            return instances.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementBaseObject
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        internal ManagementBaseObject(XElement element)
        {
            foreach (XAttribute attribute in element.Attributes())
                properties[attribute.Name.LocalName] = attribute.Value;
            foreach (var embedded in element.Elements().GroupBy(child => child.Name.LocalName))
                properties[embedded.Key] = embedded.Select(child => new ManagementBaseObject(child)).ToArray();
        }

        /// <summary>
        /// Throws KeyNotFoundException for a property the instance does not have.
        /// </summary>
        public object this[string propertyName]
        {
            get { return properties[propertyName]; }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(XElement element)
            : base(element)
        {
        }
    }
}
