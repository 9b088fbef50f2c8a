using System.Threading;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// Progress of a transfer in bytes; Precent is DoneSize of TotalSize in percent.
    /// </summary>
    public class ProgressInfo
    {
        private long doneSize;

        public ProgressInfo()
        {
        }

        public ProgressInfo(long totalSize)
        {
            TotalSize = totalSize;
        }

        public long TotalSize { get; set; }

        public long DoneSize
        {
            get { return Interlocked.Read(ref doneSize); }
            set { Interlocked.Exchange(ref doneSize, value); }
        }

        public string CurrObjName { get; set; }
        public long DoneThisTime { get; set; }

        public int Precent
        {
            get { return TotalSize <= 0 ? 0 : (int)(DoneSize * 100 / TotalSize); }
        }

        public void IncreaseDoneSize(long size)
        {
            Interlocked.Add(ref doneSize, size);
        }
    }
}
