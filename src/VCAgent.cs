/*
 * Runs as a Windows service in a guest OS and talks to a driver through WMI. On start it waits for
 * the driver's VCA class in root\WMI and reports the OS as ready. It then subscribes to the
 * driver's request event and starts two threads: one applies the network settings from a
 * configuration file to the matching virtual adapter, and the other polls that adapter each second
 * and publishes a network state. All of them share the static interface_index chosen by
 * FindVcaAdapter. Host commands arrive as WMI events, and the handler writes its reply into the
 * wmi object's Data.
 */
#region // Includes
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Management;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
#endregion
namespace VCAgent
{
    /// <summary>
    /// All shared state is static because the event handler and both worker threads are static
    /// methods.
    /// </summary>
    public class VCAgent : ServiceBase
    {
        // Local Vars
        private static VCAStates states = new VCAStates();
        /// <summary>
        /// Carries the State, Cmd and Data values exchanged with the driver; StateManager and
        /// ParseVCAgentCmd both write its State.
        /// </summary>
        private static VCAgentWmi wmi = new VCAgentWmi("VCAgent");
        /// <summary>
        /// Holds the parsed network configuration; its netConfigData fields ip, subnet and gateway
        /// drive SetupNetworkAdapter.
        /// </summary>
        private static VCAgentNetConfigWmi wmi_net = new VCAgentNetConfigWmi("VCAgentNetConfig");
        /// <summary>
        /// Supplies the command codes that ParseVCAgentCmd compares against wmi.Cmd.
        /// </summary>
        private static VCAgentCmd cmd = new VCAgentCmd();

        private Thread state_manager_t;
        private Thread net_config_t;
        /// <summary>
        /// Kept static so that OnStop can stop the watcher created in HandleVCAgentEvent.
        /// </summary>
        private static ManagementEventWatcher eventWatcher;
        private IContainer components = null;

        /// <summary>
        /// Stays INTERNAL_FAILURE until FindVcaAdapter first matches an adapter. Nothing ever
        /// resets it, so a later lookup with no match keeps the previous index.
        /// </summary>
        private static int interface_index = Defines.INTERNAL_FAILURE;
        /// <summary>
        /// Cleared after the first multiple-adapter warning, so that warning is logged once per
        /// process even though FindVcaAdapter runs every second.
        /// </summary>
        private static bool multiple_adapter_warning = true;

        public VCAgent()
        {
            InitializeComponent();
        }

        /*
         Function checks whether driver is already loaded
         */
        static bool CheckIfDriverIsLoaded()
        {
            // (300 cycles * 100 ms) -> 30s timeout on driver loading should be enough
            int retry = 0;
            // The query returns instances only once the driver has published its VCA class; a
            // ManagementException before that is treated as not ready yet.
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM VCA");
            // retry runs from 0 to 300 inclusive, which gives 301 attempts 100 ms apart, about
            // 30.1 seconds before giving up.
            while(retry <= 300)
            {
                try
                {
                    if (searcher.Get().Count > 0)
                        return true;
                }
                catch (ManagementException)
                {
                }
                Thread.Sleep(100);
                retry += 1;
            }
            return false;
        }

        /*
         Setup network adapter based on network configuration file
         */
        static void SetupNetworkAdapter()
        {
            EventLog.WriteEntry(Defines.programName, "SetupNetworkAdapter started", EventLogEntryType.Information);

            bool net_adapter_not_configured = true;
            // The loop ends only after one of the branches below configures the adapter. Any
            // exception, including an unparsable configuration file, is logged and leaves the
            // method for good.
            while (net_adapter_not_configured)
            {
                try
                {
                    // The configuration file is reread on every pass, so edits made while waiting
                    // for the adapter are picked up.
                    bool ret = wmi_net.ParseNetConfigFile();
                    if (!ret)
                        throw new Exception("Cannot parse network configuration file.");
                    // Wait till network adapter is ready
                    ret = FindVcaAdapter();
                    // continue jumps straight back to parsing and skips the one-second sleep at
                    // the end of the loop.
                    if (!ret)
                        continue;
                    if (interface_index == Defines.INTERNAL_FAILURE)
                        continue;
                    WqlObjectQuery query = new WqlObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE InterfaceIndex=" + interface_index);
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                    ManagementObjectCollection moc = searcher.Get();
                    if (moc.Count == 0)
                        continue;
                    // VCA internal network found. Check if it is enabled and correctly configured
                    foreach (ManagementObject mo in searcher.Get())
                    {
                        // An ip value of "dhcp" switches the adapter to dynamic addressing; any
                        // other non-empty value is used as a static address.
                        if (wmi_net.netConfigData.ip == "dhcp")
                        {
                            ManagementBaseObject ret_obj = mo.InvokeMethod("EnableDHCP", null, null);
                            uint ret_code = (uint)ret_obj["ReturnValue"];
                            if (ret_code != 0)
                                throw new ManagementException("Error when enabling DHCP for network adapter, return code: " + ret_code);
                            EventLog.WriteEntry(Defines.programName, "dynamic network connection established", EventLogEntryType.Information);
                            net_adapter_not_configured = false;
                            break;
                        }
                        else if (wmi_net.netConfigData.ip != "")
                        {
                            // Holds the last EnableStatic return code. The loop below tries up to
                            // 60 times, one second apart (roughly a minute), and stops at the
                            // first 0.
                            uint ret_code = 1;
                            // By default system requires 30s to apply new ip settings. Wait before retry.
                            for(int i=0; i<60;i++)
                            {
                                ManagementBaseObject inParams = mo.GetMethodParameters("EnableStatic");
                                // EnableStatic takes arrays, so the single address and mask are
                                // wrapped in one-element arrays.
                                inParams["IPAddress"] = new string[] { wmi_net.netConfigData.ip };
                                inParams["SubnetMask"] = new string[] { wmi_net.netConfigData.subnet };
                                ManagementBaseObject ret_obj = mo.InvokeMethod("EnableStatic", inParams, null);
                                ret_code = (uint)ret_obj["ReturnValue"];
                                if (ret_code != 0)
                                {
                                    EventLog.WriteEntry(Defines.programName, "Error initializing IP address for network adapter, return code: " + ret_code.ToString() +
                                                                             " Try: " + i + " by 60");
                                    Thread.Sleep(1000);
                                }
                                else
                                    break;
                            }

                            // A non-zero code here means all 60 attempts failed; the exception
                            // ends the thread through the catch below.
                            if (ret_code != 0)
                                throw new ManagementException("Error initializing IP address for network adapter, return code: " + ret_code);
                            // The gateway is set only when the file supplies one; an empty gateway
                            // leaves the adapter's gateways untouched.
                            if (wmi_net.netConfigData.gateway != "")
                            {
                                ManagementBaseObject gwParams = mo.GetMethodParameters("SetGateways");
                                gwParams["DefaultIPGateway"] = new string[] { wmi_net.netConfigData.gateway };
                                ret_code = (uint)mo.InvokeMethod("SetGateways", gwParams, null)["ReturnValue"];
                                if (ret_code != 0)
                                    throw new ManagementException("Error setting gateway for network adapter, return code: " + ret_code);
                            }
                            EventLog.WriteEntry(Defines.programName, "static network connection established", EventLogEntryType.Information);
                            net_adapter_not_configured = false;
                            break;
                        }
                    }
                    // Reached when no branch matched, for example with an empty ip value. The loop
                    // then keeps polling once a second and never finishes.
                    Thread.Sleep(1000);
                }
                catch (Exception e)
                {
                    EventLog.WriteEntry(Defines.programName, "Exception in SetupNetworkAdapter: " + e.Message, EventLogEntryType.Error);
                    EventLog.WriteEntry(Defines.programName, "Exception in SetupNetworkAdapter (StackTrace): " + e.StackTrace, EventLogEntryType.Error);
                    // Returning ends the thread, so the adapter is not configured again until the
                    // service is started again.
                    return;
                }
            }
            // These values are logged only after a successful configuration, because every failure
            // path returns above.
            EventLog.WriteEntry(Defines.programName, "ip = " + wmi_net.netConfigData.ip, EventLogEntryType.Information);
            EventLog.WriteEntry(Defines.programName, "subnet = " + wmi_net.netConfigData.subnet, EventLogEntryType.Information);
            EventLog.WriteEntry(Defines.programName, "gateway = " + wmi_net.netConfigData.gateway, EventLogEntryType.Information);
            EventLog.WriteEntry(Defines.programName, "SetupNetworkAdapter stop working", EventLogEntryType.Information);
        }

        static bool FindVcaAdapter()
        {
            int net_drivers_found = 0;
            try
            {
                WqlObjectQuery query = new WqlObjectQuery("SELECT * FROM Win32_NetworkAdapter WHERE Description=\"Intel(R) VCA Network Over PCIe (VOP) Device\"");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                ManagementObjectCollection moc = searcher.Get();
                // When no adapter has the expected description, the error is logged by the catch
                // and the method returns false.
                if (moc.Count == 0)
                    throw new Exception("Cannot find network adapter with description \"Intel(R) VCA Network Over PCIe (VOP) Device\"");
                // Not only Description is used, because more than one net adapter with the same description can be avaliable
                foreach (ManagementObject mo in moc)
                {
                    string PNPDeviceID = "";
                    if (mo["PNPDeviceID"] != null)
                    {
                        PNPDeviceID = mo.GetPropertyValue("PNPDeviceID").ToString();
                        if (string.IsNullOrEmpty(PNPDeviceID))
                            continue;
                    }
                    // An adapter counts only when its PNP device ID contains the VCA virtual
                    // network GUID and it has a MAC address. Each match overwrites
                    // interface_index, so with several matches the last one enumerated is used.
                    if (PNPDeviceID.Contains(Defines.VCA_VNET_GUID) && mo["MACAddress"] != null)
                    {
                        interface_index = Convert.ToInt32(mo.GetPropertyValue("InterfaceIndex"));
                        net_drivers_found += 1;
                    }
                }
                // The previous index also passes this check, so it throws only when no match has
                // been found at any point in this process.
                if (interface_index == Defines.INTERNAL_FAILURE)
                    throw new Exception("Doesn't have network adapter, please check if installation is proper");
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(Defines.programName, "Exception in FindVcaAdapter: " + e.Message, EventLogEntryType.Error);
                EventLog.WriteEntry(Defines.programName, "Exception in FindVcaAdapter (StackTrace): " + e.StackTrace, EventLogEntryType.Error);
                return false;
            }
            // Example: two matching adapters make net_drivers_found equal 2, which logs one
            // warning naming the last index; clearing the flag stops further warnings.
            if (net_drivers_found > 1 && multiple_adapter_warning)
            {
                EventLog.WriteEntry(Defines.programName, "Found " + net_drivers_found.ToString() + " another avaliable (with MAC address assigned) virtual network adapter. Used this one with InterfaceIndex=" + interface_index, EventLogEntryType.Warning);
                multiple_adapter_warning = false;
            }
            return true;
        }

        /*
         Function returns IP of avaliable virtual network adapter
         Return codes:
             - network adapter's IP address
         */
        static string GetAdapterIp()
        {
            string ip_address = "";
            try
            {
                // An empty string means no usable address; StateManager maps it to
                // VCA_NET_DEV_NO_IP.
                if (interface_index == Defines.INTERNAL_FAILURE)
                    return "";
                WqlObjectQuery query = new WqlObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE InterfaceIndex=" + interface_index);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                // With several configuration rows the last row decides. The first entry of its
                // IPAddress array is taken, or an empty string when that property is null.
                foreach (ManagementObject mo in searcher.Get())
                {
                    object IPAddress = mo.GetPropertyValue("IPAddress");
                    if (IPAddress != null)
                        ip_address = ((string[])IPAddress)[0];
                    else
                        ip_address = "";
                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(Defines.programName, "Exception in GetAdapterIp: " + e.Message, EventLogEntryType.Error);
                return "";
            }
            return ip_address;
        }

        /*
         Function returns MAC of avaliable virtual network adapter
             Return codes:
             - adapter_MAC - network adapter's MAC address
         */
        static string GetAdapterMac()
        {
            string mac_address = "";
            try
            {
                // The MAC comes from the configuration row for interface_index; an unset index and
                // a failed query both yield an empty string.
                if (interface_index == Defines.INTERNAL_FAILURE)
                    return "";
                WqlObjectQuery query = new WqlObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE InterfaceIndex=" + interface_index);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject mo in searcher.Get())
                {
                    if (mo["MACAddress"] != null)
                        mac_address = mo.GetPropertyValue("MACAddress").ToString();
                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(Defines.programName, "Exception in GetAdapterMac: " + e.Message, EventLogEntryType.Error);
                return "";
            }
            return mac_address;
        }

        /*
         Function sends DHCP request to avaliable virtual network adapter
             Return codes:
             -  0: The function was successful
             -  1: The function was successful, reboot required
             - INTERNAL_FAILURE: Adapter not found or WMI error
             - xx: For embedded codes refer to  https://msdn.microsoft.com/en-us/library/aa390391(v=vs.85).aspx
         */
        static int RenewDhcpLease()
        {
            try
            {
                // Refreshes interface_index first, so the renewal targets the adapter that matches
                // now rather than a value cached by the worker threads.
                bool ret = FindVcaAdapter();
                if (!ret)
                    return Defines.INTERNAL_FAILURE;
                if (interface_index == Defines.INTERNAL_FAILURE)
                    return Defines.INTERNAL_FAILURE;
                WqlObjectQuery query = new WqlObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE InterfaceIndex=" + interface_index);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                ManagementObjectCollection moc = searcher.Get();
                if (moc.Count == 0)
                    return Defines.INTERNAL_FAILURE;
                // Returns the WMI ReturnValue of the first configuration row; the final return is
                // reached only when this enumeration yields nothing.
                foreach (ManagementObject mo in searcher.Get())
                {
                    ManagementBaseObject outParams = mo.InvokeMethod("RenewDHCPLease", null, null);
                    // Convert.ToInt32 throws for values above int.MaxValue, and the catch turns
                    // that into INTERNAL_FAILURE.
                    return Convert.ToInt32((uint)outParams["ReturnValue"]);
                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(Defines.programName, "Exception in RenewDhcpLease: " + e.Message, EventLogEntryType.Error);
                return Defines.INTERNAL_FAILURE;
            }
            return Defines.INTERNAL_FAILURE;
        }

        /*
         Function checks if dynamic network is enabled for avaliable virtual network adapter
             Return codes:
             - 0 - not enabled
             - 1 - enabled
         */
        static bool IsDhcpEnabled()
        {
            bool dhcp_enabled = false;
            try
            {
                if (interface_index == Defines.INTERNAL_FAILURE)
                    return false;
                WqlObjectQuery query = new WqlObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE InterfaceIndex=" + interface_index);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject mo in searcher.Get())
                {
                    // Convert.ToBoolean gives false for a null DHCPEnabled; with several rows the
                    // last one wins.
                    dhcp_enabled = Convert.ToBoolean(mo["DHCPEnabled"]);
                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(Defines.programName, "Exception in IsDhcpEnabled: " + e.Message, EventLogEntryType.Error);
                return false;
            }
            return dhcp_enabled;
        }

        /*
         Function checks if lease for configuring IP via dynamic network was obtained
             Return codes:
             - 0 - not obtained
             - 1 - obtained
         */
        static bool IsDhcpLeaseObtained()
        {
            bool leaseObtained = false;
            try
            {
                if (interface_index == Defines.INTERNAL_FAILURE)
                    return false;
                WqlObjectQuery query = new WqlObjectQuery("SELECT * FROM Win32_NetworkAdapterConfiguration WHERE InterfaceIndex=" + interface_index);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                foreach (ManagementObject mo in searcher.Get())
                {
                    // A lease counts as obtained when DHCPLeaseObtained is present and its text is
                    // non-empty; the value itself is not parsed.
                    if (mo["DHCPLeaseObtained"] != null)
                    {
                        if (!string.IsNullOrEmpty(mo.GetPropertyValue("DHCPLeaseObtained").ToString()))
                            leaseObtained = true;
                    }
                }
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(Defines.programName, "Exception in IsDhcpLeaseObtained: " + e.Message, EventLogEntryType.Error);
                return false;
            }
            return leaseObtained;
        }

        /*
         Thread checks if network adapter for communication with host is avaliable. Sets state of VCA driver accordingly
         */
        static void StateManager()
        {
            string ip;
            bool dhcp_enabled = true;
            bool dhcp_lease_obtained = false;
            EventLog.WriteEntry(Defines.programName, "StateManager started", EventLogEntryType.Information);
            while (true)
            {
                try
                {
                    // Don't rely that FindVcaAdapter was executed before, because SetupNetworkAdapter thread could be slower
                    bool ret = FindVcaAdapter();
                    // When no adapter is found, the state last published stays in place.
                    if (ret)
                    {
                        ip = GetAdapterIp();
                        dhcp_enabled = IsDhcpEnabled();
                        dhcp_lease_obtained = IsDhcpLeaseObtained();
                        // The checks run in this order: no address gives NO_IP, static addressing
                        // with an address gives READY, DHCP without a lease gives IN_PROGRESS, and
                        // DHCP with a lease gives READY. Example: DHCP enabled with an address but
                        // an empty lease string gives VCA_DHCP_IN_PROGRESS.
                        if (ip == "")
                        {
                            wmi.State = states.VCA_NET_DEV_NO_IP;
                        }
                        else if (dhcp_enabled == false) // From this point check if network adapter is configured with IP
                        {
                            wmi.State = states.VCA_NET_DEV_READY;
                        }
                        else if (dhcp_lease_obtained == false) // dynamic network configuration case
                        {
                            wmi.State = states.VCA_DHCP_IN_PROGRESS;
                        }
                        else
                        {
                            wmi.State = states.VCA_NET_DEV_READY;
                        }
                    }
                }
                catch (Exception e)
                {
                    EventLog.WriteEntry(Defines.programName, "Exception in StateManager: " + e.Message, EventLogEntryType.Error);
                    EventLog.WriteEntry(Defines.programName, "Exception in StateManager (StackTrace): " + e.StackTrace, EventLogEntryType.Error);
                    // After an exception the thread waits 5 s plus the regular 1 s before polling
                    // again.
                    Thread.Sleep(5000);
                }
                Thread.Sleep(1000);
            }
        }

        /*
         Function handle command and prepares response
         */
        static void ParseVCAgentCmd()
        {
            try
            {
                if (wmi.Cmd == cmd.VCA_NO_COMMAND) // No Command (command was not written yet in Guest OS)
                {
                    return;
                }
                // wmi.Cmd is read a second time here, and this second read is what gets logged and
                // dispatched.
                ushort command = wmi.Cmd; // Read command number
                EventLog.WriteEntry(Defines.programName, "Get command = " + command, EventLogEntryType.Information);
                if (command == cmd.VCA_AGENT_SENSORS)
                {
                    // VCAgentReadTemp produces the sensor reply itself, so no Data is assigned
                    // here.
                    wmi.VCAgentReadTemp();
                }
                else if( command == cmd.VCA_AGENT_IP )
                {
                    // The reply is the IP, a newline, then the MAC; either part is empty when the
                    // adapter is unknown or its query fails.
                    wmi.Data = GetAdapterIp() + "\n" + GetAdapterMac();
                }
                else if (command == cmd.VCA_AGENT_IP_STATS)
                {
                    // Replies with the full NETSTAT output for IP statistics, or with an empty
                    // string if the program cannot be run.
                    wmi.Data = GetOutputFromShellCmd("NETSTAT.EXE", "-e -s -p IP");
                }
                else if (command == cmd.VCA_AGENT_RENEW)
                {
                    // Status 0 and 1 both count as renewed. Any other value, including
                    // INTERNAL_FAILURE, logs the code and sets VCA_DHCP_ERROR. StateManager can
                    // overwrite this State on its next pass.
                    int status = RenewDhcpLease();
                    string retStr;
                    if (status == 0)
                    {
                        retStr = "DHCP lease renewed";
                        wmi.State = states.VCA_DHCP_DONE;
                    }
                    else if (status == 1)
                    {
                        retStr = "DHCP lease renewed, but reboot required";
                        wmi.State = states.VCA_DHCP_DONE;
                    }
                    else
                    {
                        retStr = "Couldn't renew DHCP lease";
                        EventLog.WriteEntry(Defines.programName, "RenewDhcpLease return code: " + status, EventLogEntryType.Error);
                        wmi.State = states.VCA_DHCP_ERROR;
                    }
                    wmi.Data = retStr;
                }
                else if (command == cmd.VCA_AGENT_VM_MAC)
                {
                    wmi.Data = "VM MAC address not available. VM not running.";
                }
                else if (command == cmd.VCA_AGENT_OS_SHUTDOWN)
                {
                    wmi.Data = "OS Shutdown requested by user";
                    // Data is set before the shutdown command runs, so the reply is in place
                    // first; /t 0 starts the shutdown without delay.
                    GetOutputFromShellCmd("SHUTDOWN.EXE", "/s /t 0"); // Shutdown OS
                }
                else if (command == cmd.VCA_AGENT_OS_REBOOT)
                {
                    wmi.Data = "OS Reboot requested by user";
                    GetOutputFromShellCmd("SHUTDOWN.EXE", "/r /t 0"); // Reboot OS
                }
                else
                {
                    // Unknown commands leave Data unchanged and only log a warning.
                    EventLog.WriteEntry(Defines.programName, "Unknown command: " + command, EventLogEntryType.Warning);
                }
            }
            catch (ManagementException wmie)
            {
                // Only WMI exceptions are handled here; other exceptions propagate to
                // HandleVCAgentCmd, which logs a generic message.
                EventLog.WriteEntry(Defines.programName, "Exception in ParseVCAgentCmd: " + wmie.Message, EventLogEntryType.Error);
            }
        }

        /*
         Function executes program from shell command
             Return codes:
             - output: Command output in string format
         */
        static string GetOutputFromShellCmd(string executedProgram, string programParams)
        {
            string output = "";
            try
            {
                using (Process p = new Process())
                {
                    // UseShellExecute must be false for standard output redirection to work.
                    p.StartInfo.UseShellExecute = false;
                    p.StartInfo.RedirectStandardOutput = true;
                    p.StartInfo.FileName = executedProgram;
                    p.StartInfo.Arguments = programParams;
                    p.Start();
                    // Reading all output before WaitForExit keeps the child process from blocking
                    // on a full pipe buffer.
                    output = p.StandardOutput.ReadToEnd();
                    p.WaitForExit();
                    return output;
                }
            }
            catch (Exception e)
            {
                // On failure, the empty string set above is returned.
                EventLog.WriteEntry(Defines.programName, "Exception in GetOutputFromShellCmd: " + e.Message, EventLogEntryType.Error);
            }
            return output;
        }

        /*
        Function which waits for VCAgent events
        Return codes:
        - true: VCA command event registered
        - false: Cannot register VCA command event
        */
        public static bool HandleVCAgentEvent()
        {
            try
            {
                // we need to specify the scope of the WQL query to be \\.\root\wmi class for the event since we are listening to
                // a WMI event class in the root\wmi namespace. Since we want to execute the query locally, we are using the full stop(.)
                ManagementScope scope = new ManagementScope(@"\\.\root\wmi");
                WqlEventQuery query = new WqlEventQuery("SELECT * FROM MICEVENT_RequestVCAgent");
                // Every instance of the driver's request event triggers HandleVCAgentCmd. The
                // event payload is not read; the command comes from wmi.Cmd.
                eventWatcher = new ManagementEventWatcher(scope, query);
                //attach an event handler, which will trigger the second we get any event from the watcher
                eventWatcher.EventArrived += new EventArrivedEventHandler(HandleVCAgentCmd);
                //start listening for events
                eventWatcher.Start();
            }
            catch (Exception e)
            {
                EventLog.WriteEntry(Defines.programName, "Receive VCAgent Event Failed: " + e.Message, EventLogEntryType.Error);
                return false;
            }
            return true;
        }

        /*
         Function which handles VCAgent commands
        */
        private static void HandleVCAgentCmd(object sender, EventArrivedEventArgs e)
        {
            try
            {
                // Runs on the watcher's callback thread and can run at the same time as the two
                // worker threads that also write to wmi.
                ParseVCAgentCmd();
            }
            catch (Exception)
            {
                EventLog.WriteEntry(Defines.programName, "VCAgent command parsing failed", EventLogEntryType.Error);
            }
        }

        protected override void OnStart(string[] args)
        {
            bool retstatus = false;

            // Blocks OnStart for up to about 30 s while waiting for the driver to appear.
            retstatus = CheckIfDriverIsLoaded();
            if(retstatus == false)
            {
                EventLog.WriteEntry(Defines.programName, "Driver not loaded.", EventLogEntryType.Error);
                // Returning here leaves the service running with no watcher and no worker threads.
                return;
            }

            // The OS-ready state is reported before the watcher and the threads start; if
            // reporting fails, none of them is started.
            retstatus = wmi.VCAgentSetCardState(states.VCA_OS_READY);
            if ( retstatus == false )
                return;

            // A watcher failure is only logged, and the worker threads still start.
            retstatus = HandleVCAgentEvent();
            if (retstatus)
                EventLog.WriteEntry(Defines.programName, "VCAgent command watcher started", EventLogEntryType.Information);
            else
                EventLog.WriteEntry(Defines.programName, "VCAgent command watcher not started", EventLogEntryType.Error);

            // The empty loop after each Start spins until that thread is running, so OnStart
            // returns only after both threads exist.
            state_manager_t = new Thread(StateManager);
            state_manager_t.Start();
            while (!state_manager_t.IsAlive) ;

            // This thread ends on its own once configuration succeeds or fails, while the state
            // poller runs until it is aborted.
            net_config_t = new Thread(SetupNetworkAdapter);
            net_config_t.Start();
            while (!net_config_t.IsAlive) ;
        }

        protected override void OnStop()
        {
            // Stopping the watcher first ends event delivery before the worker threads are torn
            // down.
            if (eventWatcher != null)
                eventWatcher.Stop();
            if (net_config_t != null && net_config_t.IsAlive)
            {
                // Abort raises ThreadAbortException in the thread, and Join waits until it has
                // ended. The IsAlive check covers a setup thread that has already finished.
                net_config_t.Abort();
                net_config_t.Join();
            }
            if (state_manager_t != null && state_manager_t.IsAlive)
            {
                state_manager_t.Abort();
                state_manager_t.Join();
                // Only the poller logs its stop here, since it never ends by itself.
                EventLog.WriteEntry(Defines.programName, "StateManager stop working", EventLogEntryType.Information);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Uses the same service name that ProjectInstaller registers.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "VCAgent";
        }
    }
}
// EOF
