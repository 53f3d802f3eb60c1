/*
 * Contract for a configured token provider, its login settings and the tokens it last obtained.
 */
namespace ZALVATIA.Auth.Shared.Models.Interfaces
{
    public interface IAuthProvider
    {
        string Name { get; set; }
        string Url { get; set; }
        string Username { get; set; }
        string Password { get; set; }
        string SendCredentialMode { get; set; }
        string JwtAccessToken { get; set; }
        string JwtRefreshToken { get; set; }

        /// <summary>
        /// Reports whether the provider can log in; AuthProvider checks for a username.
        /// </summary>
        bool SupportAuthentication();
    }
}
