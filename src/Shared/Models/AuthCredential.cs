/*
 * Credential passed to and returned from token calls: username, password and application go in,
 * and access and refresh tokens come back; every field starts as an empty string.
 */
using ZALVATIA.Auth.Shared.Models.Interfaces;

namespace ZALVATIA.Auth.Shared.Models
{
    public class AuthCredential : IAuthCredential
    {
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string Application { get; set; } = string.Empty;
        public string JwtAccessToken { get; set; } = string.Empty;
        public string JwtRefreshToken { get; set; } = string.Empty;
    }
}
