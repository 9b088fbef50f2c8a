using System;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    public class CameraProperty
    {
        public string DESCR { get; set; }
        public string CameraID { get; set; }
        public string CameraUser { get; set; }
        public string CameraPWS { get; set; }
        public string Resolution { get; set; }
        public string Framerate { get; set; }
        public string Retention { get; set; }
        public string Motion { get; set; }
        public string LiveHost { get; set; }
        public DateTime LastUploadTime { get; set; }
        public string ServerTime { get; set; }
    }
}
