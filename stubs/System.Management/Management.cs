// Stand-in for Windows Management Instrumentation (System.Management), which can't run on Linux.
// The machine's WMI repository is the text file that the WMI_REPOSITORY environment variable
// names: one instance a line, the class name then Property=Value fields, all tab-separated.
// Win32_DeviceChangeEvent watchers fire when a device node appears in (EventType 2) or
// vanishes from (EventType 3) /dev. Only the members that the Server code calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementObject
    {
        private readonly Dictionary<string, string> properties;

        internal ManagementObject(Dictionary<string, string> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get { return properties.TryGetValue(propertyName, out string value) ? value : null; }
        }
    }

    // SELECT * FROM Class [WHERE Property = "value"], the only form the code asks.
    internal class Wql
    {
        private static readonly Regex SELECT = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*(?:""([^""]*)""|(\S+)))?\s*$", RegexOptions.IgnoreCase);

        public readonly string Class_name, Property, Value;

        public Wql(string query)
        {
            Match match = SELECT.Match(query);
            if (!match.Success)
                throw new ManagementException("Invalid query: " + query);
            Class_name = match.Groups[1].Value;
            Property = match.Groups[2].Success ? match.Groups[2].Value : null;
            Value = match.Groups[3].Success ? match.Groups[3].Value : match.Groups[4].Value;
        }
    }

    public class ManagementObjectSearcher
    {
        private readonly Wql query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            query = new Wql(queryString);
        }

        public List<ManagementObject> Get()
        {
            List<ManagementObject> found = new List<ManagementObject>();
            string repository = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(repository) || !File.Exists(repository))
                return found;

            foreach (string line in File.ReadAllLines(repository))
            {
                string[] fields = line.Split('\t');
                if (!fields[0].Equals(query.Class_name, StringComparison.OrdinalIgnoreCase))
                    continue;

                // WQL compares property names and string values without regard to case.
                Dictionary<string, string> properties = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (string field in fields.Skip(1).Where(f => f.Contains('=')))
                    properties[field.Substring(0, field.IndexOf('='))] = field.Substring(field.IndexOf('=') + 1);

                if (query.Property == null || (properties.TryGetValue(query.Property, out string value) && value.Equals(query.Value, StringComparison.OrdinalIgnoreCase)))
                    found.Add(new ManagementObject(properties));
            }
            return found;
        }
    }

    public class WqlEventQuery
    {
        public readonly string QueryString;

        public WqlEventQuery(string queryString)
        {
            QueryString = queryString;
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly WqlEventQuery query;
        private FileSystemWatcher device_watcher;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(WqlEventQuery query)
        {
            this.query = query;
        }

        public void Start()
        {
            Wql wql = new Wql(query.QueryString);
            if (!wql.Class_name.Equals("Win32_DeviceChangeEvent", StringComparison.OrdinalIgnoreCase) || !"EventType".Equals(wql.Property, StringComparison.OrdinalIgnoreCase))
                throw new ManagementException("Unsupported event query: " + query.QueryString);

            // 2 is a device arrival and 3 a removal; configuration changes (1) and docking (4)
            // never happen here.
            device_watcher = new FileSystemWatcher("/dev");
            if (wql.Value == "2")
                device_watcher.Created += (sender, e) => EventArrived?.Invoke(this, new EventArrivedEventArgs());
            else if (wql.Value == "3")
                device_watcher.Deleted += (sender, e) => EventArrived?.Invoke(this, new EventArrivedEventArgs());
            device_watcher.EnableRaisingEvents = true;
        }
    }
}
