/*
 * Lists six setting-user kinds, numbered from zero in declared order, with AllUser as 0.
 */
namespace TALRORO.DriveMapping.Code
{
    public enum DriveMappingSettingUser
    {
        AllUser,
        SpecifiedUser,
        SubGroup,
        History,
        Admin,
        User
    }
}
