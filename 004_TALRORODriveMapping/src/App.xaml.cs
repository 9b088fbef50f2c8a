using System;
using System.IO;
using System.Linq;
using System.Windows;
using Microsoft.Win32;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.ServerManager;

namespace TALRORO.DriveMapping
{
    /// <summary>
    /// The app's start. "CheckShellExtension" (the elevated child that the settings start)
    /// installs or removes the Explorer extension and exits; a second start hands its arguments
    /// to the first and exits; "autorun" marks the start at Windows logon. Then the Logon window.
    /// </summary>
    public partial class App : Application
    {
        private const string ShellExtensionDll = "LiveFileStreamShellExtension.dll";
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Contains("CheckShellExtension", StringComparer.OrdinalIgnoreCase))
            {
                // Its message boxes need the App's resources, so the App is made first.
                new App().InitializeComponent();
                CheckShellExtension();
                return;
            }
            if (!SingletonController.IamFirst(Receive))
            {
                SingletonController.Send(args);
                return;
            }
            try
            {
                SetAutorunWhenReboot.IsAutoRunWhenReboot = args.Contains("autorun", StringComparer.OrdinalIgnoreCase);
                App app = new App();
                app.InitializeComponent();
                app.Run();
            }
            finally
            {
                SingletonController.CleanUp();
            }
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            LogUtil.SetLogRoot(Path.Combine(Config.ProgramDataDir(), "UILog"));
            FileSystemUtil.CreateDirectoryRecursively(Path.Combine(Config.ProgramDataDir(), "UILog"));
            LogUtil.IsEnabled = StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsEnableEventLog"));
            LogUtil.Start();
            ResManager.Init();
            SetAutoRun(StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsAutoRun")));
            new Logon().Show();
        }

        protected override void OnExit(ExitEventArgs e)
        {
            LogUtil.Stop();
            base.OnExit(e);
        }

        /// <summary>
        /// Registers or removes the start at Windows logon, with the autorun argument.
        /// </summary>
        private static void SetAutoRun(bool isAutoRun)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (isAutoRun)
                    key.SetValue("DriveMappingTool", "\"" + AppDomain.CurrentDomain.BaseDirectory + "MapDrive.exe\" autorun");
                else
                    key.DeleteValue("DriveMappingTool", false);
            }
        }

        /// <summary>
        /// A later start brings the open window back.
        /// </summary>
        private static void Receive(string[] args)
        {
            Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                Window window = Current.Windows.OfType<Window>().FirstOrDefault(w => w.IsVisible) ?? Current.Windows.OfType<Window>().FirstOrDefault();
                if (window != null)
                {
                    window.Show();
                    window.WindowState = WindowState.Normal;
                    window.Activate();
                }
            }));
        }

        /// <summary>
        /// Installs and registers the Explorer extension beside the exe, or unregisters and
        /// uninstalls it, as the IsInstallShellExtension setting says.
        /// </summary>
        private static void CheckShellExtension()
        {
            ComServerManager manager = ComServerManager.Instance;
            manager.AddServer(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ShellExtensionDll));
            if (StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsInstallShellExtension")))
            {
                manager.InstallServer();
                manager.RegisterServer();
            }
            else
            {
                manager.UnRegisterServer();
                manager.UninstallServer();
            }
        }
    }
}
