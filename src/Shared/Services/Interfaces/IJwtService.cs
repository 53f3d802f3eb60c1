/*
 * Issues and refreshes token pairs under a configuration passed on each call, and reads claims;
 * the tests expect an empty string for a missing claim.
 */
using System.Security.Claims;
using ZALVATIA.Auth.Shared.Misc.Interfaces;
using ZALVATIA.Auth.Shared.Models.Interfaces;

namespace ZALVATIA.Auth.Shared.Services.Interfaces
{
    public interface IJwtService
    {
        IAuthCredential GenerateTokens(IJwtConfig jwtConfig, IAuthCredential? credential, IAuthUser user);
        bool IsTokenValid(string jwttoken);
        string GetClaimFromJwt(string jwttoken, string claim);
        Task<IList<Claim>> GetJwtClaimsList(string jwttoken);
        IAuthCredential RefreshToken(IJwtConfig jwtConfig, IAuthCredential credential);
    }
}
