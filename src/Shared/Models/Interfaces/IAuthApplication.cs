/*
 * Contract for the application part of a decoded identity, read through its code.
 */
namespace ZALVATIA.Auth.Shared.Models.Interfaces
{
    public interface IAuthApplication
    {
        string Code { get; set; }
    }
}
