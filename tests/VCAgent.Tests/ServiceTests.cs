/*
 * Drives the agent end to end through Agent: each test edits the machine copy, starts the service,
 * then polls State, Data, adapter properties and the event log. ServiceTests covers start-up,
 * static and DHCP configuration, host commands, SIGTERM and installation. StartWithoutDriverTests
 * removes the driver class, and SingleInstanceTests runs Main inside the test process while the
 * test holds the single-instance mutex. Each Agent sits in a using block, so its process is killed
 * and its folder removed even when an assertion fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace VCAgent.Tests
{
    public class ServiceTests
    {
        // VCAStates codes as the card reads them.
        const string OS_READY = "1", NET_DEV_READY = "2", NET_DEV_NO_IP = "3", DHCP_IN_PROGRESS = "4";

        [Fact]
        public void StartReportsOsReadyAndStartsWatcherAndStateManager()
        {
            using (Agent agent = new Agent())
            {
                // No adapter, so StateManager leaves OnStart's state alone; no readable configuration.
                agent.Delete("root/cimv2/Win32_NetworkAdapter");
                // The line has no '=', so IndexOf gives -1 and ParseNetConfigFile returns false.
                agent.Write(Agent.NetConfig, "ip 172.31.1.1\n");
                agent.Start();
                // Only this check polls; the next ones read the log and State once, right after
                // it.
                Assert.True(agent.Logged("StateManager started"), agent.EventLog);
                Assert.Contains("VCAgent command watcher started", agent.EventLog);
                Assert.Equal(OS_READY, agent.Read(Agent.State));
                Assert.True(agent.Logged("Cannot parse network configuration file."), agent.EventLog);
            }
        }

        [Fact]
        public void StartStopsWhenTheCardRefusesItsState()
        {
            using (Agent agent = new Agent())
            {
                // With the VCAgent class gone the State write fails, and VCAgentSetCardState logs
                // the error and returns false.
                agent.Delete("root/wmi/VCAgent");
                agent.Start();
                Assert.True(agent.Logged("Cannot set card state " + OS_READY), agent.EventLog);
                // A missing message can't be polled for, so the test waits a second before
                // asserting it never appeared.
                Thread.Sleep(1000);
                Assert.DoesNotContain("StateManager started", agent.EventLog);
            }
        }

        [Fact]
        public void StaticConfigurationIsAppliedToTheVcaAdapterAndReported()
        {
            using (Agent agent = new Agent())
            {
                // An adapter with the same description but without the VNET GUID is passed over.
                agent.Write("root/cimv2/Win32_NetworkAdapter/00/Description", agent.Read("root/cimv2/Win32_NetworkAdapter/0/Description"));
                // This adapter differs only in PNPDeviceID, MAC and InterfaceIndex 11, and its
                // configuration instance 00 is tied to it by that index.
                agent.Write("root/cimv2/Win32_NetworkAdapter/00/PNPDeviceID", @"PCI\VEN_8086\0001");
                agent.Write("root/cimv2/Win32_NetworkAdapter/00/MACAddress", "02:00:00:00:00:0B");
                agent.Write("root/cimv2/Win32_NetworkAdapter/00/InterfaceIndex", "11");
                agent.Write("root/cimv2/Win32_NetworkAdapterConfiguration/00/InterfaceIndex", "11");
                agent.Start();
                Assert.True(agent.Reads(Agent.AdapterConfig + "IPAddress", "172.31.1.1"));
                Assert.Equal("255.255.255.0", agent.Read(Agent.AdapterConfig + "IPSubnet"));
                // Null proves instance 00 received no address.
                Assert.Null(agent.Read("root/cimv2/Win32_NetworkAdapterConfiguration/00/IPAddress"));
                // These addresses come from the copied machine files, since the test leaves
                // NetConfig as copied.
                Assert.True(agent.Logged("gateway = 172.31.1.254"), agent.EventLog);
                Assert.Contains("static network connection established", agent.EventLog);
                Assert.True(agent.Reads(Agent.State, NET_DEV_READY));
            }
        }

        [Fact]
        public void DhcpIsEnabledAndStatesFollowTheAddressAndLease()
        {
            using (Agent agent = new Agent())
            {
                // ParseNetConfigFile stores "dhcp" as the ip value.
                agent.Write(Agent.NetConfig, "ip=dhcp\n");
                agent.Start();
                Assert.True(agent.Reads(Agent.AdapterConfig + "DHCPEnabled", "TRUE"));
                Assert.True(agent.Logged("dynamic network connection established"), agent.EventLog);
                Assert.True(agent.Reads(Agent.State, NET_DEV_NO_IP));
                // Giving the adapter an address moves the state from NET_DEV_NO_IP on to
                // DHCP_IN_PROGRESS.
                agent.Write(Agent.AdapterConfig + "IPAddress", "172.31.1.9");
                Assert.True(agent.Reads(Agent.State, DHCP_IN_PROGRESS));
                agent.Fire(4);
                Assert.True(agent.Reads(Agent.Data, "DHCP lease renewed"));
                Assert.True(agent.Reads(Agent.State, NET_DEV_READY));
            }
        }

        [Fact]
        public void HostCommandsAreAnswered()
        {
            using (Agent agent = new Agent())
            {
                agent.Start();
                // Waiting for NET_DEV_READY ensures network setup is finished before the first
                // command is fired.
                Assert.True(agent.Reads(Agent.State, NET_DEV_READY));
                agent.Fire(1);
                // VCAgentReadTemp writes InstanceName, a space, degrees with one decimal and " C";
                // Read trims the final newline.
                Assert.True(agent.Reads(Agent.Data, @"ACPI\ThermalZone\TZ00_0 50.1 C"));
                agent.Fire(2);
                Assert.True(agent.Reads(Agent.Data, "172.31.1.1\n02:00:AC:1F:01:01"));
                agent.Fire(3);
                // Only the prefix is checked; Read returns null until Data exists, hence the ??
                // "".
                Assert.True(Agent.WaitFor(() => (agent.Read(Agent.Data) ?? "").StartsWith("IPv4 Statistics")));
                Assert.Contains("InReceives", agent.Read(Agent.Data));
                agent.Fire(4);
                // With the copied static configuration, command 4 answers the failure text rather
                // than the renewal seen in the DHCP test.
                Assert.True(agent.Reads(Agent.Data, "Couldn't renew DHCP lease"));
                agent.Fire(5);
                Assert.True(agent.Reads(Agent.Data, "VM MAC address not available. VM not running."));
                agent.Fire(6);
                Assert.True(agent.Reads(Agent.Data, "OS Shutdown requested by user"));
                agent.Fire(7);
                Assert.True(agent.Reads(Agent.Data, "OS Reboot requested by user"));
                // Comparing the whole file checks that shutdown and reboot each ran once and in
                // that order.
                Assert.True(Agent.WaitFor(() => File.Exists(Path.Combine(agent.Machine, "shutdown.log")) &&
                    File.ReadAllText(Path.Combine(agent.Machine, "shutdown.log")) == "SHUTDOWN.EXE /s /t 0\nSHUTDOWN.EXE /r /t 0\n"));
                agent.Fire(99);
                Assert.True(agent.Logged("Unknown command: 99"), agent.EventLog);
            }
        }

        [Fact]
        public void SigtermStopsTheThreadsAndTheProcess()
        {
            using (Agent agent = new Agent())
            {
                agent.Start();
                // The stop message from SetupNetworkAdapter is awaited so SIGTERM arrives after
                // that thread has finished.
                Assert.True(agent.Logged("SetupNetworkAdapter stop working"), agent.EventLog);
                Assert.True(agent.Stop());
                Assert.Contains("StateManager stop working", agent.EventLog);
            }
        }

        [Fact]
        public void InstallUtilRunsTheInstallerForTheService()
        {
            // installutil takes an argument that starts with / for an option, so it is given the name.
            Process install = Process.Start(new ProcessStartInfo("mono", "/usr/lib/mono/4.5/installutil.exe VCAgent.exe")
            {
                WorkingDirectory = Path.GetDirectoryName(Agent.Exe),
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            // Output is read to the end before WaitForExit, so a full pipe buffer cannot block
            // both processes.
            string output = install.StandardOutput.ReadToEnd();
            install.WaitForExit();
            Assert.True(install.ExitCode == 0, output);
            Assert.Contains("OnCommitted", output);
            // Single() requires exactly one ServiceInstaller, and its name must match the
            // service's own ServiceName.
            ServiceInstaller installer = new ProjectInstaller().Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal(new global::VCAgent.VCAgent().ServiceName, installer.ServiceName);
        }
    }

    public class StartWithoutDriverTests
    {
        [Fact]
        public void WithoutTheDriverNothingStarts()
        {
            using (Agent agent = new Agent())
            {
                agent.Delete("root/wmi/VCA");
                agent.Start();
                Assert.True(agent.Logged("Driver not loaded.", 60), agent.EventLog);
                Assert.DoesNotContain("StateManager", agent.EventLog);
                // Null means State was never written during start-up.
                Assert.Null(agent.Read(Agent.State));
            }
        }
    }

    public class SingleInstanceTests
    {
        [Fact]
        public void MainReturnsWhileAnotherInstanceHoldsTheMutex()
        {
            // Main runs inside this process, so the event log folder is set in this process's own
            // environment.
            string log = Path.Combine(Path.GetTempPath(), "vcagent-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + log);
            bool createdNew;
            // Holding the mutex named Defines.VCA_AGENT_GUID while the entry point runs leaves
            // Main facing a mutex already owned.
            using (new Mutex(true, Defines.VCA_AGENT_GUID, out createdNew))
                typeof(global::VCAgent.VCAgent).Assembly.EntryPoint.Invoke(null, null);
            // Single() requires the run to have produced exactly one Application log file.
            Assert.Contains("Can't open two instances of same service", File.ReadAllText(Directory.GetFiles(Path.Combine(log, "Application")).Single()));
            Directory.Delete(log, true);
        }
    }
}
