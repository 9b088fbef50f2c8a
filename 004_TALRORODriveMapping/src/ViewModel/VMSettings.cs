/*
 * A settings view model that loads app options from WebDAVConfigHelper string values into fields
 * and writes them back. DoLoadData fills the fields, the bindable properties expose them to the
 * view, and the SaveData overloads copy chosen values into the fields before persisting. Most keys
 * are written directly, but a changed shell-extension choice is persisted only on Windows Vista or
 * later when the process runs as administrator, and then an elevated MapDrive.exe run records
 * success through its exit code. Event-log and balloon settings are saved separately by their own
 * methods.
 */
using System.Windows.Forms;
using TALRORO.Common.Util;
using TALRORO.DriveMapping.Code;
using TALRORO.DriveMapping.Binding;
using TALRORO.WindowsPhoneDataEntities.MOD;

namespace TALRORO.DriveMapping.ViewModel
{
    public class VMSettings : VMBase
    {
        #region Properties
        /// <summary>
        /// 是否自动启动
        /// </summary>
        private bool isAutoRun;

        /// <summary>
        /// 是否替换文件管理器
        /// </summary>
        private bool isEnableSubst;

        /// <summary>
        /// 是否自动锁定文件
        /// </summary>
        private bool isAutoLockFile;

        /// <summary>
        /// 是否安装Shell扩展
        /// </summary>
        private bool isInstallShellExtension;

        /// <summary>
        /// 是否允许记录日志
        /// </summary>
        private bool isEnableEventLog;

        /// <summary>
        /// 是否自动同步
        /// </summary>
        private bool isSynchronize;

        /// <summary>
        /// 多少时间同步一次（单位：秒）
        /// </summary>
        private long synchronizeTime;

        /// <summary>
        /// 隐藏气泡窗口
        /// </summary>
        private bool isHideBalloon;

        /// <summary>
        /// 是否启用新缓存同步机制
        /// </summary>
        private bool enableSyncCacheEngine;
        #endregion

        #region Constructor
        /// <summary>
        /// Both constructors defer to VMBase; the optional handler is passed straight to the base
        /// constructor.
        /// </summary>
        public VMSettings()
            : base()
        {
        }

        public VMSettings(System.EventHandler eventLoad = null)
            : base(eventLoad)
        {
        }
        #endregion

        #region Override Method
        protected override void DoLoadData()
        {
            // Writes the backing fields directly rather than through the properties, so loading
            // raises no change notifications for these values; the stored text is converted with
            // StringUtil.StrToBool and StrToLong.
            this.isAutoRun = StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsAutoRun"));
            this.isEnableSubst = StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsSubst"));
            this.isAutoLockFile = StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsAutoLockFile"));
            this.isInstallShellExtension = StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsInstallShellExtension"));
            this.isEnableEventLog = StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsEnableEventLog"));
            this.isSynchronize = StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsEnableSynchronize"));
            this.synchronizeTime = StringUtil.StrToLong(WebDAVConfigHelper.Singleleton.GetValue("SynchronizeTime"));
            this.isHideBalloon = StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsHideBalloon"));
            // Unlike the lines above this goes through the property setter, so it can raise a
            // change notification, and it comes from the helper's EnableNewCacheEngine property
            // rather than a keyed value.
            this.EnableSyncCacheEngine = WebDAVConfigHelper.Singleleton.EnableNewCacheEngine;
        }
        #endregion

        #region Public Method
        /// <summary>
        /// Save all data
        /// </summary>
        /// <param name="isautorun"></param>
        /// <param name="isenablesubst"></param>
        /// <param name="isautolockfile"></param>
        /// <param name="isinstallshellextension"></param>
        /// <param name="isenablesynchronize"></param>
        /// <param name="synchronizetime"></param>
        public void SaveData(bool isautorun, bool isenablesubst, bool isautolockfile, bool isinstallshellextension, bool isenablesynchronize, long synchronizetime, bool syncCacheEngine)
        {
            // The fields are assigned without notifications and the event-log and balloon fields
            // are left untouched; SaveData() then persists these values.
            this.isAutoRun = isautorun;
            this.isEnableSubst = isenablesubst;
            this.isAutoLockFile = isautolockfile;
            this.isInstallShellExtension = isinstallshellextension;
            this.isSynchronize = isenablesynchronize;
            this.synchronizeTime = synchronizetime;
            this.EnableSyncCacheEngine = syncCacheEngine;

            this.SaveData(); // 公共部分保存
        }

        /// <summary>
        /// Save EnableEventLog
        /// </summary>
        /// <param name="isenableeventlog"></param>
        public void SaveData(bool isenableeventlog)
        {
            this.isEnableEventLog = isenableeventlog;
            // Writes only this one key, right away; the general SaveData() does not write
            // IsEnableEventLog.
            WebDAVConfigHelper.Singleleton.SetValue("IsEnableEventLog", this.isEnableEventLog.ToString());
        }

        /// <summary>
        /// Save Balloon
        /// </summary>
        /// <param name="isHideBa"></param>
        public void SaveDataBalloon(bool isHideBa)
        {
            this.isHideBalloon = isHideBa;
            // Likewise written at once; IsHideBalloon is not among the keys SaveData() writes.
            WebDAVConfigHelper.Singleleton.SetValue("IsHideBalloon", this.isHideBalloon.ToString());
        }

        /// <summary>
        /// 保存数据
        /// </summary>
        public override void SaveData()
        {
            // Booleans are stored as bool.ToString text, "True" or "False", and the interval as
            // the decimal text of the long.
            WebDAVConfigHelper.Singleleton.SetValue("IsAutoRun", this.isAutoRun.ToString());
            WebDAVConfigHelper.Singleleton.SetValue("IsSubst", this.isEnableSubst.ToString());
            WebDAVConfigHelper.Singleleton.SetValue("IsAutoLockFile", this.isAutoLockFile.ToString());
            WebDAVConfigHelper.Singleleton.SetValue("IsEnableSynchronize", this.isSynchronize.ToString());
            WebDAVConfigHelper.Singleleton.SetValue("SynchronizeTime", this.synchronizeTime.ToString());
            WebDAVConfigHelper.Singleleton.SetValue("EnableSyncCacheEngine", this.EnableSyncCacheEngine.ToString());

            // Compares the persisted value with the field, so the install step runs only when the
            // choice changed; for example stored "False" with the field true takes this branch,
            // while equal values record success straight away.
            if (StringUtil.StrToBool(WebDAVConfigHelper.Singleleton.GetValue("IsInstallShellExtension")) != this.isInstallShellExtension)
            {
                // Major version 6 or higher means Windows Vista or later; on older systems a
                // changed choice writes none of the three shell-extension keys.
                if (System.Environment.OSVersion.Version.Major >= 6)
                {
                    // Without administrator rights the new choice is not persisted and only a
                    // false success flag is recorded, so the stored value still differs and the
                    // next save takes this path again.
                    if (AdministratorCheck.IsAdministrator())
                    {
                        // Both keys are written before the child process starts, so they are
                        // already saved while it runs.
                        WebDAVConfigHelper.Singleleton.SetValue("IsInstallShellExtension", this.isInstallShellExtension.ToString());
                        WebDAVConfigHelper.Singleleton.SetValue("IsShowInstallResult", true.ToString());

                        System.Diagnostics.Process _p = new System.Diagnostics.Process();

                        // UseShellExecute must be true for the runas verb to take effect; runas
                        // asks Windows to start the child elevated, which can show a consent
                        // prompt.
                        _p.StartInfo.UseShellExecute = true;

                        // The executable is looked for in the folder of the running assembly, not
                        // in the current directory.
                        string strInstallFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
                        _p.StartInfo.FileName = strInstallFolder + "\\MapDrive.exe";
                        _p.StartInfo.Arguments = "CheckShellExtension";
                        _p.StartInfo.Verb = "runas";
                        _p.Start();
                        // WaitForExit blocks this thread until the child ends, so SaveData does
                        // not return while it runs.
                        _p.WaitForExit();

                        // Success is recorded only when the child exits with code 0.
                        WebDAVConfigHelper.Singleleton.SetValue("IsInstallShellExtensionSuccess", (_p.ExitCode == 0).ToString());
                        _p.Dispose();
                    }
                    else
                    {
                        WebDAVConfigHelper.Singleleton.SetValue("IsInstallShellExtensionSuccess", false.ToString());
                    }
                }
            }
            else
                WebDAVConfigHelper.Singleleton.SetValue("IsInstallShellExtensionSuccess", true.ToString());

            // Runs after all keys above, including the shell-extension result, have been set.
            base.SaveData();         
        }
        #endregion
        #region property
        /// <summary>
        /// Get/Set IsAutoRun attribute
        /// </summary>
        public bool IsAutoRun
        {
            get { return this.isAutoRun; }
            set { this.SetProperty<bool>(ref this.isAutoRun, value); }
        }

        /// <summary>
        /// Get/Set IsEnableSubst attribute
        /// </summary>
        public bool IsEnableSubst
        {
            get { return this.isEnableSubst; }
            set { SetProperty<bool>(ref this.isEnableSubst, value); }
        }

        /// <summary>
        /// Get/Set IsAutoLockFile attribute
        /// </summary>
        public bool IsAutoLockFile
        {
            get { return this.isAutoLockFile; }
            set { SetProperty<bool>(ref this.isAutoLockFile, value); }
        }

        /// <summary>
        /// Get/Set IsInstallShellExtension attribute
        /// </summary>
        public bool IsInstallShellExtension
        {
            get { return this.isInstallShellExtension; }
            set { SetProperty<bool>(ref this.isInstallShellExtension, value); }
        }

        /// <summary>
        /// Get/Set IsEnableEventLog attribute
        /// </summary>
        public bool IsEnableEventLog
        {
            get { return this.isEnableEventLog; }
            set {
                SetProperty<bool>(ref this.isEnableEventLog, value);
            }
        }

        /// <summary>
        /// Get/Set IsSynchronize attribute
        /// </summary>
        public bool IsSynchronize
        {
            get { return this.isSynchronize; }
            set { this.SetProperty<bool>(ref this.isSynchronize, value); }
        }

        /// <summary>
        /// Get/Set SynchronizeTime attribute
        /// </summary>
        public long SynchronizeTime
        {
            get { return this.synchronizeTime; }
            set { this.SetProperty<long>(ref this.synchronizeTime, value); }
        }

        /// <summary>
        /// Get/Set IsHideBalloon attribute
        /// </summary>
        public bool IsHideBalloon
        {
            get { return this.isHideBalloon; }
            set { this.SetProperty<bool>(ref this.isHideBalloon, value); }
        }

        /// <summary>
        /// Get/Set EnableSyncCache attribute
        /// </summary>
        public bool EnableSyncCacheEngine
        {
            get { return this.enableSyncCacheEngine; }
            set { this.SetProperty<bool>(ref this.enableSyncCacheEngine, value); }
        }
        #endregion
    }
}
