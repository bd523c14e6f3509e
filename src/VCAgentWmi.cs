using System;
using System.Diagnostics;
using System.Globalization;
using System.Management;

namespace VCAgent
{
    /// <summary>
    /// The agent's channel to the card driver: the single instance of a root\WMI class whose Cmd
    /// property the host writes, and whose State and Data properties the agent writes back.
    /// </summary>
    class VCAgentWmi
    {
        private readonly string className;

        public VCAgentWmi(string className)
        {
            this.className = className;
        }

        private ManagementObject GetInstance()
        {
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM " + className);
            foreach (ManagementObject mo in searcher.Get())
                return mo;
            throw new ManagementException("No instance of " + className);
        }

        private void SetProperty(string name, object value)
        {
            ManagementObject mo = GetInstance();
            mo[name] = value;
            mo.Put();
        }

        public ushort Cmd
        {
            get { return Convert.ToUInt16(GetInstance()["Cmd"]); }
        }

        public string Data
        {
            set { SetProperty("Data", value); }
        }

        public ushort State
        {
            set { SetProperty("State", value); }
        }

        public bool VCAgentSetCardState(ushort state)
        {
            try
            {
                State = state;
            }
            catch (ManagementException e)
            {
                EventLog.WriteEntry(Defines.programName, "Cannot set card state " + state + ": " + e.Message, EventLogEntryType.Error);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes one line a thermal zone into Data: its InstanceName and degrees Celsius, from
        /// CurrentTemperature in tenths of a kelvin.
        /// </summary>
        public void VCAgentReadTemp()
        {
            string temps = "";
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(@"root\WMI", "SELECT * FROM MSAcpi_ThermalZoneTemperature");
            foreach (ManagementObject mo in searcher.Get())
            {
                double celsius = Convert.ToDouble(mo["CurrentTemperature"], CultureInfo.InvariantCulture) / 10 - 273.15;
                temps += mo["InstanceName"] + " " + celsius.ToString("F1", CultureInfo.InvariantCulture) + " C\n";
            }
            Data = temps;
        }
    }
}
