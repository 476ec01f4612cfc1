/*
 * Runs a Windows service that fetches documents on a one-minute timer which is restarted after
 * each run ends, so runs never overlap. Each run reads an XML settings file from the service's
 * folder and fills a GedClient with it. It then fetches documents starting from the stored last
 * id, writes the client's last id back to the file, and deletes old "Anomalie" files from the
 * output folder. Once the service has run for over an hour, a run instead starts an updater
 * program and stops the service. Any error is logged with its stack trace, and the client is
 * logged out.
 */
using System;
using System.IO;
using System.ServiceProcess;
using Ged.WindowsService.GUI;
using System.Diagnostics;
using System.Timers;

namespace Ged.WindowsService
{
    public class ServiceGed : ServiceBase
    {
        /// <summary>
        /// Relative path, so it only finds the file after the current directory is set to the
        /// service folder.
        /// </summary>
        private static string settingsFile = "RENDATO.settings.txt";
        private static Timer aTimer;
        /// <summary>
        /// Set when the class is first used. CheckUpdate compares against it to decide when an hour
        /// has passed.
        /// </summary>
        private static DateTime dateStart = DateTime.Now;
        private System.ComponentModel.IContainer components;

        public ServiceGed()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            Tools Log = new Tools();
            Log.LogMessageToFile("Service starting - v. 2017-10-30");
            SetTimer();
        }

        protected override void OnStop()
        {
            Tools Log = new Tools();
            Log.LogMessageToFile("Service stopping");
        }

        public void SetTimer()
        {
            // Create a timer with a one minute interval.
            aTimer = new System.Timers.Timer(60 * 1000);
            // Hook up the Elapsed event for the timer.
            aTimer.Elapsed += OnTimedEvent;
            // Fires once only; OnTimedEvent restarts the timer in its outer finally block, on
            // every path.
            aTimer.AutoReset = false;
            aTimer.Enabled = true;
        }

        // Specify what you want to happen when the Elapsed event is raised.
        private async void OnTimedEvent(Object source, ElapsedEventArgs e)
        {
            Tools Log = new Tools();
            string appPath = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), @"GED.service"));
            GedClient client = new GedClient();
            try
            {
                // si API en mise à jour, ne rien faire 
                if (CheckUpdate()) return;

                // Makes the relative settingsFile resolve inside the service folder rather than
                // the process's starting directory.
                Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
                // Chargement du fichier de paramètre
                if (File.Exists(settingsFile))
                {
                    // If the file is missing, the client keeps its default values and GetDocuments
                    // still runs.
                    parametres param = parametres.ReadFromXmlFile<parametres>(settingsFile);
                    client.Email = param.login;
                    client.Password = param.password;
                    client.Account = param.account;
                    client.Frequency = param.frequency;
                    client.PathOutput = param.pathOutput;
                    client.OutputFormat = param.outputFormat;
                    client.LastId = param.LastId;
                    client.GetTypeDocAlphaExpert();
                }
                try
                {
                    // The finally block saves client.LastId, as GetDocuments left it, even when
                    // this call throws.
                    await client.GetDocuments(client.LastId.ToString(), client.PathOutput);
                }
                finally
                {
                    parametres param = parametres.ReadFromXmlFile<parametres>(settingsFile);
                    param.LastId = client.LastId;
                    // Written to an absolute path in the service folder, which is where the
                    // relative read finds it.
                    parametres.WriteToXmlFile<parametres>(Path.Combine(appPath, settingsFile), param, false);
                }

                // purge du dossier de sortie 
                CleanDestDirectory(DateTime.Now.AddHours(-1), client.PathOutput);
                return;

            }
            catch (Exception ex)
            {
                // The exception is logged, not rethrown. An exception escaping an async void
                // handler would end the process.
                client.Logout();
                Log.LogMessageToFile(ex.Message);
                Log.LogMessageToFile("STACK - " + ex.StackTrace);
                return;
            }
            finally
            {
                // Restart the timer
                aTimer.Start();
            }
        }

        /// <summary>
        /// Deletes files named "Anomalie*" in path that were last written before fromDate. With
        /// fromDate at 13:00, a file written at 12:30 is deleted and one written at 13:15 stays. A
        /// missing folder throws, and the caller's catch logs it.
        /// </summary>
        static void CleanDestDirectory(DateTime fromDate, string path)
        {
            // delete anomalie files    
            DirectoryInfo Folder = new DirectoryInfo(path);
            foreach (FileInfo file_to_delete in Folder.EnumerateFiles(@"Anomalie*.*"))
            {
                if (file_to_delete.LastWriteTime < fromDate)
                    file_to_delete.Delete();
            }
        }

        /// <summary>
        /// Returns true once more than an hour has passed since dateStart. For example, a service
        /// started at 09:00 triggers on its first run after 10:00. It starts Ged.Updater.exe with
        /// no window and redirected streams, then stops this service.
        /// </summary>
        private bool CheckUpdate()
        {
            // relancement du service windows toutes les heures 
            if (DateTime.Now > dateStart.AddHours(1))
            {
                Tools Log = new Tools();
                Log.LogMessageToFile("Running updater");
                var startInfo = new ProcessStartInfo()
                {
                    FileName = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Ged.Updater.exe"),
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardInput = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    ErrorDialog = false,
                    WindowStyle = ProcessWindowStyle.Hidden
                }; 
                // Started from the service's own folder, where it is installed with the service.
                Process.Start(startInfo);
                // Stopping the service ends it, and the true result makes the caller skip the rest
                // of the run.
                this.Stop();
                return true;
            }
            return false;
        }

        /// <summary>
        /// The designer container is disposed only on an explicit Dispose, not during finalization.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// ServiceName must match the name the service is registered under for the service
        /// controller to run it.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            this.ServiceName = "Service.RENDATO";
        }
    }
}
