using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace WSRanTrap.Tests
{
    // The built WSRanTrap.exe started as the README does, in a folder of its own that holds its event log.
    internal class Run : IDisposable
    {
        public static readonly string Bin = AppDomain.CurrentDomain.BaseDirectory;
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "wsrantrap-" + Guid.NewGuid());
        private readonly string pid;

        public Run()
        {
            Directory.CreateDirectory(Dir + "/log");
            File.Copy(Path.Combine(Bin, "WSRanTrap.exe"), Path.Combine(Dir, "WSRanTrap.exe"));
            var start = new ProcessStartInfo("mono-service", $"-l:{Dir}/lock -d:{Dir} WSRanTrap.exe") { UseShellExecute = false };
            start.EnvironmentVariables["MONO_EVENTLOG_TYPE"] = "local:" + Dir + "/log";
            Process.Start(start).WaitForExit();
            Until(() => File.Exists(Dir + "/lock"));
            pid = File.ReadAllText(Dir + "/lock").Trim();
        }

        public string[] Entries() => Directory.GetFiles(Dir + "/log", "*.log", SearchOption.AllDirectories).Select(File.ReadAllText).ToArray();

        // Waits for the event log entry that holds text, and returns it whole.
        public string Entry(string text)
        {
            Until(() => Entries().Any(e => e.Contains(text)));
            return Entries().First(e => e.Contains(text));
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
            using (var run = new Run())
            {
                Assert.Contains("EntryType: 4", run.Entry("WSRanTrap Starting ..."));
                Assert.Contains("EntryType: 2", run.Entry("files.txt not found"));
                run.Stop("-TERM");
                run.Entry("WSRanTrap Stoped");
                Run.Until(() => !run.Running);
            }
        }
    }
}
