using System;
using System.IO;
using TALRORO.Common.Util;

namespace TALRORO.FileStreamCore.Monitor
{
    /// <summary>
    /// One sync task: a local folder, a cloud folder and the direction, as FileStream.ini holds
    /// them. Start builds the engine and the folder monitor of the direction.
    /// </summary>
    public class MonitorTask
    {
        private MonitorEngine engine;
        private FolderMonitorBase folderMonitor;

        public string TaskID { get; set; }
        public string LocalRootFolder { get; set; }
        public string CloudRootFolder { get; set; }
        public TaskType Type { get; set; }
        public RunningStatus Status { get; set; }

        public void ReadConfig()
        {
            AppConfig config = Singleton<AppConfig>.Instance;
            TaskID = config.GetValue("TaskID");
            LocalRootFolder = config.GetValue("LocalRootFolder");
            CloudRootFolder = config.GetValue("CloudRootFolder");
            TaskType type;
            Type = Enum.TryParse(config.GetValue("TaskType"), true, out type) ? type : TaskType.DOWNLOADING;
            RunningStatus status;
            Status = Enum.TryParse(config.GetValue("TaskStatus"), true, out status) ? status : RunningStatus.RUNNING;
        }

        public void Start()
        {
            Directory.CreateDirectory(LocalRootFolder);
            engine = new MonitorEngine();
            if (Type == TaskType.DOWNLOADING)
                folderMonitor = new CloudFolderMonitor(engine, this);
            else
                folderMonitor = new LocalFolderMonitor(engine, this);
            folderMonitor.InitialScanning();
            folderMonitor.Start();
            Status = RunningStatus.RUNNING;
        }

        public void Stop()
        {
            if (folderMonitor != null)
                folderMonitor.Stop();
            if (engine != null)
                engine.Stop();
            Status = RunningStatus.STOPPED;
            LogUtil.LogInfo("TaskID=" + TaskID + ", LocalPath=" + LocalRootFolder + ", CloudPath=" + CloudRootFolder + ", stopped.");
        }
    }
}
