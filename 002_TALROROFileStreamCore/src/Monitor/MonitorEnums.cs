namespace TALRORO.FileStreamCore.Monitor
{
    public enum MonitorStatus
    {
        Moniotoring,
        Syncing
    }

    public enum RunningStatus
    {
        RUNNING,
        STOPPED,
        UserStopped
    }

    /// <summary>
    /// DOWNLOADING keeps the local folder in step with the cloud folder, UPLOADING the other way.
    /// </summary>
    public enum TaskType
    {
        DOWNLOADING,
        UPLOADING
    }
}
