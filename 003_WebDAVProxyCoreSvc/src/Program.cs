/*
 * Runs a Windows service that keeps one file-sync monitor task in step with stored credentials and
 * folder settings. Main hands FileStreamSvc to the service control manager, and its start path
 * boots shared setup and runs FileStreamService.Start on a background task. That loop polls the
 * settings and starts, replaces or stops a single MonitorTask, waiting between 1 and 30 seconds
 * per pass. OnStop sets the shared WellaNoSystem.Instance.IsShuttingDown flag, which ends the
 * loop. ProjectInstaller registers the service to run as LocalSystem with automatic start, stops a
 * running copy before install or uninstall, and starts it after install.
 */
#region

using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Configuration.Install;
using System.IO;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using TALRORO.Common;
using TALRORO.Common.Util;
using TALRORO.FileStreamCore;
using TALRORO.FileStreamCore.Monitor;
using TALRORO.WindowsPhoneDataEntities.MOD;

#endregion

namespace WebDAVProxyCoreSvc
{
    public class FileStreamService
    {

        /// <summary>
        /// Blocks its calling thread in a polling loop; each pass reads the current settings,
        /// decides whether to stop, replace or start the single task held in fileSyncTask, then
        /// sleeps. Example: with credentials and folders set, pass one records the username and
        /// waits 1 s, pass two starts the task and waits 30 s, and later unchanged passes wait 1 s
        /// each.
        /// </summary>
        public void Start()
        {
            MonitorTask fileSyncTask = null;
            // Starts empty, so the first pass with credentials always takes the account-changed
            // branch before any task is started.
            string lastUsername = "";

            while (!WellaNoSystem.Instance.IsShuttingDown)
            {
                try
                {
                    // Default wait, kept when the account changed or a task is already running
                    // with both folders set.
                    int nextExecuteInterval = 1000;

                    string username = Singleton<AppConfig>.Instance.GetValue("Username");
                    string password = Singleton<AppConfig>.Instance.GetValue("Password");

                    // Missing credentials stop any running task, and the check repeats every 2 s
                    // until both values are present.
                    if(string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
                    {
                        if (fileSyncTask != null)
                        {
                            LogUtil.LogError("Username=" + username + ", password="+ (string.IsNullOrEmpty(password) ? "empty" : "not empty") + ", stopped, username or password is empty; taskID=" + fileSyncTask.TaskID + ", cloudpath=" + fileSyncTask.CloudRootFolder + ", localpath=" + fileSyncTask.LocalRootFolder + ".");
                            fileSyncTask.Stop();
                            fileSyncTask = null;
                        }
                        else
                        {
                            LogUtil.LogError("Username=" + username + ", password=" + (string.IsNullOrEmpty(password) ? "empty" : "not empty") + "");
                        }

                        nextExecuteInterval = 2000;
                    }
                    else if (string.Compare(lastUsername, username, true) != 0)
                    {
                        // A changed username (compared case-insensitively) clears the session and
                        // stops the running task on this pass; the settings are read on the next
                        // pass, about 1 s later, and the task starts again with the new account.
                        WellaNoSystem.Instance.SessionID = "";
                        lastUsername = username;
                        if (fileSyncTask != null)
                        {
                            LogUtil.LogError("Username=" + username + ", stopped, the account changed; taskID=" + fileSyncTask.TaskID + ".");
                            fileSyncTask.Stop();
                            fileSyncTask = null;
                        }
                    }
                    else
                    {
                        // This MonitorTask is only used to read the stored settings and is never
                        // started; its values are copied into fileSyncTask below.
                        MonitorTask task = new MonitorTask();
                        task.ReadConfig();
                        
                        if (task.Status == RunningStatus.UserStopped)
                        {
                            if (fileSyncTask != null)
                            {
                                LogUtil.LogError("Username=" + username + ", password="+ (string.IsNullOrEmpty(password) ? "empty" : "not empty") + ", stopped, user stopped; taskID=" + fileSyncTask.TaskID + ", cloudpath=" + fileSyncTask.CloudRootFolder + ", localpath=" + fileSyncTask.LocalRootFolder + ".");
                                fileSyncTask.Stop();
                                fileSyncTask = null;
                            }

                            nextExecuteInterval = 1000 * 15;
                        }
                        else if (!string.IsNullOrEmpty(task.LocalRootFolder) && !string.IsNullOrEmpty(task.CloudRootFolder))
                        {
                            // A running task is left alone, so it keeps the folders, ID and type
                            // it started with until another branch stops it.
                            if (fileSyncTask == null)
                            {
                                // The shared customer record is replaced with the current account
                                // before each task start.
                                WellaNoSystem.Instance.Customer = new Customers();
                                WellaNoSystem.Instance.Customer.Username = username;
                                // The stored password is decrypted only here; the log lines report
                                // only whether it is empty.
                                WellaNoSystem.Instance.Customer.Password = StringUtil.DecryptCustomString(password);
                                lastUsername = username;

                                LogUtil.LogError("Username=" + username + ", password="+ (string.IsNullOrEmpty(password) ? "empty" : "not empty") + ", go to start the task.");

                                fileSyncTask = new MonitorTask();
                                fileSyncTask.LocalRootFolder = task.LocalRootFolder;
                                fileSyncTask.CloudRootFolder = task.CloudRootFolder;
                                fileSyncTask.TaskID = task.TaskID;
                                fileSyncTask.Type = task.Type;
                                fileSyncTask.Start();
                                nextExecuteInterval = 1000 * 30;
                            }
                        }
                        else
                        {
                            if (fileSyncTask != null)
                            {
                                LogUtil.LogError("Username=" + username + ", password="+ (string.IsNullOrEmpty(password) ? "empty" : "not empty") + ", stopped, cloudpath or localpath is empty, due; taskID=" + fileSyncTask.TaskID + ", cloudpath=" + fileSyncTask.CloudRootFolder + ", localpath=" + fileSyncTask.LocalRootFolder + ".");
                                fileSyncTask.Stop();
                                fileSyncTask = null;
                            }

                            nextExecuteInterval = 1000 * 10;
                        }
                    }

                    ThreadUtil.Sleep(nextExecuteInterval, null);
                }
                catch (Exception ex) {
                    LogUtil.LogError(ex);
                    ThreadUtil.Sleep(1000, null);
                }
            }
        }

        /// <summary>
        /// The worker loop ends through WellaNoSystem.Instance.IsShuttingDown, which
        /// FileStreamSvc.OnStop sets before calling this.
        /// </summary>
        public void Stop()
        {
        }
    }

    /// <summary>
    /// RunInstaller(true) makes the installer tool pick up this class when the assembly is
    /// installed.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        private IContainer components;
        private ServiceProcessInstaller serviceProcessInstaller1;
        private ServiceInstaller FileStreamServiceInstaller;

        public ProjectInstaller()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Finds the installed service by the configured name and stops it unless it is already
        /// stopped or stopping; any error is rethrown as InstallException, which makes the install
        /// fail.
        /// </summary>
        private void WebDAVProxyCoresServiceInstaller_BeforeInstall(object sender, InstallEventArgs e)
        {
            try
            {
                var sv = ServiceController.GetServices().Where(s => s.ServiceName == FileStreamServiceInstaller.ServiceName).FirstOrDefault();

                if (sv != null && sv.Status != ServiceControllerStatus.Stopped && sv.Status != ServiceControllerStatus.StopPending)
                {
                    sv.Stop();
                }

            }
            catch (Exception ex) { 
                throw new InstallException(ex.Message.ToString());
            }

        }
        /// <summary>
        /// Same lookup and stop as before install, run before the service is removed.
        /// </summary>
        private void WebDAVProxyCoresServiceInstaller_BeforeUninstall(object sender, InstallEventArgs e)
        {
            try
            {
                var sv = ServiceController.GetServices().Where(s => s.ServiceName == FileStreamServiceInstaller.ServiceName).FirstOrDefault();

                if (sv != null && sv.Status != ServiceControllerStatus.Stopped && sv.Status != ServiceControllerStatus.StopPending)
                {
                    sv.Stop();
                }

            }
            catch (Exception ex)
            {
                throw new InstallException(ex.Message.ToString());
            }
        }

        /// <summary>
        /// Starts the service right after it is registered; failures are ignored, so the install
        /// still succeeds if the start fails.
        /// </summary>
        private void WebDAVProxyCoresServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
        {
            try
            {
                ServiceController sc = new ServiceController(FileStreamServiceInstaller.ServiceName);
                sc.Start();
            }
            catch (Exception) { 
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The service runs as LocalSystem, so no account name or password is set, and starts
        /// automatically; all three event handlers are attached to the service installer.
        /// </summary>
        private void InitializeComponent()
        {
            serviceProcessInstaller1 = new ServiceProcessInstaller();
            FileStreamServiceInstaller = new ServiceInstaller();
            serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            serviceProcessInstaller1.Password = null;
            serviceProcessInstaller1.Username = null;
            FileStreamServiceInstaller.Description = "WellaNo Live File Stream Service";
            FileStreamServiceInstaller.DisplayName = "WellaNo Live File Stream Service";
            FileStreamServiceInstaller.ServiceName = "SolvaRio";
            FileStreamServiceInstaller.StartType = ServiceStartMode.Automatic;
            FileStreamServiceInstaller.AfterInstall += new InstallEventHandler(WebDAVProxyCoresServiceInstaller_AfterInstall);
            FileStreamServiceInstaller.BeforeInstall += new InstallEventHandler(WebDAVProxyCoresServiceInstaller_BeforeInstall);
            FileStreamServiceInstaller.BeforeUninstall += new InstallEventHandler(WebDAVProxyCoresServiceInstaller_BeforeUninstall);
            Installers.AddRange(new Installer[] { serviceProcessInstaller1, FileStreamServiceInstaller });
        }

    }

    public class FileStreamSvc : ServiceBase
    {
        private FileStreamService fss;
        private IContainer components;

        public FileStreamSvc()
        {
            InitializeComponent();
            AppDomain currentDomain = AppDomain.CurrentDomain;
            // The handler is attached for the whole app domain, not only the worker task.
            currentDomain.UnhandledException += new UnhandledExceptionEventHandler(MyHandler);
        }

        protected override void OnStart(string[] args)
        {
            base.OnStart(args);
            Start(args);
        }

        /// <summary>
        /// Boots shared setup, then runs the polling loop on a thread-pool task so the start call
        /// returns to the service control manager at once; errors inside the loop are handled
        /// there, not here.
        /// </summary>
        public void Start(string[] args)
        {
            try
            {
                Bootstrap.Boot();

                fss = new FileStreamService();
                Task.Factory.StartNew(() =>
                    {
                        fss.Start();
                    });
            }
            catch (Exception ex)
            {
                // Logged and passed on, so the service does not report a start that did nothing.
                LogUtil.LogError(ex);
                throw;
            }
        }

        /// <summary>
        /// Pause is handled as a full stop, and continue as a full start through OnStart(null),
        /// which runs Bootstrap.Boot and creates a new FileStreamService again.
        /// </summary>
        protected override void OnPause()
        {
            base.OnPause();
            OnStop();
        }

        protected override void OnContinue()
        {
            base.OnContinue();
            OnStart(null);
        }

        protected override void OnStop()
        {
            // Set first because it is the signal the worker loop checks before each pass; OnStop
            // then waits one second before returning.
            WellaNoSystem.Instance.IsShuttingDown = true;
            base.OnStop();
            if (fss != null)
                fss.Stop();
            Thread.Sleep(1000);
        }

        protected override void OnShutdown()
        {
            // Shutdown takes the same path as a normal stop.
            base.OnShutdown();
            OnStop();
        }
        void MyHandler(object sender, UnhandledExceptionEventArgs args)
        {
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            components = new Container();
            this.ServiceName = "Service1";
        }
    }

    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            // ServiceBase.Run blocks and hands control to the service control manager, which then
            // calls OnStart and OnStop.
            ServiceBase[] ServicesToRun = new ServiceBase[] { new FileStreamSvc() };
            ServiceBase.Run(ServicesToRun);
        }
    }


}
