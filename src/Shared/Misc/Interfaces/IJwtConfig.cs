/*
 * Settings the token services need to sign, address and time tokens; JwtConfig implements them.
 */
namespace ZALVATIA.Auth.Shared.Misc.Interfaces
{
    public interface IJwtConfig
    {
        string Secret { get; set; }
        string Issuer { get; set; }
        string Audience { get; set; }
        int AccessExpirationInMinutes { get; set; }
        int RefreshExpirationInMinutes { get; set; }
    }
}
