/*
 * Enums naming the password kinds, numbered from 1, and the supported platform.
 */
namespace TALRORO.Common.Enums
{
    public enum EnumPasswordType
    {
        Account = 1,
        FlashDrive,
        WEBDAV
    }

    public enum SystemPlatform
    {
        Windows
    }
}
