/*
 * Holds one process-wide flag, false until set, read and written through a static property.
 */
namespace TALRORO.DriveMapping.Code
{
    public class SetAutorunWhenReboot
    {
        private static bool isAutoRunWhenReboot = false;
        public static bool IsAutoRunWhenReboot
        {
            get { return SetAutorunWhenReboot.isAutoRunWhenReboot; }
            set { SetAutorunWhenReboot.isAutoRunWhenReboot = value; }
        }

    }
}
