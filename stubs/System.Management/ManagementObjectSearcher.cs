// Stand-in for WMI (System.Management), which exists only on Windows. It holds just the members that
// HardwareProbe calls and answers its two queries from the firmware table values as Linux shows them,
// the files in /sys/class/dmi/id, or in the folder that the environment variable DMI_ID_DIR names.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    public class EnumerationOptions
    {
        public TimeSpan Timeout { get; set; }
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private readonly string query;

        public ManagementObjectSearcher(string query)
        {
            this.query = query;
            Options = new EnumerationOptions();
        }

        public EnumerationOptions Options { get; private set; }

        // Each WMI class and property this stand-in answers, and the DMI file that holds its value.
        private static readonly Dictionary<string, string> Files = new Dictionary<string, string>
        {
            { "Win32_ComputerSystemProduct.UUID", "product_uuid" },
            { "Win32_BaseBoard.SerialNumber", "board_serial" }
        };

        public ManagementObjectCollection Get()
        {
            var match = Regex.Match(query, @"^\s*SELECT\s+(\w+)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            string file;
            if (!match.Success || !Files.TryGetValue(match.Groups[2].Value + "." + match.Groups[1].Value, out file))
            {
                throw new NotSupportedException("Unsupported query: " + query);
            }
            var folder = Environment.GetEnvironmentVariable("DMI_ID_DIR");
            var path = Path.Combine(string.IsNullOrEmpty(folder) ? "/sys/class/dmi/id" : folder, file);
            var items = new List<ManagementObject>();
            if (File.Exists(path))
            {
                items.Add(new ManagementObject(match.Groups[1].Value, File.ReadAllText(path).TrimEnd('\n')));
            }
            return new ManagementObjectCollection(items);
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> items;

        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            this.items = items;
        }

        public IEnumerator GetEnumerator()
        {
            return items.GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : IDisposable
    {
        private readonly string property;
        private readonly string value;

        internal ManagementObject(string property, string value)
        {
            this.property = property;
            this.value = value;
        }

        public object this[string propertyName]
        {
            get
            {
                if (!string.Equals(propertyName, property, StringComparison.OrdinalIgnoreCase))
                {
                    throw new ArgumentException("Not found: " + propertyName);
                }
                return value;
            }
        }

        public void Dispose()
        {
        }
    }
}
