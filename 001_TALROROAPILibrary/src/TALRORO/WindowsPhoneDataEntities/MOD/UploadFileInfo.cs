using System;
using System.IO;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// A file, or one part of it, to upload. Offset is where the part starts in the file and
    /// Filesize the size of the whole file.
    /// </summary>
    public class UploadFileInfo
    {
        public string FileName { get; set; }
        public string FilePath { get; set; }
        public string MagicCode { get; set; }
        public string FileDescription { get; set; }
        public string FileCaption { get; set; }
        public DateTime CreateTime { get; set; }
        public DateTime ModifyTime { get; set; }
        public DateTime PreviousModifyTime { get; set; }
        public long Filesize { get; set; }
        public Stream FileStreamReader { get; set; }
        public long Offset { get; set; }
        public bool FileContentCompressed { get; set; }

        public void CopyTo(UploadFileInfo target)
        {
            target.FileName = FileName;
            target.FilePath = FilePath;
            target.MagicCode = MagicCode;
            target.FileDescription = FileDescription;
            target.FileCaption = FileCaption;
            target.CreateTime = CreateTime;
            target.ModifyTime = ModifyTime;
            target.PreviousModifyTime = PreviousModifyTime;
            target.Filesize = Filesize;
            target.FileStreamReader = FileStreamReader;
            target.Offset = Offset;
            target.FileContentCompressed = FileContentCompressed;
        }
    }
}
