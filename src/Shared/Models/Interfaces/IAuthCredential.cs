/*
 * Contract for the credential passed into and returned by token issuing, refreshing and provider
 * login.
 */
namespace ZALVATIA.Auth.Shared.Models.Interfaces
{
    public interface IAuthCredential
    {
        string Username { get; set; }
        string Password { get; set; }
        string Application { get; set; }
        string JwtAccessToken { get; set; }
        string JwtRefreshToken { get; set; }
    }
}
