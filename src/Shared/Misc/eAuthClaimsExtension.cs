/*
 * Names used, through ToString, as claim types inside issued tokens.
 */
namespace ZALVATIA.Auth.Shared.Misc
{
    public enum eAuthClaimsExtension
    {
        UserId,
        UserName,
        RoleCode,
        ApplicationClaim,
        RefreshClaim
    }
}
