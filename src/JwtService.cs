/*
 * Issues HMAC-SHA256 signed access and refresh tokens from the secret, issuer, audience and
 * lifetimes in an IJwtConfig. It reads expiry and claims without verifying signatures, and
 * reissues access tokens. GenerateTokens builds the refresh token from the access token's
 * descriptor, adding a lowercase marker claim and a longer expiry, and RefreshToken later checks
 * for that marker. Both methods derive the key from the secret the same way, so they must be given
 * the same secret.
 */
using ZALVATIA.Auth.Shared.Misc;
using ZALVATIA.Auth.Shared.Misc.Interfaces;
using ZALVATIA.Auth.Shared.Models.Interfaces;
using ZALVATIA.Auth.Shared.Services.Interfaces;
using Microsoft.IdentityModel.Tokens;
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;

namespace ZALVATIA.Auth.Services
{
    public class JwtService : IJwtService
    {
        #region fields

        private readonly bool SSQEnabled;

        #endregion

        #region ctor

        public JwtService()
        {
           
        }



        #endregion

        public IAuthCredential GenerateTokens(IJwtConfig jwtConfig, IAuthCredential? credential, IAuthUser user)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            // The secret's ASCII bytes are the HMAC key, and any non-ASCII character becomes '?'
            // before signing.
            var key = Encoding.ASCII.GetBytes(jwtConfig.Secret);

            // User ID and role code are each written under a standard and a custom claim type; the
            // application claim is the one AuthProviderService reads back when refreshing.
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Issuer = jwtConfig.Issuer,
                Audience = jwtConfig.Audience,
                Subject = new ClaimsIdentity(new[]
                {
                   new Claim(ClaimTypes.Sid, user.ID.ToString()),
                   new Claim(eAuthClaimsExtension.UserId.ToString(), user.ID.ToString()),
                   new Claim(ClaimTypes.Role, user.RoleCode),
                   new Claim(eAuthClaimsExtension.RoleCode.ToString(), user.RoleCode),
                   new Claim(eAuthClaimsExtension.ApplicationClaim.ToString(), credential.Application)
                 }),
                //Questa è la durata dell'access token
                Expires = DateTime.UtcNow.AddMinutes(jwtConfig.AccessExpirationInMinutes),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key),
                SecurityAlgorithms.HmacSha256Signature)
            };

            var token = tokenHandler.CreateToken(tokenDescriptor);
            credential.JwtAccessToken = tokenHandler.WriteToken(token);

            // The access token is already serialized, so the new expiry and marker claim affect
            // only the refresh token. With lifetimes of 15 and 1440 minutes, the access token
            // expires in 15 minutes and the refresh token in a day.
            tokenDescriptor.Expires = DateTime.UtcNow.AddMinutes(jwtConfig.RefreshExpirationInMinutes);
            //Marchiamo a chiaro usato dell'applicazione
            tokenDescriptor.Subject.AddClaim(new Claim(eAuthClaimsExtension.RefreshClaim.ToString(), eAuthClaimsExtension.RefreshClaim.ToString().ToLower()));
            token = tokenHandler.CreateToken(tokenDescriptor);
            credential.JwtRefreshToken = tokenHandler.WriteToken(token);

            return credential;
        }

        /// <summary>
        /// Reads the expiry without checking the signature; null, empty or malformed input counts
        /// as invalid.
        /// </summary>
        public bool IsTokenValid(string jwttoken)
        {
            var result = false;

            if (!string.IsNullOrEmpty(jwttoken) && new JwtSecurityTokenHandler().CanReadToken(jwttoken))
            {
                var tokenHandler = new JwtSecurityTokenHandler();
                // A token without an exp claim has a ValidTo of DateTime.MinValue and so counts as
                // expired; no clock skew is allowed.
                result = tokenHandler.ReadJwtToken(jwttoken).ValidTo >= DateTime.UtcNow;
            }

            return result;
        }
        public string GetClaimFromJwt(string jwttoken, string claim)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            // The token is only decoded, not verified. A missing claim yields an empty string, and
            // a claim type that appears twice makes SingleOrDefault throw.
            return tokenHandler.ReadJwtToken(jwttoken).Claims.SingleOrDefault(e => e.Type.Equals(claim))?.Value ?? string.Empty;
        }

        public async Task<IList<Claim>> GetJwtClaimsList(string jwttoken)
        {
            var tokenHandler = new JwtSecurityTokenHandler();
            return tokenHandler.ReadJwtToken(jwttoken).Claims.ToList();
        }

        /// <summary>
        /// Reissues an access token from an expired one, keeping its claims but giving it a fresh
        /// expiry, once the credential's refresh token is found signed, unexpired and marked.
        /// </summary>
        public IAuthCredential RefreshToken(IJwtConfig jwtConfig, IAuthCredential credential)
        {
            var tokenHandler = new JwtSecurityTokenHandler();

            var key = Encoding.ASCII.GetBytes(jwtConfig.Secret);
            var tokenDescriptor = new SecurityTokenDescriptor
            {
                Issuer = jwtConfig.Issuer,
                Audience = jwtConfig.Audience,
                Subject = new ClaimsIdentity(),

                Expires = DateTime.UtcNow.AddMinutes(jwtConfig.AccessExpirationInMinutes),
                SigningCredentials = new SigningCredentials(new SymmetricSecurityKey(key),
                SecurityAlgorithms.HmacSha256Signature)
            };

            // Issuer and audience are checked only when configured, and lifetime is off so an
            // expired access token still passes the signature check.
            var validationParameters = new TokenValidationParameters
            {
                ValidateIssuerSigningKey = true,
                IssuerSigningKey = new SymmetricSecurityKey(key),
                ValidateIssuer = !string.IsNullOrEmpty(jwtConfig.Issuer),
                ValidIssuer = jwtConfig.Issuer,
                ValidateAudience = !string.IsNullOrEmpty(jwtConfig.Audience),
                ValidAudience = jwtConfig.Audience,
                ValidateLifetime = false
            };

            // ValidateToken throws on a bad signature or a mismatched issuer or audience, so a
            // token not signed with this secret stops the refresh here.
            tokenHandler.ValidateToken(credential.JwtAccessToken, validationParameters, out var validatedToken);

            // The clone lets the refresh token's expiry be checked without changing the access
            // token's parameters.
            var refreshParameters = validationParameters.Clone();
            refreshParameters.ValidateLifetime = true;
            // Both tokens share one key, so the marker claim is what keeps an access token from
            // being accepted as a refresh token.
            if (!tokenHandler.ValidateToken(credential.JwtRefreshToken, refreshParameters, out _).HasClaim(eAuthClaimsExtension.RefreshClaim.ToString(), eAuthClaimsExtension.RefreshClaim.ToString().ToLower()))
                throw new SecurityTokenValidationException("JwtRefreshToken non valido");

            // Registered claims are dropped because the descriptor sets issuer, audience and
            // expiry afresh; user ID, role and application are copied.
            var tokenClaims = ((JwtSecurityToken)validatedToken).Claims.Where(e => !(new List<string> { "iss", "aud", "nbf", "iat", "exp" }).Any(c => c.Equals(e.Type)));

            foreach (var claim in tokenClaims) tokenDescriptor.Subject.AddClaim(new Claim(claim.Type, claim.Value));

            var token = tokenHandler.CreateToken(tokenDescriptor);
            // Only the access token is replaced; the credential keeps the refresh token it arrived
            // with.
            credential.JwtAccessToken = tokenHandler.WriteToken(token);

            return credential;
        }

    }
}
