/*
 * Unit tests for the token services. Tokens are issued through JwtService with one fixed
 * configuration and user, then read back, validated, decoded into identities and refreshed. Issue
 * and Expired are internal so that ProviderServiceTests can build HTTP responses under the same
 * secret, issuer and audience. Expired builds an already lapsed token directly with the handler,
 * giving the validity, identity and refresh tests a token the service would not issue. Signing it
 * with another secret yields a forged token.
 */
using System.IdentityModel.Tokens.Jwt;
using System.Security.Claims;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using ZALVATIA.Auth.Shared.Misc;
using ZALVATIA.Auth.Shared.Models;

namespace ZALVATIA.Auth.Services.Tests
{
    public class JwtServiceTests
    {
        /// <summary>
        /// Expired signs with the ASCII bytes of this string; its 42 characters give a 336-bit
        /// HMAC-SHA256 key.
        /// </summary>
        internal const string SECRET = "a-secret-of-at-least-thirty-two-characters";

        /// <summary>
        /// Five-minute access and sixty-minute refresh lifetimes make the refresh token outlive the
        /// access token, which the first test checks through ValidTo.
        /// </summary>
        private static readonly JwtConfig Config = new JwtConfig
        {
            Secret = SECRET,
            Issuer = "issuer",
            Audience = "audience",
            AccessExpirationInMinutes = 5,
            RefreshExpirationInMinutes = 60
        };

        /// <summary>
        /// Shared by all tests; the ID is random on each run, so assertions compare against User.ID
        /// rather than a literal.
        /// </summary>
        private static readonly AuthUser User = new AuthUser { ID = Guid.NewGuid(), Username = "mario", RoleCode = "Admin" };

        /// <summary>
        /// A fresh pair for the shared user with application "app"; the cast throws
        /// InvalidCastException if GenerateTokens returns another IAuthCredential type.
        /// </summary>
        internal static AuthCredential Issue()
        {
            return (AuthCredential)new JwtService().GenerateTokens(Config, new AuthCredential { Application = "app" }, User);
        }

        /// <summary>
        /// A token that JwtService can't issue: already expired, with the claims GenerateTokens writes.
        /// </summary>
        internal static string Expired(string secret)
        {
            // Carries the user ID, role and application claims, but no username claim and no
            // refresh claim.
            var claims = new[]
            {
                new Claim(eAuthClaimsExtension.UserId.ToString(), User.ID.ToString()),
                new Claim(eAuthClaimsExtension.RoleCode.ToString(), User.RoleCode),
                new Claim(eAuthClaimsExtension.ApplicationClaim.ToString(), "app")
            };
            // The key is the ASCII bytes of the given secret, so a different secret yields a token
            // whose signature fails under Config.
            var signing = new SigningCredentials(new SymmetricSecurityKey(Encoding.ASCII.GetBytes(secret)), SecurityAlgorithms.HmacSha256Signature);
            // NotBefore two hours ago and expiry one hour ago, far past any few minutes of
            // clock-skew tolerance, so the token is never valid.
            var token = new JwtSecurityToken(Config.Issuer, Config.Audience, claims, DateTime.UtcNow.AddHours(-2), DateTime.UtcNow.AddHours(-1), signing);
            return new JwtSecurityTokenHandler().WriteToken(token);
        }

        /// <summary>
        /// Reads one claim through JwtService, which gives "" rather than null for a missing claim;
        /// the RefreshClaim check on the access token depends on that.
        /// </summary>
        private static string ClaimOf(string jwttoken, eAuthClaimsExtension claim)
        {
            return new JwtService().GetClaimFromJwt(jwttoken, claim.ToString());
        }

        [Fact]
        public void GenerateTokens_IssuesAnAccessTokenAndALongerRefreshToken()
        {
            var credential = Issue();

            Assert.Equal(User.ID.ToString(), ClaimOf(credential.JwtAccessToken, eAuthClaimsExtension.UserId));
            Assert.Equal("Admin", ClaimOf(credential.JwtAccessToken, eAuthClaimsExtension.RoleCode));
            Assert.Equal("app", ClaimOf(credential.JwtAccessToken, eAuthClaimsExtension.ApplicationClaim));
            // An empty string means the claim is absent, so the access token carries no refresh
            // marker.
            Assert.Equal("", ClaimOf(credential.JwtAccessToken, eAuthClaimsExtension.RefreshClaim));
            Assert.Equal("app", ClaimOf(credential.JwtRefreshToken, eAuthClaimsExtension.ApplicationClaim));
            Assert.Equal("refreshclaim", ClaimOf(credential.JwtRefreshToken, eAuthClaimsExtension.RefreshClaim));
            var handler = new JwtSecurityTokenHandler();
            // With Config's lifetimes the gap is about 55 minutes, 60 minus 5.
            Assert.True(handler.ReadJwtToken(credential.JwtRefreshToken).ValidTo > handler.ReadJwtToken(credential.JwtAccessToken).ValidTo);
        }

        [Fact]
        public void IsTokenValid_TakesAFreshTokenOnly()
        {
            var fresh = Issue().JwtAccessToken;
            var expired = Expired(SECRET);

            Assert.True(new JwtService().IsTokenValid(fresh));
            Assert.False(new JwtService().IsTokenValid(expired));
            // Both services report an empty string as invalid instead of throwing.
            Assert.False(new JwtService().IsTokenValid(""));
            Assert.True(new AuthJwtService().IsTokenValid(fresh));
            Assert.False(new AuthJwtService().IsTokenValid(expired));
            Assert.False(new AuthJwtService().IsTokenValid(""));
        }

        [Fact]
        public async Task Claims_AreReadOneByOneAndAsAList()
        {
            var token = Issue().JwtAccessToken;
            var jwtService = new JwtService();
            var authJwtService = new AuthJwtService();

            // The two services differ on a missing claim: JwtService returns "" and AuthJwtService
            // returns null.
            Assert.Equal("", jwtService.GetClaimFromJwt(token, "missing"));
            // Claim types are the enum names, so the literal "RoleCode" matches
            // eAuthClaimsExtension.RoleCode.
            Assert.Contains(await jwtService.GetJwtClaimsList(token), c => c.Type == "RoleCode" && c.Value == "Admin");
            Assert.Equal("app", authJwtService.GetClaimFromJwt(token, "ApplicationClaim")?.Value);
            Assert.Null(authJwtService.GetClaimFromJwt(token, "missing"));
            Assert.Contains(authJwtService.GetClaimsListFromJwt(token), c => c.Key == "UserId" && c.Value == User.ID.ToString());
        }

        [Fact]
        public void GetIdentityJwt_ReadsTheUserOfAValidTokenOnly()
        {
            var identity = new AuthJwtService(Config).GetIdentityJwt(Issue().JwtAccessToken);
            // This token differs from an issued one only in its secret, so its rejection below
            // shows that the signature is checked against Config.
            var forged = new JwtService().GenerateTokens(new JwtConfig { Secret = "another-secret-of-thirty-two-characters", Issuer = "issuer",
                Audience = "audience", AccessExpirationInMinutes = 5, RefreshExpirationInMinutes = 60 }, new AuthCredential(), User).JwtAccessToken;

            Assert.True(identity.IsAuthenticated);
            Assert.Equal(User.ID, identity.User?.ID);
            Assert.Equal("Admin", identity.User?.RoleCode);
            Assert.Equal("app", identity.Application?.Code);
            // An expired token with the right signature is refused too, so expiry is checked as
            // well.
            Assert.False(new AuthJwtService(Config).GetIdentityJwt(Expired(SECRET)).IsAuthenticated);
            Assert.False(new AuthJwtService(Config).GetIdentityJwt(forged).IsAuthenticated);
        }

        [Fact]
        public void RefreshToken_ReissuesAnExpiredTokenForAValidRefreshTokenOnly()
        {
            var tokens = Issue();
            // The access token passed in has already expired; a valid refresh token from the same
            // secret is enough to get a new, valid access token that keeps the user and
            // application claims.
            var renewed = new JwtService().RefreshToken(Config, new AuthCredential { JwtAccessToken = Expired(SECRET), JwtRefreshToken = tokens.JwtRefreshToken }).JwtAccessToken;

            Assert.True(new JwtService().IsTokenValid(renewed));
            Assert.Equal(User.ID.ToString(), ClaimOf(renewed, eAuthClaimsExtension.UserId));
            Assert.Equal("app", ClaimOf(renewed, eAuthClaimsExtension.ApplicationClaim));
            // Three pairs fail, each with a SecurityTokenException subtype: an access token signed
            // with another secret, an expired refresh token, and an access token in the refresh
            // token's place.
            Assert.ThrowsAny<SecurityTokenException>(() => new JwtService().RefreshToken(Config,
                new AuthCredential { JwtAccessToken = Expired("another-secret-of-thirty-two-characters"), JwtRefreshToken = tokens.JwtRefreshToken }));
            Assert.ThrowsAny<SecurityTokenException>(() => new JwtService().RefreshToken(Config,
                new AuthCredential { JwtAccessToken = Expired(SECRET), JwtRefreshToken = Expired(SECRET) }));
            Assert.ThrowsAny<SecurityTokenException>(() => new JwtService().RefreshToken(Config,
                new AuthCredential { JwtAccessToken = Expired(SECRET), JwtRefreshToken = tokens.JwtAccessToken }));
        }
    }
}
