/*
 * Holds shared constants: two GUID strings, the name the running assembly reports, and a failure
 * code of -1.
 */
using System.Reflection;

namespace VCAgent
{
    public class Defines
    {
        public static readonly string VCA_AGENT_GUID = "{4388B4A3-D25D-45F7-8AB5-28E85531D667}";
        public static readonly string VCA_VNET_GUID = "{6FBCF49F-8ECC-47D1-985D-BAE3BAC6B9DC}";

        /// <summary>
        /// Read once at type initialization from the executing assembly, so it always matches the
        /// built assembly's name; the code uses it as the event log source.
        /// </summary>
        public static readonly string programName = Assembly.GetExecutingAssembly().GetName().Name;

        public static readonly int INTERNAL_FAILURE = -1;
    }
}
