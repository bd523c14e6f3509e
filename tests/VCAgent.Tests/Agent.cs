/*
 * Runs the agent executable as its own mono-service process on a private temporary directory, and
 * gives tests helpers to change and inspect that directory. The constructor copies every file
 * under stubs/machine into Root/machine. Start then launches the process with STUB_ROOT pointing
 * at that copy, the event log sent to Root/log and stubs put first on PATH. Reads and Logged poll
 * through WaitFor, and Dispose kills a process that is still running before deleting Root.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace VCAgent.Tests
{
    /// <summary>
    /// VCAgent.exe under mono-service, as the README starts it, on a fresh copy of stubs/machine.
    /// The test acts as the host through the files of that copy.
    /// </summary>
    sealed class Agent : IDisposable
    {
        /// <summary>
        /// Paths are relative to Machine and laid out as namespace/class/instance/property;
        /// AdapterConfig ends in a slash so a property name can be appended to it.
        /// </summary>
        public const string State = "root/wmi/VCAgent/0/State";
        public const string Data = "root/wmi/VCAgent/0/Data";
        public const string NetConfig = "root/wmi/VCAgentNetConfig/0/Data";
        public const string AdapterConfig = "root/cimv2/Win32_NetworkAdapterConfiguration/0/";

        public static readonly string Stubs = FindStubs();
        public static readonly string Exe = typeof(global::VCAgent.VCAgent).Assembly.Location;

        /// <summary>
        /// A new GUID in "N" format gives each Agent its own folder, so two agents never share
        /// machine files, logs or lock.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "vcagent-" + Guid.NewGuid().ToString("N"));
        public string Machine { get { return Path.Combine(Root, "machine"); } }
        public string LogFolder { get { return Path.Combine(Root, "log"); } }
        private Process process;

        public Agent()
        {
            // Each file's relative path is its full path minus the stubs/machine prefix and one
            // separator, so .../stubs/machine/root/wmi/VCA/x is rewritten as root/wmi/VCA/x.
            foreach (string file in Directory.GetFiles(Path.Combine(Stubs, "machine"), "*", SearchOption.AllDirectories))
                Write(file.Substring(Path.Combine(Stubs, "machine").Length + 1), File.ReadAllText(file));
        }

        private static string FindStubs()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            // BaseDirectory ends in a slash, and GetDirectoryName of "a/b/" is "a/b", so the slash
            // is trimmed first to make each pass climb one level; past the filesystem root the
            // path calls throw.
            while (!Directory.Exists(Path.Combine(dir, "stubs", "machine")))
                dir = Path.GetDirectoryName(dir.TrimEnd('/'));
            return Path.Combine(dir, "stubs");
        }

        public void Write(string path, string text)
        {
            string full = Path.Combine(Machine, path);
            // Missing parent folders are created, so a new class or instance such as "00" can be
            // written in one call.
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        public void Delete(string path)
        {
            // Deletes recursively, so the path must name a folder such as a whole class, not a
            // property file.
            Directory.Delete(Path.Combine(Machine, path), true);
        }

        public string Read(string path)
        {
            string full = Path.Combine(Machine, path);
            // Null marks a property that was never written; trailing newlines are dropped so a
            // written "2\n" compares equal to "2".
            return File.Exists(full) ? File.ReadAllText(full).TrimEnd('\n') : null;
        }

        public string EventLog
        {
            get
            {
                string dir = Path.Combine(LogFolder, "Application");
                // Returns an empty string until the first log file exists, so Contains checks
                // simply fail and keep polling.
                return Directory.Exists(dir) ? string.Join("\n", Directory.GetFiles(dir).Select(File.ReadAllText)) : "";
            }
        }

        /// <summary>
        /// The condition is checked before the clock, so a condition already true returns at once;
        /// otherwise it retries every 100 ms, about 150 times for the default 15 s.
        /// </summary>
        public static bool WaitFor(Func<bool> condition, int seconds = 15)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.Elapsed.TotalSeconds > seconds)
                    return false;
                Thread.Sleep(100);
            }
            return true;
        }

        public bool Logged(string text, int seconds = 15)
        {
            return WaitFor(() => EventLog.Contains(text), seconds);
        }

        public bool Reads(string path, string text)
        {
            return WaitFor(() => Read(path) == text);
        }

        public Agent Start()
        {
            // The lock file is placed in Root, so agents started by different tests don't contend
            // for one lock.
            ProcessStartInfo start = new ProcessStartInfo("mono-service", "--no-daemon -l:" + Path.Combine(Root, "lock") + " " + Exe);
            start.UseShellExecute = false;
            start.EnvironmentVariables["STUB_ROOT"] = Machine;
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + LogFolder;
            // Executables in stubs are found before system ones of the same name.
            start.EnvironmentVariables["PATH"] = Stubs + ":" + Environment.GetEnvironmentVariable("PATH");
            process = Process.Start(start);
            return this;
        }

        /// <summary>Writes the command code, then fires MICEVENT_RequestVCAgent.</summary>
        public void Fire(int command)
        {
            // Cmd is written first, so it is already in place when the event file appears.
            Write("root/wmi/VCAgent/0/Cmd", command.ToString());
            // A fresh file name for each event means repeated Fire calls with the same code each
            // add a new file.
            Write("root/wmi/MICEVENT_RequestVCAgent/" + Guid.NewGuid().ToString("N"), "");
        }

        /// <summary>Sends SIGTERM; true when the process has exited.</summary>
        public bool Stop()
        {
            // Waiting for kill ensures the signal was sent before the up-to-15-second wait for the
            // agent to exit.
            Process.Start("kill", "-TERM " + process.Id).WaitForExit();
            return process.WaitForExit(15000);
        }

        public void Dispose()
        {
            // Stop may already have ended the process; after Kill the wait lets it exit before
            // Root is removed.
            if (process != null && !process.HasExited)
            {
                process.Kill();
                process.WaitForExit();
            }
            Directory.Delete(Root, true);
        }
    }
}
