/*
 * Reads tokens for their consumers: validity, single claims, claim lists and a full identity, each
 * offered synchronously and as a Task. The tests expect a missing claim to come back as null here,
 * and an empty token to be invalid.
 */
using ZALVATIA.Auth.Shared.Models.Interfaces;

namespace ZALVATIA.Auth.Shared.Services.Interfaces
{
    public interface IAuthJwtService
    {
        bool IsTokenValid(string jwttoken);
        Task<bool> IsTokenValidAsync(string jwttoken);
        IAuthClaimBase? GetClaimFromJwt(string jwttoken, string claim);
        Task<IAuthClaimBase?> GetClaimFromJwtAsync(string jwttoken, string claim);
        IList<IAuthClaimBase> GetClaimsListFromJwt(string jwttoken);
        Task<IList<IAuthClaimBase>> GetClaimsListFromJwtAsync(string jwttoken);
        IAuthIdentityJwt GetIdentityJwt(string jwttoken);
        Task<IAuthIdentityJwt> GetIdentityJwtAsync(string jwttoken);
    }
}
