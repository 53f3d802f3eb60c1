/*
 * Reads JSON Web Tokens and turns them into claims and an identity. IsTokenValid checks only the
 * expiry of a readable token, while IsTokenSigned checks signature, issuer and audience against
 * the JwtConfig with lifetime checks off, so GetIdentityJwt needs both to mark an identity
 * authenticated. The claim readers parse the token without any validation. Each Async method runs
 * its synchronous counterpart on the thread pool.
 */
using ZALVATIA.Auth.Shared.Models.Interfaces;
using ZALVATIA.Auth.Shared.Models;
using ZALVATIA.Auth.Shared.Services.Interfaces;
using System.IdentityModel.Tokens.Jwt;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using ZALVATIA.Auth.Shared.Misc;
using ZALVATIA.Auth.Shared.Misc.Interfaces;

namespace ZALVATIA.Auth.Services
{
    public class AuthJwtService : IAuthJwtService
    {
        private readonly IJwtConfig? _jwtConfig;

        /// <summary>
        /// GetIdentityJwt takes as authenticated only a token signed with this JwtConfig, so
        /// without one no identity is authenticated.
        /// </summary>
        public AuthJwtService(IJwtConfig? jwtConfig = null)
        {
            _jwtConfig = jwtConfig;
        }

        public bool IsTokenValid(string jwttoken)
        {
            bool isvalid = false;
            // Null, empty or unreadable input returns false instead of throwing.
            if (!string.IsNullOrEmpty(jwttoken) && new JwtSecurityTokenHandler().CanReadToken(jwttoken))
            {
                var token = new JwtSecurityTokenHandler().ReadJwtToken(jwttoken);
                // The comparison is inclusive, so a token whose exp equals the current UTC instant
                // still passes. A token with no exp claim has a ValidTo of DateTime.MinValue and
                // fails.
                isvalid = token.ValidTo >= DateTime.UtcNow;
            }
            return isvalid;
        }

        public async Task<bool> IsTokenValidAsync(string jwttoken)
        {
            return await Task.Run(()=>IsTokenValid(jwttoken));
        }

        public IAuthClaimBase? GetClaimFromJwt(string jwttoken, string claim)
        {
            IAuthClaimBase? data = null;

            // The token is read with no signature or expiry check, and unreadable input throws
            // from ReadJwtToken.
            var token =new JwtSecurityTokenHandler().ReadJwtToken(jwttoken);
            // Claim type matching is exact and case-sensitive. A token holding the same claim type
            // twice makes SingleOrDefault throw InvalidOperationException.
            var clm = token.Claims.SingleOrDefault(e => e.Type.Equals(claim));

            if (clm != null)
            {
                data = new AuthClaimBase()
                {
                    Key = claim,
                    Value= clm.Value,
                };
            }

            return data;
        }

        public async Task<IAuthClaimBase?> GetClaimFromJwtAsync(string jwttoken, string claim)
        {
            return await Task.Run(() => GetClaimFromJwt(jwttoken, claim));
        }

        public IList<IAuthClaimBase> GetClaimsListFromJwt(string jwttoken)
        {
            var token = new JwtSecurityTokenHandler().ReadJwtToken(jwttoken);
            return token.Claims.Select(e => new AuthClaimBase()
            {
                Key = e.Type,
                Value = e.Value,
            }).ToList<IAuthClaimBase>();
        }

        public async Task<IList<IAuthClaimBase>> GetClaimsListFromJwtAsync(string jwttoken)
        {
            return await Task.Run(() => GetClaimsListFromJwt(jwttoken));
        }

        public IAuthIdentityJwt GetIdentityJwt(string jwttoken)
        {
            IAuthIdentityJwt info = new AuthIdentityJwt();            

            // Expiry is tested first, so signature validation runs only for unexpired tokens.
            // Failing either check returns the default unauthenticated identity.
            if (IsTokenValid(jwttoken) && IsTokenSigned(jwttoken))
            {
                info.User = new AuthUser();
                // A missing UserId claim gives Guid.Empty, and Username then falls back to its
                // text, 00000000-0000-0000-0000-000000000000. A UserId that is not a GUID makes
                // Guid.Parse throw FormatException.
                info.User.ID = Guid.Parse(GetClaimFromJwt(jwttoken, eAuthClaimsExtension.UserId.ToString())?.Value ?? Guid.Empty.ToString() );
                info.User.Username = GetClaimFromJwt(jwttoken, eAuthClaimsExtension.UserName.ToString())?.Value ?? info.User.ID.ToString();
                info.User.RoleCode= GetClaimFromJwt(jwttoken, eAuthClaimsExtension.RoleCode.ToString())?.Value ?? eAuthRoleCodes.User.ToString();
                var applicationCode = GetClaimFromJwt(jwttoken, eAuthClaimsExtension.ApplicationClaim.ToString())?.Value ?? string.Empty;

                if (applicationCode != null)
                {
                    info.Application = new AuthApplication()
                    {
                        Code = applicationCode
                    };
                }

                info.Claims = GetClaimsListFromJwt(jwttoken);

                info.IsAuthenticated = true;
            }

            return info;
        }

        public async Task<IAuthIdentityJwt> GetIdentityJwtAsync(string jwttoken)
        {
            return await Task.Run(()=>GetIdentityJwt(jwttoken));
        }

        private bool IsTokenSigned(string jwttoken)
        {
            // Returns false when there is no config. Otherwise the secret's ASCII bytes form the
            // symmetric signing key, and issuer or audience are checked only when configured
            // non-empty. The asynchronous validation is waited on synchronously through Result.
            return _jwtConfig != null && new JwtSecurityTokenHandler().ValidateTokenAsync(jwttoken, new TokenValidationParameters
            {
                IssuerSigningKey = new SymmetricSecurityKey(Encoding.ASCII.GetBytes(_jwtConfig.Secret)),
                ValidateIssuer = !string.IsNullOrEmpty(_jwtConfig.Issuer),
                ValidIssuer = _jwtConfig.Issuer,
                ValidateAudience = !string.IsNullOrEmpty(_jwtConfig.Audience),
                ValidAudience = _jwtConfig.Audience,
                ValidateLifetime = false
            }).Result.IsValid;
        }
    }
}
