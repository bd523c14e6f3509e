/*
 * Defines 16-bit command codes, numbered consecutively from 0 (no command) to 7, as read-only
 * instance fields.
 */
using System;

namespace VCAgent
{
    class VCAgentCmd
    {
        public readonly UInt16 VCA_NO_COMMAND = 0;
        public readonly UInt16 VCA_AGENT_SENSORS = 1;
        public readonly UInt16 VCA_AGENT_IP = 2;
        public readonly UInt16 VCA_AGENT_IP_STATS = 3;
        public readonly UInt16 VCA_AGENT_RENEW = 4;
        public readonly UInt16 VCA_AGENT_VM_MAC = 5;
        public readonly UInt16 VCA_AGENT_OS_SHUTDOWN = 6;
        public readonly UInt16 VCA_AGENT_OS_REBOOT = 7;
        /// <summary>
        /// Equals the count of the codes 0 through 7, so any code below it falls in the defined
        /// range.
        /// </summary>
        public readonly UInt16 VCA_AGENT_CMD_SIZE = 8;
    }
}
