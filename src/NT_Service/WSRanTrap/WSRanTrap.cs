/*
 * Runs as a Windows service that watches a list of files and shuts the machine down when a watched
 * file goes missing or its start changes. OnStart reads the paths from files.txt beside the
 * executable and starts a ten-second timer. If that file is absent or unreadable, the timer never
 * starts and nothing is watched. The first tick records the first 20 characters of each listed
 * file in filesData, and each later tick rereads them and compares. Both ReadText and the
 * comparison loop send detections to ShutdownOS, which logs an error and forces an immediate
 * shutdown.
 */
using System;
using System.Collections.Generic;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Timers;

namespace WSRanTrap
{
    public class WSRanTrap : ServiceBase
    {
        /// <summary>
        /// Chooses between taking the baseline and comparing against it on each tick; it is cleared
        /// after the first tick, so the baseline is taken only once.
        /// </summary>
        private bool isFirstTimeRun = true;

        private string strExeFilePath;

        private string strWorkPath;

        private string[] lines;

        private EventLog eventLog1;

        /// <summary>
        /// Maps each watched path to its recorded first 20 characters.
        /// </summary>
        private Dictionary<string, string> filesData = new Dictionary<string, string>();

        private System.Timers.Timer timer = new System.Timers.Timer();

        private System.ComponentModel.IContainer components = null;

        public WSRanTrap()
        {
            InitializeComponent();
            eventLog1 = new EventLog();
            if (!EventLog.SourceExists("WSRanTrap"))
            {
                EventLog.CreateEventSource("WSRanTrap", "");
            }

            eventLog1.Source = "WSRanTrap";
            eventLog1.Log = "";
        }

        protected override void OnStart(string[] args)
        {
            eventLog1.WriteEntry("WSRanTrap Starting ...");

            // Paths are resolved against the service executable's folder rather than the process
            // working directory.
            strExeFilePath = Assembly.GetExecutingAssembly().Location;
            strWorkPath = Path.GetDirectoryName(strExeFilePath);

            if (File.Exists(Path.Combine(strWorkPath, "files.txt")))
            {
                try
                {
                    lines = File.ReadAllLines(Path.Combine(strWorkPath, "files.txt"));

                    timer.Interval = 10000; // 10 seconds
                    timer.Elapsed += new ElapsedEventHandler(this.OnTimer);
                    timer.Start();
                }
                catch
                {
                    eventLog1.WriteEntry("ERROR : reading " + Path.Combine(strWorkPath, "files.txt") + " ", EventLogEntryType.Warning);
                }
            }
            else
            {
                eventLog1.WriteEntry("ERROR : " + Path.Combine(strWorkPath, "files.txt") + " not found", EventLogEntryType.Warning);
            }
        }

        protected override void OnStop() => eventLog1.WriteEntry("WSRanTrap Stoped");

        private void OnTimer(object sender, ElapsedEventArgs args)
        {
            if (isFirstTimeRun)
            {
                // Lines that name no existing file are only logged and never added, so they are
                // not checked on later ticks.
                for (int i = 0; i < lines.Length; i++)
                {
                    if (File.Exists(lines[i]))
                    {
                        if (!addFilesToData(lines[i], ReadText(lines[i])))
                        {
                            eventLog1.WriteEntry("ERROR : " + lines[i] + " was not added to monitor !!!", EventLogEntryType.Warning);
                        }
                    }
                    else
                    {
                        eventLog1.WriteEntry("ERROR : file " + lines[i] + " not found", EventLogEntryType.Warning);
                    }
                }

                isFirstTimeRun = false;
            }
            else
            {
                // Rereads each recorded file and compares prefixes. The loop keeps going after a
                // mismatch, so several changed files each call ShutdownOS.
                foreach (KeyValuePair<string, string> pair in filesData)
                {
                    if (!ReadText(pair.Key).Equals(pair.Value))
                    {
                        eventLog1.WriteEntry("Detected: " + pair.Key + " file changed - CHECK YOUSELF !!! ", EventLogEntryType.Error);

                        ShutdownOS();
                    }
                }
            }
        }

        private string ReadText(string filename)
        {
            try
            {
                string text = File.ReadAllText(filename);
                // Only a prefix is kept: a 5-character file is stored whole, while a longer file
                // keeps characters 0 to 19, so edits after the 20th character go unnoticed.
                return text.Substring(0, Math.Min(20, text.Length));
            }
            catch when (!File.Exists(filename)) //File doesnt exist
            {
                Console.WriteLine("ReadText " + filename);

                eventLog1.WriteEntry("Detekted: " + filename + " missing", EventLogEntryType.Error);

                ShutdownOS();

                return "";
            }
        }

        private void ShutdownOS()
        {
            eventLog1.WriteEntry("Posible ransomware attack shuting down os", EventLogEntryType.Error);
            // /s shuts down, /f forces running applications closed, and /t 0 sets no delay.
            Process.Start("ShutDown", "/s /f /t 0");
        }

        private bool addFilesToData(string key, string value)
        {
            try
            {
                // The indexer overwrites, so a path listed twice in files.txt keeps a single
                // entry.
                filesData[key] = value;

                return true;
            }
            catch
            {
                return false;
            }
        }

        private void stopService()
        {
            ServiceController ctl = new ServiceController("WSRanTrap");
            ctl.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            eventLog1 = new System.Diagnostics.EventLog();
            ((System.ComponentModel.ISupportInitialize)(eventLog1)).BeginInit();
            // 
            // WSRanTrap
            // 
            ServiceName = "WSRanTrap";
            ((System.ComponentModel.ISupportInitialize)(eventLog1)).EndInit();
        }
    }
}
