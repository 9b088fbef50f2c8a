using System;

namespace TALRORO.WindowsPhoneDataEntities.MOD
{
    /// <summary>
    /// A cloud file (ObjType 1) or folder (ObjType 0).
    /// </summary>
    public class ObjItemBase
    {
        public int ObjType { get; set; }
        public string ObjPath { get; set; }
        public string ObjName { get; set; }
        public long ObjSize { get; set; }
        public DateTime ModifyTime { get; set; }
    }

    public class ObjItem : ObjItemBase
    {
    }
}
