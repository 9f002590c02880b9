/*
 * Runs the shuttle link as a Windows service or, with a switch, as a console program, and can
 * install or uninstall itself. Main reads a single - or / switch; without one it passes a
 * ServiceMercatorSg to ServiceBase.Run, whose OnStart calls start. start reads an .ini file beside
 * the executable in a fixed line order. It then checks the data folder, a hash line and a test
 * call of the stored procedure, passes the settings to a MercatorSocket and calls launch. A failed
 * check logs a message and calls Stop only when running as a service.
 */
using MercatorApi;
using MercatorSocketSgNS;
using System;
using System.ComponentModel;
using System.Configuration.Install;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;

namespace MercatorSg
{
    /// <summary>
    /// RunInstaller(true) lets the installer tool called from SelfInstaller find this class in the
    /// executable and run both installers added below.
    /// </summary>
    [RunInstaller(true)]
    public class InstallerClass : Installer
    {
        public InstallerClass()
        {
            var si = new ServiceInstaller();
            var spi = new ServiceProcessInstaller();
            // Api.JustStem derives the name from the executable path, the same call
            // InitializeComponent and Main use, so the installed name matches the name the process
            // runs under.
            si.ServiceName = Api.JustStem(Assembly.GetExecutingAssembly().Location);
            si.DisplayName = si.ServiceName;
            si.Description = "Mercator link to ScanTech SG shuttle © ZALLAREL";
            si.StartType = ServiceStartMode.Automatic;
            Installers.Add(si);
            // Runs under LocalSystem, so no user name or password is needed and both are left
            // null.
            spi.Account = ServiceAccount.LocalSystem;
            spi.Username = null;
            spi.Password = null;
            Installers.Add(spi);
        }
    }

    public class ServiceMercatorSg : ServiceBase
    {
        private string logFile = "";
        /// <summary>
        /// When false (console mode), Log writes to the console instead of the log file, and failed
        /// checks in start do not call Stop.
        /// </summary>
        public bool isService = true;
        public MercatorSocketSgNS.MercatorSocket ox = null;
        private System.ComponentModel.IContainer components = null;
        public ServiceMercatorSg()
        {
            InitializeComponent();
        }

        public void start()
        {
            Api.IsWeb = true;
            ox = new MercatorSocket();
            ox.isService = isService;
            string path = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // The log and ini names replace everything after the last dot, so C:\svc\app.exe gives
            // C:\svc\app.log and C:\svc\app.ini.
            int pos = path.LastIndexOf(".");
            logFile = path.Substring(0, pos) + ".log";
            ox.logFile = logFile;
            ox.Log("Starting service on " + DateTime.Now.ToString());
            string InitFileName = path.Substring(0, pos) + ".ini";
            if (!File.Exists(InitFileName))
            {
                ox.Log("File not found : " + InitFileName);
                if (isService)
                    Stop();
            }
            else
            {
                StreamReader sr = new StreamReader(InitFileName);
                string p;
                p = sr.ReadLine();

                // The first line must be exactly this header. The rest are read strictly in order:
                // database name, data folder, shuttle address, port, stored procedure name, then
                // the check value.
                if (p != "[MercatorGs]")
                {
                    ox.Log("Bad format : " + InitFileName);
                    sr.Close();
                    if (isService)
                        Stop();
                }
                else
                {
                    ox.datab = sr.ReadLine();
                    // Trailing blanks are trimmed before Api.AddBS, and the result is joined
                    // directly to file names such as Mercator.connection.
                    ox.rep_data = Api.AddBS(sr.ReadLine().TrimEnd());
                    if (!File.Exists(ox.rep_data + @"Mercator.connection"))
                    {
                        ox.Log("File not found : " + ox.rep_data + @"Mercator.connection");
                        sr.Close();
                        if (isService)
                            Stop();
                    }
                    else
                    {
                        ox.gsIp = sr.ReadLine();
                        try
                        {
                            ox.gsPort = Convert.ToInt32(sr.ReadLine());
                        }
                        catch
                        {
                        }
                        ox.storedProc = sr.ReadLine();
                        string s = sr.ReadLine();
                        sr.Close();
                        // The NOM_UTIL option read from the data folder feeds the integrity check
                        // below.
                        string sqlt = "select valeur as ret from options where type='NOM_UTIL'";
                        DataSet ds1 = Api.Zselect(ox.rep_data , sqlt);
                        if (ds1 == null)
                        {
                            ox.Log(Api.LastError);
                            if (isService) Stop();
                        }
                        else
                        {
                            string QuelleBase = ds1.Tables[0].Rows[0]["ret"].ToString();
                            // The last ini line must equal Api.Xsha1 of the header, the trimmed
                            // NOM_UTIL value and a trailing pipe. The database, folder, address,
                            // port and procedure lines are not part of this input.
                            if (Api.Xsha1("[MercatorGs]" + QuelleBase.Trim() + "|") != s)
                            {
                                ox.Log("Ini file is corrupted !");
                                if (isService)
                                    Stop();
                            }
                            else
                            {
                                // Calling the procedure with the key "test" shows the database and
                                // procedure answer before any connection is opened. Its rows are
                                // discarded.
                                if (ox.readDb("test") == null) { ox.Log(ox.lastErrorDb); if (isService) Stop();  }
                                else
                                {
                                    ox.Log("Trying to connect to "+ox.gsIp+" on port "+ox.gsPort.ToString());
                                    // start returns once launch has connected and begun the first
                                    // asynchronous receive, or has logged a failure. Later work
                                    // happens in socket callbacks.
                                    ox.launch();
                                }
                            }
                        }
                    }
                }
            }
        }

        // Initialisation
        protected override void OnStart(string[] args)
        {
            start();
        }
        /// <summary>
        /// Writes a stop line only when a socket object exists and start has set the log path.
        /// </summary>
        public void stop()
        {
            if (ox!= null)
                if (logFile!="")
                ox.Log("Stopping service on " + DateTime.Now.ToString());
        }
        // Arrêt du service
        protected override void OnStop()
        {
            stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        #region Code généré par le Concepteur de composants
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = Api.JustStem(Assembly.GetExecutingAssembly().Location);
        }
        #endregion

    }
    static class Program
    {
        static void Main(string[] args)
        {
            bool launchService = true;
            // Exactly one argument starting with - or / counts as a switch, matched
            // case-insensitively without its prefix, so /I and -install both install. Any other
            // input, including an unknown switch, runs as a service.
            if (args != null && args.Length == 1 && args[0].Length > 1 && (args[0][0] == '-' || args[0][0] == '/'))
                switch (args[0].Substring(1).ToLower())
                {
                    case "install":
                    case "i":
                        launchService = false;
                        // The result of InstallMe is not checked, and the key wait keeps the
                        // console open so the installer output can be read.
                        SelfInstallerNS.SelfInstaller.InstallMe();
                        Console.WriteLine("\r\n\rPress any key to quit");
                        Console.ReadKey(true);
                        break;
                    case "uninstall":
                    case "u":
                        launchService = false;
                        SelfInstallerNS.SelfInstaller.UninstallMe();
                        Console.WriteLine("\r\n\rPress any key to quit");
                        Console.ReadKey(true);
                        break;
                    case "console":
                    case "c":
                        Console.WriteLine("Mercator link to ScanTech SG shuttle");
                        Console.WriteLine("© ZALLAREL sprl");
                        Console.WriteLine("Service started in console application mode : press ESC to quit");
                        Console.WriteLine("");
                        launchService = false;
                        ServiceMercatorSg ox = new ServiceMercatorSg();
                        // Console mode uses the service class without ServiceBase.Run: start is
                        // called directly, and the loop waits for character 27 (Escape) before
                        // calling stop.
                        ox.isService = false;
                        ox.start();
                        while (Console.ReadKey(true).KeyChar != 27) { }
                        ox.stop();
                        break;
                }
            if (launchService)
            {
                ServiceBase[] ServicesToRun;
                ServicesToRun = new ServiceBase[]
                {
                        new ServiceMercatorSg()
                        {
                            // Same name as the installer sets, so the running service matches its
                            // installed entry.
                            ServiceName = Api.JustStem(Assembly.GetExecutingAssembly().Location)
                        }

                };
                ServiceBase.Run(ServicesToRun);
            }
        }


    }



}
