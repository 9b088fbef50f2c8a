/*
 * Runs as a custom installer action that stops the app's running processes before install and
 * uninstall, and on commit registers the installed folder on the machine Path. Commit reads the
 * stored Path from the registry and compares each entry after expansion. If the folder is absent,
 * it appends the folder, writes the value back, updates the installer's own environment and
 * broadcasts the change to open windows. Commit then calls
 * WindowsWebDAV.CheckWebClientServiceInternal, and any exception in these steps is swallowed so it
 * does not stop the install. RestartExplorer is a separate public static helper that kills and
 * restarts the shell process.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.ComponentModel;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Code.WebDAV.Windows;

namespace TALRORO.DriveMapping
{
    /// <summary>
    /// RunInstaller(true) lets installer tools such as InstallUtil or setup-project custom actions
    /// find this class and instantiate it.
    /// </summary>
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        private string currUsername;

        /// <summary>
        /// Process names handed to InstallHelper.KillProcess by the BeforeInstall and
        /// BeforeUninstall handlers.
        /// </summary>
        string processname = "MapDrive";
        string processname32 = "MapDrive *32";

        private System.ComponentModel.IContainer components = null;

        public Installer()
        {
            InitializeComponent();

            this.AfterUninstall += new InstallEventHandler((sender, e) =>
            {
            });

            // Before install, both names are passed, with processname32 first; before uninstall,
            // only processname is passed.
            this.BeforeInstall += new InstallEventHandler((sender, e) =>
            {
                InstallHelper.KillProcess(this.processname32);
                InstallHelper.KillProcess(this.processname);
            });

            this.BeforeUninstall += new InstallEventHandler((sender, e) =>
            {
                InstallHelper.KillProcess(this.processname);
            });
        }
       
        public static void RestartExplorer()
        {
            // Major version 6 and above covers Windows Vista and later; older systems skip the
            // kill and only start a new explorer.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                // Full path such as C:\Windows\explorer.exe, compared with each process's main
                // module path so only the shell binary in the Windows folder matches.
                String explorerPath = String.Format(@"{0}\{1}", Environment.GetEnvironmentVariable("WINDIR"), "explorer.exe");

                foreach (Process p in System.Diagnostics.Process.GetProcesses())
                {
                    // Reading MainModule can throw for processes the installer cannot inspect, so
                    // each failure is caught and the loop goes on to the next process.
                    try
                    {
                        if (String.Compare(p.MainModule.FileName, explorerPath, StringComparison.OrdinalIgnoreCase) == 0)
                        {
                            p.Kill();
                            // Only the first matching explorer is killed.
                            break;
                        }
                    }
                    catch { }
                }

                // Waits a while for this launched explorer to exit, then starts one more, which
                // stays running; one that is still running has become the shell itself.
                Process explorer = new Process();
                explorer.StartInfo.FileName = "explorer.exe";
                explorer.StartInfo.UseShellExecute = true;
                explorer.Start();
                // Waits up to 10000 ms, which is 10 seconds.
                if (explorer.WaitForExit(10000))
                    Process.Start("explorer.exe");
            }
            else
            {
                // Pauses one second before starting explorer.exe.
                System.Threading.Thread.Sleep(1000);
                Process.Start("explorer.exe");
            }
        }

        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeInstall(savedState);
        }

        public override void Install(System.Collections.IDictionary stateSaver)
        {
            base.Install(stateSaver);
        }

        protected override void OnBeforeUninstall(System.Collections.IDictionary savedState)
        {
            base.OnBeforeUninstall(savedState);
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);
        }


        /// <summary>
        /// Changes only this process's environment block, so later code in the installer sees the
        /// new Path without reading the registry again.
        /// </summary>
        [DllImport("Kernel32.DLL", SetLastError = true)]
        public static extern bool SetEnvironmentVariable(string lpName, string lpValue);

        /// <summary>
        /// 0xffff addresses the message to every top-level window.
        /// </summary>
        static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);
        const int WM_SETTINGCHANGE = 0x1a;
        /// <summary>
        /// Equals the literal 2 passed as fuFlags in Commit, so a hung window does not block the
        /// broadcast.
        /// </summary>
        const int SMTO_ABORTIFHUNG = 0x2;

        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        private static extern IntPtr SendMessageTimeout(
        IntPtr hWnd,
        int Msg, IntPtr
        wParam,
        String lParam,
        uint fuFlags,
        uint uTimeout,
        IntPtr lpdwResult
        );

        [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand)]
        public override void Commit(System.Collections.IDictionary savedState)
        {
            // The base commit runs first, so the Path update happens only after it returns without
            // throwing.
            base.Commit(savedState);
            // The folder that holds this assembly is the entry added to Path.
            String path = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

            try
            {
                // The machine Path is read as stored, so references such as %SystemRoot% stay.
                Microsoft.Win32.RegistryKey envKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Environment", true);
                // A missing Path value comes back as an empty string, which the check below treats
                // as nothing to compare.
                var _path = (string)envKey.GetValue("Path", "", Microsoft.Win32.RegistryValueOptions.DoNotExpandEnvironmentNames);

                // Each entry is compared whole, ignoring case, so a folder already listed in any
                // casing is not added twice; an empty machine Path gets the folder alone.
                if (string.IsNullOrEmpty(_path) || !_path.Split(';').Any(p => string.Compare(Environment.ExpandEnvironmentVariables(p).TrimEnd('\\'), path.TrimEnd('\\'), true) == 0))
                {
                    // Adds a separator only when one is missing. For example,
                    // "C:\Windows;C:\Tools" becomes "C:\Windows;C:\Tools;X;", and an empty Path
                    // becomes "X;", where X is the folder.
                    if (!string.IsNullOrEmpty(_path) && !_path.EndsWith(";")) _path += ";";

                    _path = _path + path + ";";

                    // The process copy is expanded because the process environment holds literal
                    // paths, while the registry keeps the references.
                    SetEnvironmentVariable("path", Environment.ExpandEnvironmentVariables(_path));
                    // ExpandString lets Windows expand the kept %...% references when it builds
                    // new environments.
                    envKey.SetValue("Path", _path, Microsoft.Win32.RegistryValueKind.ExpandString);

                    // The "Environment" string tells listening windows such as Explorer to reload
                    // the environment; each window gets up to 500 ms to answer.
                    SendMessageTimeout(HWND_BROADCAST, WM_SETTINGCHANGE, IntPtr.Zero, "Environment", 2, 500, IntPtr.Zero);
                }
                envKey.Close();

                // Runs whether or not Path changed, inside the same try block, so its exceptions
                // are also swallowed.
                WindowsWebDAV.CheckWebClientServiceInternal();
            }
            catch { }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Managed components are released only on an explicit Dispose, not when called from a
            // finalizer.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
        }

        #endregion
    }
}
