/*
 * Starts the process as a Windows service and ensures a single instance by creating a named mutex
 * keyed on the agent GUID. A second copy logs an error and exits without starting the service.
 */
using System.ServiceProcess;
using System.Diagnostics;
using System.Threading;

namespace VCAgent
{
    static class Program
    {
        static void Main()
        {
            bool createdNew = false;
            // The mutex stays open while ServiceBase.Run blocks until the service stops, so the
            // name stays taken for the whole service lifetime.
            using (Mutex mutex = new Mutex(true, Defines.VCA_AGENT_GUID, out createdNew))
            {
                if (!createdNew)
                {
                    EventLog.WriteEntry(Defines.programName, "Can't open two instances of same service", EventLogEntryType.Error);
                    return;
                }
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                    new VCAgent ()
                };

                ServiceBase.Run(ServicesToRun);
            }

        }
    }
}
