/*
 * Tests the built service end to end under Mono. Each test starts WSRanTrap.exe through
 * mono-service in a fresh temporary folder, with the event log sent into that folder, then polls
 * the log files for expected entries and their types. Run owns the folder and the process id, and
 * Dispose kills a live process before deleting everything. A separate test runs the installers by
 * reflection.
 */
using System;
using System.Collections;
using System.ComponentModel;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using System.Threading;
using Xunit;

namespace WSRanTrap.Tests
{
    // The built WSRanTrap.exe started as the README does, in a folder of its own that holds its event log.
    internal class Run : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// A GUID per run keeps runs from sharing a folder, lock file or log.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "wsrantrap-" + Guid.NewGuid());
        private readonly string pid;

        public Run(bool withFilesTxt)
        {
            Directory.CreateDirectory(Dir + "/log");
            File.Copy(Path.Combine(Bin, "WSRanTrap.exe"), Path.Combine(Dir, "WSRanTrap.exe"));
            File.WriteAllText(Dir + "/canary.txt", "canary text, not to be changed");
            // The second path is never created, so the tests can expect a warning about it while
            // the canary stays watched.
            if (withFilesTxt) File.WriteAllLines(Dir + "/files.txt", new[] { Dir + "/canary.txt", Dir + "/missing.txt" });
            // -l names the lock file, from which the process id is read below, and -d makes Dir
            // the working directory.
            var start = new ProcessStartInfo("mono-service", $"-l:{Dir}/lock -d:{Dir} WSRanTrap.exe") { UseShellExecute = false };
            // Mono then writes event log entries as files under Dir/log, which Entry reads.
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Dir + "/log";
            // Putting the stubs folder first on PATH makes commands the service launches resolve
            // there before system ones.
            start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs")) + ":" + start.EnvironmentVariables["PATH"];
            Process.Start(start).WaitForExit();
            Until(() => File.Exists(Dir + "/lock"));
            pid = File.ReadAllText(Dir + "/lock").Trim();
        }

        // Waits for the event log entry that holds text, and returns it whole.
        public string Entry(string text)
        {
            string entry = null;
            // Each poll rereads every .log file under the log folder, at any depth, and keeps the
            // first whose text contains the phrase; the assignment inside the lambda carries that
            // match out.
            Until(() => (entry = Directory.GetFiles(Dir + "/log", "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).FirstOrDefault(e => e.Contains(text))) != null);
            return entry;
        }

        public void Stop(string signal) => Process.Start("kill", signal + " " + pid).WaitForExit();

        /// <summary>
        /// Linux keeps /proc/&lt;pid&gt; while the process exists, so this turns false once it
        /// exits.
        /// </summary>
        public bool Running => Directory.Exists("/proc/" + pid);

        public static void Until(Func<bool> done)
        {
            // Polls up to 150 times, 100 ms apart (about 15 seconds), then asserts once more, so a
            // timeout fails the test instead of returning.
            for (int i = 0; i < 150 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        public void Dispose()
        {
            // A service left running by a failed test is killed before its folder is removed.
            if (Running) Stop("-KILL");
            Directory.Delete(Dir, true);
        }
    }

    public class StartAndStop
    {
        [Fact]
        public void StartsWithoutFilesTxtThenStopsOnSigterm()
        {
            using (var run = new Run(false))
            {
                // In EventLogEntryType, 4 is Information and 2 is Warning.
                Assert.Contains("EntryType: 4", run.Entry("WSRanTrap Starting ..."));
                Assert.Contains("EntryType: 2", run.Entry("files.txt not found"));
                run.Stop("-TERM");
                run.Entry("WSRanTrap Stoped");
                // The stop message can be logged before the process has actually exited.
                Run.Until(() => !run.Running);
            }
        }
    }

    public class Canary
    {
        // The first check warns of the listed file that is missing and takes the canary; a change or deletion then shuts down.
        [Theory]
        [InlineData(false, "Detected: {0} file changed - CHECK YOUSELF !!! ")]
        [InlineData(true, "Detekted: {0} missing")]
        public void MissingFileIsWarnedOfAndAChangedOrDeletedCanaryShutsDown(bool delete, string error)
        {
            using (var run = new Run(true))
            {
                string canary = run.Dir + "/canary.txt", record = run.Dir + "/ShutDown.log";
                Assert.Contains("EntryType: 2", run.Entry("ERROR : file " + run.Dir + "/missing.txt not found"));
                // delete picks whether the canary is removed or overwritten, and error is the
                // matching message, with {0} filled in with the canary path.
                if (delete) File.Delete(canary); else File.WriteAllText(canary, "encrypted by ransomware");
                // EntryType 1 is Error.
                Assert.Contains("EntryType: 1", run.Entry(string.Format(error, canary)));
                Assert.Contains("EntryType: 1", run.Entry("Posible ransomware attack shuting down os"));
                // ShutDown.log under Dir holds the shutdown command line written by the ShutDown
                // in the stubs folder.
                Run.Until(() => File.Exists(record) && File.ReadAllText(record).Contains("ShutDown /s /f /t 0"));
            }
        }
    }

    public class Install
    {
        // Mono's AssemblyInstaller holds no logic, so this runs the exe's installers as Mono's installutil does.
        [Fact]
        public void InstallutilFindsTheInstallerForTheService()
        {
            // Every Installer subclass marked RunInstaller(true) gets one instance, as installutil
            // would create.
            var installers = Assembly.LoadFrom(Path.Combine(Run.Bin, "WSRanTrap.exe")).GetTypes()
                .Where(t => t.IsSubclassOf(typeof(Installer)) && t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true)
                .Select(t => (Installer)Activator.CreateInstance(t)).ToList();
            // The same table goes to Install and then Uninstall, so Uninstall sees what Install
            // saved.
            var state = new Hashtable();
            installers.ForEach(i => i.Install(state));
            // Single fails unless exactly one ServiceInstaller exists across all installers.
            Assert.Equal("WSRanTrap", installers.SelectMany(i => i.Installers.OfType<ServiceInstaller>()).Single().ServiceName);
            installers.ForEach(i => i.Uninstall(state));
        }
    }
}
