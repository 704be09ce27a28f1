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
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "wsrantrap-" + Guid.NewGuid());
        public string Canary => Path.Combine(Dir, "canary.txt");
        public string Missing => Path.Combine(Dir, "missing.txt");
        private readonly string pid;

        public Run(bool withFilesTxt)
        {
            Directory.CreateDirectory(Dir + "/log");
            File.Copy(Path.Combine(Bin, "WSRanTrap.exe"), Path.Combine(Dir, "WSRanTrap.exe"));
            File.WriteAllText(Canary, "canary text, not to be changed");
            if (withFilesTxt) File.WriteAllLines(Path.Combine(Dir, "files.txt"), new[] { Canary, Missing });
            var start = new ProcessStartInfo("mono-service", $"-l:{Dir}/lock -d:{Dir} WSRanTrap.exe") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Dir + "/log";
            start.EnvironmentVariables["PATH"] = Path.GetFullPath(Path.Combine(Bin, "../../../../../stubs")) + ":" + start.EnvironmentVariables["PATH"];
            Process.Start(start).WaitForExit();
            Until(() => File.Exists(Dir + "/lock"));
            pid = File.ReadAllText(Dir + "/lock").Trim();
        }

        public string[] Entries() => Directory.GetFiles(Dir + "/log", "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();

        // Waits for the event log entry that holds text, and returns it whole.
        public string Entry(string text)
        {
            string entry = null;
            Until(() => (entry = Entries().FirstOrDefault(e => e.Contains(text))) != null);
            return entry;
        }

        public string ShutDownRecord()
        {
            Until(() => File.Exists(Dir + "/ShutDown.log"));
            return File.ReadAllText(Dir + "/ShutDown.log");
        }

        public void Stop(string signal) => Process.Start("kill", signal + " " + pid).WaitForExit();

        public bool Running => Directory.Exists("/proc/" + pid);

        public static void Until(Func<bool> done)
        {
            for (int i = 0; i < 150 && !done(); i++) Thread.Sleep(100);
            Assert.True(done());
        }

        public void Dispose()
        {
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
                Assert.Contains("EntryType: 4", run.Entry("WSRanTrap Starting ..."));
                Assert.Contains("EntryType: 2", run.Entry("files.txt not found"));
                run.Stop("-TERM");
                run.Entry("WSRanTrap Stoped");
                Run.Until(() => !run.Running);
            }
        }
    }

    public class Watch
    {
        [Fact]
        public void FirstCheckWarnsOfAMissingFileAndTakesTheOthers()
        {
            using (var run = new Run(true))
            {
                Assert.Contains("EntryType: 2", run.Entry("ERROR : file " + run.Missing + " not found"));
                Assert.DoesNotContain(run.Entries(), e => e.Contains(run.Canary));
            }
        }
    }

    public class Canary
    {
        [Theory]
        [InlineData(false, "Detected: {0} file changed - CHECK YOUSELF !!! ")]
        [InlineData(true, "Detekted: {0} missing")]
        public void ChangedOrDeletedCanaryIsLoggedAndShutsDown(bool delete, string error)
        {
            using (var run = new Run(true))
            {
                run.Entry(run.Missing + " not found");
                if (delete) File.Delete(run.Canary); else File.WriteAllText(run.Canary, "encrypted by ransomware");
                Assert.Contains("EntryType: 1", run.Entry(string.Format(error, run.Canary)));
                Assert.Contains("EntryType: 1", run.Entry("Posible ransomware attack shuting down os"));
                Assert.Contains("ShutDown /s /f /t 0", run.ShutDownRecord());
            }
        }
    }

    public class Install
    {
        // Mono's AssemblyInstaller holds no logic, so this runs the exe's installers as Mono's installutil does.
        [Fact]
        public void InstallutilFindsTheInstallerForTheService()
        {
            var installers = Assembly.LoadFrom(Path.Combine(Run.Bin, "WSRanTrap.exe")).GetTypes()
                .Where(t => t.IsSubclassOf(typeof(Installer)) && t.GetCustomAttribute<RunInstallerAttribute>()?.RunInstaller == true)
                .Select(t => (Installer)Activator.CreateInstance(t)).ToList();
            var state = new Hashtable();
            installers.ForEach(i => i.Install(state));
            Assert.Equal("WSRanTrap", installers.SelectMany(i => i.Installers.OfType<ServiceInstaller>()).Single().ServiceName);
            installers.ForEach(i => i.Uninstall(state));
        }
    }
}
