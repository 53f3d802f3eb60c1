/*
 * Returns the authentication authority's provider or a named external provider, each carrying the
 * tokens it obtained.
 */
using ZALVATIA.Auth.Shared.Models.Interfaces;

namespace ZALVATIA.Auth.Shared.Services.Interfaces
{
    public interface IAuthProviderService
    {
        Task<IAuthProvider> GetAuthenticationProvider();
        Task<IAuthProvider> GetProvider(string ProviderName);
    }
}
