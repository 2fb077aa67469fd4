using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using Host;
using UngodlyDNOResearch;
using Xunit;

// The plug-in is static state and Harmony patches the whole process: one booted host serves every test, one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace UngodlyDNOResearch.Tests
{
    // Boots the plug-in (with the companion AI plug-in) through the console host once per test process.
    public static class Booted
    {
        public static readonly List<string> Log = new List<string>();
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "udr-tests-" + Environment.ProcessId);
        public static readonly string Mission = Path.Combine(AppContext.BaseDirectory, "sample-mission.json");
        public static readonly GameHost Host = Boot();

        private static GameHost Boot()
        {
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
            ManualLogSource.LineWritten += line => { lock (Log) Log.Add(line); };
            return new GameHost(Folder, true);
        }

        // Runs the command lines and returns all the host printed for them.
        public static List<string> Run(params string[] lines)
        {
            List<string> output = new List<string>();
            foreach (string line in lines) output.AddRange(Host.Execute(line));
            return output;
        }

        // A fresh mission with every setting at its default and the window closed, so tests do not lean on each other.
        public static List<string> NewGame()
        {
            Defaults();
            return Run("newgame " + Mission);
        }

        public static void Defaults()
        {
            if (RGui.Open) RGui.Close();
            foreach (SettingInfo s in RConfig.All) s.Entry.BoxedValue = s.Entry.DefaultValue;
            ResearchRuntime.ClearFaults();
            Host.Frames(30);
        }

        public static int LogCount(string text)
        {
            int n = 0;
            lock (Log) foreach (string line in Log) if (line.Contains(text)) n++;
            return n;
        }
    }
}
