/*
 * Abstract contract for one watched file: a change test, a sync action, its file item, last check
 * time and status.
 */
using System;
using TALRORO.FileStreamCore.File;

namespace TALRORO.FileStreamCore.Monitor
{
    public abstract class FileMonitorBase
    {
        public DateTime LastCheckTime { get; set; }

        public abstract Boolean CheckIfChanged();

        public abstract void FileChanged();

        public abstract FileItem File { get; }


        public MonitorStatus Status { get; set; }

    }
}
