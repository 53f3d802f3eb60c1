/*
 * A configured token provider: its login URL, credentials and send mode, plus the tokens last
 * obtained from it.
 */
using ZALVATIA.Auth.Shared.Models.Interfaces;

namespace ZALVATIA.Auth.Shared.Models
{
    public class AuthProvider : IAuthProvider
    {
        public string Name { get; set; } = string.Empty;
        public string Url { get; set; } = string.Empty;
        public string Username { get; set; } = string.Empty;
        public string Password { get; set; } = string.Empty;
        public string SendCredentialMode { get; set; } = string.Empty;
        public string JwtAccessToken { get; set; } = string.Empty;
        public string JwtRefreshToken { get; set; } = string.Empty;

        /// <summary>
        /// A provider can log in only when a username is set; a null or empty Username gives false.
        /// </summary>
        public bool SupportAuthentication()
        {
            return !string.IsNullOrEmpty(Username);
        }
    }
}
