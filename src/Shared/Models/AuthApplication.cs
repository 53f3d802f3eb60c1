/*
 * Application an identity belongs to, named by the code read from its token.
 */
using ZALVATIA.Auth.Shared.Models.Interfaces;

namespace ZALVATIA.Auth.Shared.Models
{
    public class AuthApplication : IAuthApplication
    {
        public string Code { get; set; } = string.Empty;
    }
}
