using System;

namespace VCAgent
{
    /// <summary>
    /// Card states the agent reports to the driver through VCAgentWmi.State; each code is distinct.
    /// </summary>
    class VCAStates
    {
        public readonly UInt16 VCA_OS_READY = 1;
        public readonly UInt16 VCA_NET_DEV_READY = 2;
        public readonly UInt16 VCA_NET_DEV_NO_IP = 3;
        public readonly UInt16 VCA_DHCP_IN_PROGRESS = 4;
        public readonly UInt16 VCA_DHCP_DONE = 5;
        public readonly UInt16 VCA_DHCP_ERROR = 6;
    }
}
