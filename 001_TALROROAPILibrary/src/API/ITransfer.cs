namespace TALRORO.APILibrary.API
{
    /// <summary>
    /// A transfer that can be stopped, resumed where it stopped, or run again from the start.
    /// </summary>
    public interface ITransfer
    {
        bool Start();
        bool Stop();
        bool Restart();
    }

    public enum UploadFileStatusCode
    {
        Succeed = 0,
        StartPosInvalid = 2
    }

    /// <summary>
    /// Statuses from StatusCodes up are errors of the virtual disk itself.
    /// </summary>
    public enum VirtualDiskStatusCodes
    {
        StatusCodes = 100
    }

    public class APIFileHelper
    {
        private static readonly string[] compressedTypes = { ".zip", ".gz", ".7z", ".rar", ".jpg", ".jpeg", ".png", ".gif", ".mp3", ".mp4", ".avi", ".mkv", ".mov", ".pdf", ".docx", ".xlsx", ".pptx" };

        /// <summary>
        /// False for types whose content is already compressed.
        /// </summary>
        public static bool IsCompressable(string fileName)
        {
            string ext = System.IO.Path.GetExtension(fileName ?? "").ToLowerInvariant();
            return System.Array.IndexOf(compressedTypes, ext) < 0;
        }
    }
}
