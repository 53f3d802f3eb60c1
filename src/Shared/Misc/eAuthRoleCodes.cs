/*
 * Role codes for users; User is the only one defined.
 */
namespace ZALVATIA.Auth.Shared.Misc
{
    public enum eAuthRoleCodes
    {
        User
    }
}
