// Stand-in for WMI and the System.Management package, built instead of the package off Windows.
// Only the members InstallHypervisor calls, in the package's shapes. A WMI class is the file
// %SystemRoot%/wmi/<Class>: one instance, a "Name=Value" line a property; no file, no
// instance. Method calls are appended to %SystemRoot%/wmi/<Class>.calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace System.Management
{
    public class ManagementBaseObject
    {
        private readonly Dictionary<string, string> _properties;

        internal ManagementBaseObject(Dictionary<string, string> properties)
        {
            _properties = properties;
        }

        public object this[string propertyName] => _properties.GetValueOrDefault(propertyName);

        internal static string ClassPath(string className) =>
            Path.Combine(Environment.GetEnvironmentVariable("SystemRoot") ?? "", "wmi", className);
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string _className;

        /// <summary>
        /// The class is the word after FROM in the query.
        /// </summary>
        public ManagementObjectSearcher(string queryString)
        {
            var words = queryString.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            _className = words[Array.FindIndex(words, word => word.Equals("FROM", StringComparison.OrdinalIgnoreCase)) + 1];
        }

        public IEnumerable Get()
        {
            var path = ManagementBaseObject.ClassPath(_className);
            if (!File.Exists(path))
            {
                return Array.Empty<ManagementBaseObject>();
            }
            var properties = File.ReadLines(path)
                .Where(line => line.Contains('='))
                .ToDictionary(line => line[..line.IndexOf('=')], line => line[(line.IndexOf('=') + 1)..]);
            return new[] { new ManagementBaseObject(properties) };
        }

        public void Dispose()
        {
        }
    }

    public class ManagementClass : IDisposable
    {
        private readonly string _className;

        /// <summary>
        /// The class is what follows the colon of the path, as in \\.\root\default:SystemRestore.
        /// </summary>
        public ManagementClass(string path)
        {
            _className = path[(path.LastIndexOf(':') + 1)..];
        }

        public object InvokeMethod(string methodName, object[] args)
        {
            File.AppendAllText(ManagementBaseObject.ClassPath(_className) + ".calls",
                string.Join(" ", new[] { methodName }.Concat(args.Select(arg => arg?.ToString()))) + "\n");
            return 0u;
        }

        public void Dispose()
        {
        }
    }
}
