/*
 * Hosts a self-hosted Nancy web server on localhost and keeps it running until a key is pressed.
 * Main first starts update monitoring and routes every update log event to Logs\Update_Log.txt. It
 * then builds a Program, whose constructor reads the "protocol" and "port" app settings to form
 * the listening URI. Start launches the host, logs success or failure to Logs\Log.txt and blocks
 * on Console.ReadKey before stopping the host.
 */
using System;
using System.Net;


using Nancy;
using Nancy.Conventions;
using Nancy.Hosting.Self;
using Nancy.ModelBinding;
using Nancy.Cookies;
using System.IO;
using RedCell.Diagnostics.Update;
using Nancy.Extensions;


namespace TelroTra
{
    class Program
    {        
        /// <summary>
        /// Written into the startup log line, and returned by getVersion for the /test page.
        /// </summary>
        public static string version = "1.0.3";
        public static string getVersion()
        {
            return version;
        }
        private string _port;
        private Uri _uri;
        private string _proto = "https:";
        private string _host = "//localhost";
        private int _defaultport = 443;
        private NancyHost _nancy;

        public  Program()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            var proto = System.Configuration.ConfigurationManager.AppSettings["protocol"] ?? _proto;

            _port = System.Configuration.ConfigurationManager.AppSettings["port"] ?? _defaultport.ToString();
            _uri = new Uri(proto + _host + ":" + _port + "/");
            // The host is only created here; it does not listen until Start calls _nancy.Start().
            _nancy = new NancyHost(new Uri[] { _uri});
        }

        private void Start()
        {
            try
            {
                _nancy.Start();
            }
            catch (Exception e)
            {
                // File.AppendAllText creates the file but not its folder, so Logs must exist
                // first; the path is relative to the working directory.
                if (!Directory.Exists("Logs"))
                {
                    Directory.CreateDirectory("Logs");
                }

                File.AppendAllText(@"Logs\Log.txt", DateTime.Now.ToString() + ": " + e.Message + Environment.NewLine);
                Console.Error.WriteLine(e.Message);
                // On a start failure the method returns without waiting for a key, so the process
                // ends.
                return;
            }
            if (!Directory.Exists("Logs"))
            {
                Directory.CreateDirectory("Logs");
            }

            Console.WriteLine("Started listening port " + _port);
            File.AppendAllText(@"Logs\Log.txt", DateTime.Now.ToString() + ": Started listening port " + _port + " Version:"+ version +  Environment.NewLine);
            // Keep thread running
            Console.ReadKey();
            // Runs only after a key press releases Console.ReadKey above.
            _nancy.Stop();
        }

        static void Main(string[] args)
        {

            Updater updater = new Updater();
            Log.Console = true;
            // Log.Console also echoes update messages to the console; this handler additionally
            // appends each one to the update log file.
            Log.Event += (sender, e) => Log_update_message(e);
            
            updater.StartMonitoring();
            
            Program hostProgram = new Program();
            // Blocks inside Start until a key is pressed.
            hostProgram.Start();
        }

        private static void Log_update_message(LogEventArgs logEvent)
        {
            if (!Directory.Exists("Logs"))
            {
                Directory.CreateDirectory("Logs");
            }

            File.AppendAllText(@"Logs\Update_Log.txt", DateTime.Now.ToString()+": "+ logEvent.Message + Environment.NewLine);
        }
    }
    }
