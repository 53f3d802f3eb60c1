/*
 * Bindable implementation of IJwtConfig; the strings start empty and both lifetimes start at zero
 * minutes until configuration binding fills them.
 */
using ZALVATIA.Auth.Shared.Misc.Interfaces;

namespace ZALVATIA.Auth.Shared.Misc
{
    public class JwtConfig : IJwtConfig
    {
        public string Secret { get; set; } = string.Empty;
        public string Issuer { get; set; } = string.Empty;
        public string Audience { get; set; } = string.Empty;
        public int AccessExpirationInMinutes { get; set; }
        public int RefreshExpirationInMinutes { get; set; }
    }
}
