// Stand-in for WMI (System.Management): answers the plugin's WQL from a JSON file that describes the
// machine, named by the environment variable WMI_REPOSITORY and read when a query runs. The file
// holds namespaces, then classes, then a list of instances, each an object of properties.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace System.Management
{
    /// <summary>
    /// Covers only a narrow part of System.Management. Scopes ignore the server, searches accept
    /// just SELECT with = and != conditions joined by AND, methods exist only for the two entries
    /// in the method table and have fixed effects, and each query rereads the machine file.
    /// </summary>
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message)
        {
        }
    }

    public class ManagementScope
    {
        /// <summary>
        /// The server name is dropped: \\srv\root\cimv2 becomes root\cimv2 and \\srv alone becomes
        /// empty, whereas System.Management would connect to that server.
        /// </summary>
        public ManagementScope(string path)
        {
            // The namespace is the path less a leading \\server and backslash.
            var namespacePath = path;
            if (namespacePath.StartsWith(@"\\"))
            {
                var end = namespacePath.IndexOf('\\', 2);
                namespacePath = end < 0 ? "" : namespacePath.Substring(end);
            }
            NamespacePath = namespacePath.TrimStart('\\');
        }

        internal string NamespacePath { get; }

        public void Connect()
        {
            Repository.GetNamespace(NamespacePath);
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

    public class SelectQuery : ObjectQuery
    {
        public SelectQuery(string queryString) : base(queryString)
        {
        }
    }

    public class EnumerationOptions
    {
        public bool Rewindable { get; set; } = true;
    }

    public class ManagementObjectSearcher : IDisposable
    {
        private const string Condition = @"(\w+)\s*(!=|=)\s*('[^']*'|null|-?\d+)";
        private static readonly Regex SelectRegex = new Regex(@"^\s*SELECT\s+(\*|\w+(?:\s*,\s*\w+)*)\s+FROM\s+(\w+)(?:\s+WHERE\s+(.+?))?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex WhereRegex = new Regex(@"^" + Condition + @"(?:\s+AND\s+" + Condition + @")*$", RegexOptions.IgnoreCase);
        private readonly ManagementScope scope;
        private readonly ObjectQuery query;

        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query)
        {
            this.scope = scope;
            this.query = query;
        }

        /// <summary>
        /// The options are ignored here, unlike System.Management, where Rewindable false gives a
        /// result that can be enumerated only once.
        /// </summary>
        public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query, EnumerationOptions options) : this(scope, query)
        {
        }

        /// <summary>
        /// WQL that WMI accepts but this pattern does not, such as OR, LIKE or &lt;, throws Invalid
        /// query here. A property missing from an instance in the file reads as null in a condition
        /// or a named select list, but under SELECT * the indexer throws Not found, where WMI's
        /// class schema would give null.
        /// </summary>
        public ManagementObjectCollection Get()
        {
            var select = SelectRegex.Match(query.QueryString);
            var where = select.Groups[3].Value;
            if (!select.Success || (where.Length > 0 && !WhereRegex.IsMatch(where)))
            {
                throw new ManagementException("Invalid query");
            }
            var className = select.Groups[2].Value;
            var instances = Repository.GetNamespace(scope.NamespacePath)
                .Properties().FirstOrDefault(c => string.Equals(c.Name, className, StringComparison.OrdinalIgnoreCase))?.Value as JArray;
            if (instances == null)
            {
                throw new ManagementException("Invalid class");
            }
            var conditions = Regex.Matches(where, Condition).Cast<Match>().ToList();
            var names = select.Groups[1].Value == "*" ? null : select.Groups[1].Value.Split(',').Select(n => n.Trim()).ToList();

            var found = new List<ManagementObject>();
            foreach (JObject instance in instances)
            {
                var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                foreach (var property in instance.Properties())
                {
                    properties[property.Name] = (property.Value as JValue)?.Value;
                }
                if (conditions.All(c => Satisfies(properties, c)))
                {
                    var selected = names == null ? properties : names.ToDictionary(n => n, n => properties.TryGetValue(n, out var v) ? v : null, StringComparer.OrdinalIgnoreCase);
                    found.Add(new ManagementObject(className, selected));
                }
            }
            return new ManagementObjectCollection(found);
        }

        private static bool Satisfies(Dictionary<string, object> properties, Match condition)
        {
            properties.TryGetValue(condition.Groups[1].Value, out var value);
            var literal = condition.Groups[3].Value;
            bool equal;
            if (literal.Equals("null", StringComparison.OrdinalIgnoreCase))
            {
                equal = value == null;
            }
            else
            {
                equal = value != null && string.Equals(Convert.ToString(value, CultureInfo.InvariantCulture), literal.Trim('\''), StringComparison.OrdinalIgnoreCase);
            }
            return condition.Groups[2].Value == "=" ? equal : !equal;
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObjectCollection : IEnumerable, IDisposable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects)
        {
            this.objects = objects;
        }

        public int Count => objects.Count;

        public ManagementObjectEnumerator GetEnumerator()
        {
            return new ManagementObjectEnumerator(objects);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }

        public class ManagementObjectEnumerator : IEnumerator, IDisposable
        {
            private readonly List<ManagementObject> objects;
            private int index = -1;

            internal ManagementObjectEnumerator(List<ManagementObject> objects)
            {
                this.objects = objects;
            }

            public ManagementBaseObject Current => objects[index];

            object IEnumerator.Current => Current;

            public bool MoveNext()
            {
                return ++index < objects.Count;
            }

            public void Reset()
            {
                index = -1;
            }

            public void Dispose()
            {
            }
        }
    }

    public class ManagementBaseObject : IDisposable
    {
        private readonly Dictionary<string, object> properties;

        internal ManagementBaseObject(Dictionary<string, object> properties)
        {
            this.properties = properties;
        }

        public object this[string propertyName]
        {
            get
            {
                if (!properties.TryGetValue(propertyName, out var value))
                {
                    throw new ManagementException("Not found");
                }
                return value;
            }
            set
            {
                if (!properties.ContainsKey(propertyName))
                {
                    throw new ManagementException("Not found");
                }
                properties[propertyName] = value;
            }
        }

        public void Dispose()
        {
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        private const string DepositMethod = "SoftwareLicensingProduct.DepositOfflineConfirmationId";
        /* the input parameters of each method, by class */
        private static readonly Dictionary<string, string[]> MethodParameters = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            [DepositMethod] = new[] { "InstallationId", "ConfirmationId" },
            ["SoftwareLicensingService.RefreshLicenseStatus"] = new string[0]
        };
        private readonly string className;

        internal ManagementObject(string className, Dictionary<string, object> properties) : base(properties)
        {
            this.className = className;
        }

        public ManagementBaseObject GetMethodParameters(string methodName)
        {
            if (!MethodParameters.TryGetValue(className + "." + methodName, out var parameters))
            {
                throw new ManagementException("Method not found");
            }
            return new ManagementBaseObject(parameters.ToDictionary(p => p, p => (object)null, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Returns nothing and ignores inParameters and options, unlike System.Management, which
        /// returns the method's out parameters.
        /// </summary>
        public void InvokeMethod(string methodName, ManagementBaseObject inParameters, object options)
        {
            GetMethodParameters(methodName);
            // Depositing a confirmation ID is the licensing service's decision: always refused here.
            // RefreshLicenseStatus changes nothing.
            if (string.Equals(className + "." + methodName, DepositMethod, StringComparison.OrdinalIgnoreCase))
            {
                throw new ManagementException("The licensing service refused the offline confirmation ID");
            }
        }
    }

    internal static class Repository
    {
        /* reads the machine file anew and returns the namespace, matched without case */
        internal static JObject GetNamespace(string namespacePath)
        {
            var file = Environment.GetEnvironmentVariable("WMI_REPOSITORY");
            if (string.IsNullOrEmpty(file))
            {
                throw new ManagementException("WMI_REPOSITORY names no machine file");
            }
            var found = JObject.Parse(File.ReadAllText(file)).Properties()
                .FirstOrDefault(n => string.Equals(n.Name, namespacePath, StringComparison.OrdinalIgnoreCase));
            if (found == null)
            {
                throw new ManagementException("Invalid namespace");
            }
            return (JObject)found.Value;
        }
    }
}
