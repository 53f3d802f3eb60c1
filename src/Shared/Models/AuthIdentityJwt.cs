/*
 * Identity decoded from a token: user and application stay null until filled, the claim list
 * starts empty, and IsAuthenticated starts false.
 */
using ZALVATIA.Auth.Shared.Models.Interfaces;

namespace ZALVATIA.Auth.Shared.Models
{
    public class AuthIdentityJwt : IAuthIdentityJwt
    {
        public IAuthUser? User { get; set; }
        public IAuthApplication? Application { get; set; }
        public IList<IAuthClaimBase> Claims { get; set; } = new List<IAuthClaimBase>();
        public bool IsAuthenticated { get; set; }
    }
}
