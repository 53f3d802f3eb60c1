/*
 * Contract for a single token claim exposed as a key and value.
 */
namespace ZALVATIA.Auth.Shared.Models.Interfaces
{
    public interface IAuthClaimBase
    {
        string Key { get; set; }
        string Value { get; set; }
    }
}
