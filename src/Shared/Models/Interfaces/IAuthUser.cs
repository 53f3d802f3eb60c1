/*
 * Contract for the user a token identifies: ID, username and role code.
 */
namespace ZALVATIA.Auth.Shared.Models.Interfaces
{
    public interface IAuthUser
    {
        Guid ID { get; set; }
        string Username { get; set; }
        string RoleCode { get; set; }
    }
}
