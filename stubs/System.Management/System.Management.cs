// Stand-in for Windows' WMI (System.Management) under Mono: the members that the launcher calls.
// It answers "SELECT a,b FROM Class" from the simulated Windows, environment variables named
// Class_Property: one instance when any selected property is set, none when none is.
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace System.Management {
    /// <summary>
    /// Fakes the WMI searcher for simple SELECT queries: it reads environment variables instead of
    /// querying the WMI service, each Dispose releases nothing, and the indexer gives null for a
    /// property name not found, where the real ManagementBaseObject throws.
    /// </summary>
    public class ManagementObjectSearcher : IDisposable {
        private readonly string query;

        public ManagementObjectSearcher(string query) { this.query = query; }

        public ManagementObjectCollection Get() {
            var select = Regex.Match(query, @"^\s*SELECT\s+(.+?)\s+FROM\s+(\w+)\s*$", RegexOptions.IgnoreCase);
            var item = new ManagementObject();
            foreach (var selected in select.Groups[1].Value.Split(',')) {
                var property = selected.Trim();
                var value = Environment.GetEnvironmentVariable(select.Groups[2].Value + "_" + property);
                if (value != null) item.Properties[property] = value;
            }
            return new ManagementObjectCollection(item.Properties.Count > 0 ? new[] { item } : new ManagementObject[0]);
        }

        public void Dispose() { }
    }

    public class ManagementObjectCollection : IDisposable {
        private readonly ManagementObject[] items;

        internal ManagementObjectCollection(ManagementObject[] items) { this.items = items; }

        public ManagementObjectEnumerator GetEnumerator() { return new ManagementObjectEnumerator(items); }

        public void Dispose() { }

        public class ManagementObjectEnumerator : IDisposable {
            private readonly ManagementObject[] items;
            private int index = -1;

            internal ManagementObjectEnumerator(ManagementObject[] items) { this.items = items; }

            public ManagementBaseObject Current { get { return items[index]; } }

            public bool MoveNext() { return ++index < items.Length; }

            public void Dispose() { }
        }
    }

    public class ManagementBaseObject : IDisposable {
        internal readonly Dictionary<string, object> Properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public object this[string propertyName] {
            get {
                object value;
                return Properties.TryGetValue(propertyName, out value) ? value : null;
            }
        }

        public void Dispose() { }
    }

    public class ManagementObject : ManagementBaseObject { }
}
