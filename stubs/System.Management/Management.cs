// A stand-in for WMI, which is a service of Windows itself: Mono's System.Management throws
// NotImplementedException. It answers "SELECT * FROM <class>" with the instances of that class
// read from the XML file that the environment variable WMI_DATA names: one element an instance,
// named after its class, and each attribute a property, for example
// <Wmi><Win32_LogicalDisk Caption="C:" Size="536870912000" DriveType="3" /></Wmi>.
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
    /// <summary>
    /// The namespace a query runs in. The stand-in has one machine and one namespace.
    /// </summary>
    public class ManagementScope
    {
        public ManagementScope(string path)
        {
        }
    }

    public class ObjectQuery
    {
        public ObjectQuery(string queryString)
        {
            QueryString = queryString;
        }

        public string QueryString { get; }
    }

    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    /// <summary>
    /// One instance of a WMI class. Property values are the strings of the data file.
    /// </summary>
    public class ManagementObject
    {
        private readonly XElement _instance;

        internal ManagementObject(XElement instance)
        {
            _instance = instance;
        }

        /// <summary>
        /// Throws ManagementException for a property that the instance lacks, as WMI does.
        /// </summary>
        public object this[string propertyName]
        {
            get
            {
                var attribute = _instance.Attribute(propertyName);
                if (attribute == null)
                {
                    throw new ManagementException("Not found: " + _instance.Name + "." + propertyName);
                }
                return attribute.Value;
            }
        }
    }

    public class ManagementObjectCollection : IEnumerable<ManagementObject>, IDisposable
    {
        private readonly List<ManagementObject> _instances;

        internal ManagementObjectCollection(IEnumerable<ManagementObject> instances)
        {
            _instances = instances.ToList();
        }

        public IEnumerator<ManagementObject> GetEnumerator()
        {
            return _instances.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly ObjectQuery _query;

        public ManagementObjectSearcher(string scope, string queryString)
            : this(new ManagementScope(scope), new ObjectQuery(queryString))
        {
        }

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            _query = query;
        }

        /// <summary>
        /// Reads the data file anew on every call. A missing file or a query other than
        /// "SELECT * FROM class" throws ManagementException.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(_query.QueryString, @"^\s*SELECT\s+\*\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            if (!match.Success)
            {
                throw new ManagementException("Invalid query: " + _query.QueryString);
            }
            var file = Environment.GetEnvironmentVariable("WMI_DATA");
            if (string.IsNullOrEmpty(file) || !IO.File.Exists(file))
            {
                throw new ManagementException("WMI_DATA names no file: " + file);
            }
            return new ManagementObjectCollection(XDocument.Load(file).Root.Elements()
                .Where(e => string.Equals(e.Name.LocalName, match.Groups[1].Value, StringComparison.OrdinalIgnoreCase))
                .Select(e => new ManagementObject(e)));
        }

        public void Dispose()
        {
        }
    }
}
