/*
 * Contract for an identity decoded from a token: user, application, claims and authentication
 * flag.
 */
namespace ZALVATIA.Auth.Shared.Models.Interfaces
{
    public interface IAuthIdentityJwt
    {
        IAuthUser? User { get; set; }
        IAuthApplication? Application { get; set; }
        IList<IAuthClaimBase> Claims { get; set; }
        bool IsAuthenticated { get; set; }
    }
}
