// Stand-in for the RedCell.Diagnostics.Update auto-updater, which no package registry serves.
// It has only the members that Program calls. StartMonitoring checks an update manifest (the
// appSetting "updatemanifest": a file path or an http URL; its first line is the newest version)
// at once and then every hour, against the running program's version, and tells what it found
// through Log. It downloads and replaces nothing: the update server is not here.
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;

namespace RedCell.Diagnostics.Update
{
    public class Updater
    {
        private static readonly TimeSpan Interval = TimeSpan.FromHours(1);
        private Timer _timer;

        public void StartMonitoring()
        {
            Check();
            _timer = new Timer(_ => Check(), null, Interval, Interval);
        }

        private void Check()
        {
            Version running = Assembly.GetEntryAssembly().GetName().Version;
            string manifest = ConfigurationManager.AppSettings["updatemanifest"];
            if (string.IsNullOrEmpty(manifest))
            {
                Log.Write("No update manifest is set (appSetting updatemanifest).");
                return;
            }
            try
            {
                string text = manifest.StartsWith("http:", StringComparison.OrdinalIgnoreCase)
                    ? new WebClient().DownloadString(manifest)
                    : File.ReadAllText(manifest);
                Version latest = Version.Parse(text.Split('\n')[0].Trim());
                if (latest > running)
                    Log.Write("Version " + latest + " is available (running " + running.ToString(3) + ").");
                else
                    Log.Write("Version " + running.ToString(3) + " is up to date.");
            }
            catch (Exception e)
            {
                Log.Write("Could not read update manifest " + manifest + ": " + e.Message);
            }
        }
    }

    public static class Log
    {
        public static bool Console { get; set; }

        public static event EventHandler<LogEventArgs> Event;

        internal static void Write(string message)
        {
            if (Console)
                System.Console.WriteLine(message);
            Event?.Invoke(null, new LogEventArgs(message));
        }
    }

    public class LogEventArgs : EventArgs
    {
        public LogEventArgs(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }
}
