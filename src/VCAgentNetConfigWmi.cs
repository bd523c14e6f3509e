using System.Management;

namespace VCAgent
{
    /// <summary>
    /// Reads the network configuration file that the host wrote into the Data property of the
    /// single instance of a root\WMI class: a key=value a line, with the keys ip, subnet and gateway.
    /// </summary>
    class VCAgentNetConfigWmi
    {
        public class NetConfigData
        {
            public string ip = "";
            public string subnet = "";
            public string gateway = "";
        }

        public NetConfigData netConfigData = new NetConfigData();
        private readonly string className;

        public VCAgentNetConfigWmi(string className)
        {
            this.className = className;
        }

        /// <summary>
        /// Fills netConfigData; false when there is no configuration or a line isn't key=value.
        /// </summary>
        public bool ParseNetConfigFile()
        {
            string file = null;
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM " + className);
            foreach (ManagementObject mo in searcher.Get())
                file = (string)mo["Data"];
            if (string.IsNullOrEmpty(file))
                return false;
            NetConfigData data = new NetConfigData();
            foreach (string raw in file.Split('\n'))
            {
                string line = raw.Trim();
                if (line == "")
                    continue;
                int eq = line.IndexOf('=');
                if (eq <= 0)
                    return false;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();
                if (key == "ip")
                    data.ip = value;
                else if (key == "subnet")
                    data.subnet = value;
                else if (key == "gateway")
                    data.gateway = value;
            }
            netConfigData = data;
            return true;
        }
    }
}
