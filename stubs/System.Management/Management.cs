// Stand-in for Windows' WMI (System.Management), the card driver's WMI classes and Windows' network
// stack, for machines that have none of them. It keeps the machine it stands for in the folder that
// the environment variable STUB_ROOT names (the current folder when unset): an instance is a folder
// STUB_ROOT/<namespace>/<Class>/<any name>/ and each of its properties a file holding the value as
// text, a missing file being null. Only the members that VCAgent calls are here.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace System.Management
{
    public class ManagementException : Exception
    {
        public ManagementException(string message) : base(message) { }
    }

    public class InvokeMethodOptions { }

    /// <summary>A namespace such as \\.\root\wmi, kept as the folder STUB_ROOT/root/wmi.</summary>
    public class ManagementScope
    {
        internal readonly string Folder;

        public ManagementScope(string path)
        {
            string name = path.StartsWith(@"\\.\") ? path.Substring(4) : path;
            Folder = Path.Combine(Environment.GetEnvironmentVariable("STUB_ROOT") ?? ".", name.ToLowerInvariant().Replace('\\', '/'));
        }

        private static readonly Regex select = new Regex(@"^\s*SELECT\s+\*\s+FROM\s+(\w+)(?:\s+WHERE\s+(\w+)\s*=\s*""?([^""]*)""?)?\s*$", RegexOptions.IgnoreCase);

        /// <summary>SELECT * FROM Class [WHERE Property=value]: the class, property and value groups.</summary>
        internal static Match Parse(string query)
        {
            Match match = select.Match(query);
            if (!match.Success)
                throw new ManagementException("Invalid query: " + query);
            return match;
        }
    }

    public class WqlObjectQuery
    {
        public WqlObjectQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; private set; }
    }

    public class WqlEventQuery
    {
        public WqlEventQuery(string queryString) { QueryString = queryString; }
        public string QueryString { get; private set; }
    }

    public class ManagementObjectSearcher
    {
        private readonly ManagementScope scope;
        private readonly string query;

        public ManagementObjectSearcher(string scope, string queryString)
        {
            this.scope = new ManagementScope(scope);
            query = queryString;
        }

        public ManagementObjectSearcher(WqlObjectQuery query) : this(@"root\cimv2", query.QueryString) { }

        /// <summary>The instances of the class in the order of their folder names, compared as text.</summary>
        public ManagementObjectCollection Get()
        {
            Match match = ManagementScope.Parse(query);
            string classFolder = Path.Combine(scope.Folder, match.Groups[1].Value);
            List<ManagementObject> found = new List<ManagementObject>();
            if (Directory.Exists(classFolder))
                foreach (string folder in Directory.GetDirectories(classFolder).OrderBy(f => f, StringComparer.Ordinal))
                {
                    ManagementObject mo = new ManagementObject(folder);
                    if (!match.Groups[2].Success || mo.Text(match.Groups[2].Value) == match.Groups[3].Value)
                        found.Add(mo);
                }
            return new ManagementObjectCollection(found);
        }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        private readonly List<ManagementObject> objects;

        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }

        public int Count { get { return objects.Count; } }

        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
    }

    public class ManagementBaseObject
    {
        protected readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        protected readonly HashSet<string> changed = new HashSet<string>();

        public object this[string propertyName]
        {
            // A property that the instance lacks reads as null in this stub, where
            // System.Management throws a ManagementException.
            get { object value; properties.TryGetValue(propertyName, out value); return value; }
            set { properties[propertyName] = value; changed.Add(propertyName); }
        }

        public object GetPropertyValue(string propertyName) { return this[propertyName]; }
    }

    /// <summary>
    /// An instance folder, read when it is found. IPAddress, IPSubnet and DefaultIPGateway are
    /// arrays, one element a line. The methods of Win32_NetworkAdapterConfiguration stand for
    /// Windows' network stack.
    /// </summary>
    public class ManagementObject : ManagementBaseObject
    {
        private static readonly string[] arrayProperties = { "IPAddress", "IPSubnet", "DefaultIPGateway" };
        private readonly string folder;

        internal ManagementObject(string folder)
        {
            this.folder = folder;
            foreach (string file in Directory.GetFiles(folder))
            {
                string name = Path.GetFileName(file);
                string text = File.ReadAllText(file).TrimEnd('\r', '\n');
                // Every value is kept as a string, or a string array for the three array
                // properties, whereas System.Management gives each property its CIM type, such as
                // UInt16 or Boolean.
                properties[name] = arrayProperties.Contains(name) ? text.Split('\n') : (object)text;
            }
        }

        internal string Text(string propertyName)
        {
            string[] array = this[propertyName] as string[];
            return array != null ? string.Join("\n", array) : Convert.ToString(this[propertyName], CultureInfo.InvariantCulture);
        }

        /// <summary>Writes the properties that were set into the instance's folder.</summary>
        public void Put()
        {
            foreach (string name in changed)
            {
                string path = Path.Combine(folder, name);
                if (this[name] == null)
                    File.Delete(path);
                else
                    File.WriteAllText(path, Text(name));
            }
            changed.Clear();
        }

        /// <summary>
        /// Returns an empty parameter object whatever the method name, where System.Management
        /// returns one that holds that method's in-parameters and throws for an unknown method.
        /// </summary>
        public ManagementBaseObject GetMethodParameters(string methodName) { return new ManagementBaseObject(); }

        /// <summary>
        /// The options argument is ignored here.
        /// </summary>
        public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
        {
            uint code = 0;
            if (methodName == "EnableDHCP")
                this["DHCPEnabled"] = "TRUE";
            else if (methodName == "EnableStatic")
            {
                string[] addresses = (string[])inParameters["IPAddress"];
                string[] masks = (string[])inParameters["SubnetMask"];
                if (!addresses.All(IsDottedIPv4))
                    code = 70;
                else if (!masks.All(IsDottedIPv4))
                    code = 66;
                else
                {
                    this["IPAddress"] = addresses;
                    this["IPSubnet"] = masks;
                    this["DHCPEnabled"] = "FALSE";
                }
            }
            else if (methodName == "SetGateways")
            {
                string[] gateways = (string[])inParameters["DefaultIPGateway"];
                if (gateways.All(IsDottedIPv4))
                    this["DefaultIPGateway"] = gateways;
                else
                    code = 71;
            }
            else if (methodName == "RenewDHCPLease")
            {
                if (Convert.ToBoolean(this["DHCPEnabled"]))
                    this["DHCPLeaseObtained"] = DateTime.Now.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + "+000";
                else
                    code = 100;
            }
            else
                throw new ManagementException("Method not found: " + methodName);
            Put();
            ManagementBaseObject result = new ManagementBaseObject();
            result["ReturnValue"] = code;
            return result;
        }

        private static bool IsDottedIPv4(string text)
        {
            string[] parts = (text ?? "").Split('.');
            int part;
            return parts.Length == 4 && parts.All(p => p.Length > 0 && p.Length <= 3 && p.All(char.IsDigit) && int.TryParse(p, out part) && part <= 255);
        }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    /// <summary>
    /// Carries no NewEvent, unlike System.Management's EventArrivedEventArgs, whose NewEvent holds
    /// the event that arrived.
    /// </summary>
    public class EventArrivedEventArgs : EventArgs { }

    /// <summary>
    /// After Start and until Stop, looks every 100 ms into STUB_ROOT/<namespace>/<EventClass>/: each
    /// file that appears there is one event, removed and raised once.
    /// </summary>
    public class ManagementEventWatcher
    {
        private readonly string folder;
        private volatile bool stopped;

        public event EventArrivedEventHandler EventArrived;

        public ManagementEventWatcher(ManagementScope scope, WqlEventQuery query)
        {
            folder = Path.Combine(scope.Folder, ManagementScope.Parse(query.QueryString).Groups[1].Value);
        }

        public void Start()
        {
            Thread watcher = new Thread(() =>
            {
                while (!stopped)
                {
                    Thread.Sleep(100);
                    if (stopped || !Directory.Exists(folder))
                        continue;
                    foreach (string file in Directory.GetFiles(folder).OrderBy(f => f, StringComparer.Ordinal))
                    {
                        File.Delete(file);
                        EventArrived?.Invoke(this, new EventArrivedEventArgs());
                    }
                }
            });
            watcher.IsBackground = true;
            watcher.Start();
        }

        /// <summary>
        /// Only sets a flag that the polling thread checks and never clears, so a Start after Stop
        /// raises nothing, unlike System.Management's watcher, which can be started again.
        /// </summary>
        public void Stop() { stopped = true; }
    }
}
