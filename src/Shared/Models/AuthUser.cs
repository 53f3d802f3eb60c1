/*
 * User carried in tokens: an ID, a username and a role code, with the strings empty by default.
 */
using ZALVATIA.Auth.Shared.Models.Interfaces;

namespace ZALVATIA.Auth.Shared.Models
{
    public class AuthUser : IAuthUser
    {
        public Guid ID { get; set; }
        public string Username { get; set; } = string.Empty;
        public string RoleCode { get; set; } = string.Empty;
    }
}
