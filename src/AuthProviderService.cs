/*
 * Supplies configured upstream providers with working bearer tokens and caches each one by name
 * for the life of the service instance. GetProvider loads a provider's settings from configuration
 * on the first request. If the provider supports authentication, GetProvider logs it in through
 * AuthenticateProvider, then stores it. Later requests reuse the cached object, and when its
 * access token has expired they either refresh it with the refresh token or log in again. Token
 * values are written back onto the cached provider object itself, so every caller holding that
 * reference sees the new tokens.
 */
using System.Security;
using ZALVATIA.Auth.Shared.Misc;
using ZALVATIA.Auth.Shared.Models;
using ZALVATIA.Auth.Shared.Models.Interfaces;
using ZALVATIA.Auth.Shared.Services.Interfaces;
using ZALVATIA.Logging.Shared.Serilog.Seq;
using Flurl.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace ZALVATIA.Auth.Services
{
    public class AuthProviderService: IAuthProviderService
    {
        #region constant

        /// <summary>
        /// Serves both as the cache key and as the configuration section name under Security for
        /// the main authority provider.
        /// </summary>
        private const string AUTHENTICATION_AUTHORITY_PROVIDER = "AuthenticationAuthorityProvider";

        #endregion

        private readonly ILogger<AuthProviderService> _logger;
        private readonly IConfiguration _configuration;

        private readonly IJwtService _jwtService;

        /// <summary>
        /// An entry is added only after any required login has succeeded, so a failed first attempt
        /// is retried from configuration on the next call.
        /// </summary>
        private readonly IDictionary<string, IAuthProvider> _authproviders;
    
        /// <summary>
        /// Checks the cached tokens with a JwtService of its own.
        /// </summary>
        public AuthProviderService(ILogger<AuthProviderService> logger,  
            IConfiguration configuration)
        {
            _logger = logger;
            _logger.ZALVATIALog().LogDebug("Sono passato dal controller senza il JwtService");
            _configuration = configuration;
            // The JwtService is only used here to read token expiry and claims, which needs no
            // configuration.
            _jwtService = new JwtService();
            _authproviders = new Dictionary<string, IAuthProvider>();
        }

        public AuthProviderService(ILogger<AuthProviderService> logger,
            IConfiguration configuration,
            IJwtService jwtService)
        {
            _logger = logger;
            _configuration = configuration;
            _jwtService = jwtService;
            _authproviders = new Dictionary<string, IAuthProvider>();
        }

        public async Task<IAuthProvider> GetAuthenticationProvider()
        {
            return await GetProvider(AUTHENTICATION_AUTHORITY_PROVIDER);
        }

        public async Task<IAuthProvider> GetProvider(string ProviderName)
        {

            // For the main provider, Bind fills this instance from
            // Security:AuthenticationAuthorityProvider; for any other name it is replaced by the
            // matching entry of the Security:ExternalProviders list.
            IAuthProvider provider = new AuthProvider();

            if (!_authproviders.Keys.Contains(ProviderName))
            {
                if (ProviderName.Equals(AUTHENTICATION_AUTHORITY_PROVIDER))
                {
                    _configuration.GetSection(String.Format("Security:{0}", AUTHENTICATION_AUTHORITY_PROVIDER)).Bind(provider);
                }
                else
                {
                    // An unknown name, or two external providers that share the name, throws.
                    provider = _configuration.GetSection("Security:ExternalProviders").Get<IList<AuthProvider>>()
                        ?.SingleOrDefault(e => e.Name.Equals(ProviderName)) ?? throw new InvalidOperationException("Provider " + ProviderName + " non configurato.");
                }
         
                // A provider whose SupportAuthentication is false is cached without tokens, and
                // later calls skip every token check for it.
                if (provider.SupportAuthentication()  && !(await AuthenticateProvider(provider)))
                {
                    _logger.ZALVATIALog().LogError("Provider {Provider}. Impossibile autenticare", ProviderName);
                    throw new SecurityException("Autenticazione fallita");
                }
                
                //Aggiungo il provider
                _authproviders.Add(ProviderName, provider);
            }
            else
            {
                _authproviders.TryGetValue(ProviderName, out provider);

                // IsTokenValid only compares the token's expiry with the current UTC time; an
                // empty or unreadable access token also takes this branch.
                if (provider.SupportAuthentication() && !_jwtService.IsTokenValid(provider.JwtAccessToken))
                {
                    _logger.ZALVATIALog().LogTrace("Provider {Provider}. JwtAccessToken scaduto", ProviderName);

                    if (_jwtService.IsTokenValid(provider.JwtRefreshToken))
                    {
                        _logger.ZALVATIALog().LogTrace("Provider {Provider}. JwtRefreshToken valido. Refresho", ProviderName);

                        // The application name comes from the expired access token's application
                        // claim; when that claim is absent GetClaimFromJwt returns an empty string
                        // and the provider name is used instead.
                        IAuthCredential credential = new AuthCredential
                        {
                            Application = _jwtService.GetClaimFromJwt(provider.JwtAccessToken, eAuthClaimsExtension.ApplicationClaim.ToString()),
                            JwtAccessToken = provider.JwtAccessToken
                        };

                        if (string.IsNullOrEmpty(credential.Application))
                            credential.Application = provider.Name;

                        try
                        {
                            // The refresh token is sent as the bearer header and the old access
                            // token in the body. Only the access token is replaced, so the cached
                            // refresh token keeps its original expiry, and once it lapses the next
                            // expiry leads to a full login instead.
                            credential = await (provider.Url + "/Authentication/RefreshAuthentication/")
                                .WithOAuthBearerToken(provider.JwtRefreshToken) 
                                .PostJsonAsync(credential)
                                .ReceiveJson<AuthCredential>();
                            provider.JwtAccessToken = credential.JwtAccessToken;
                        }
                        catch (FlurlHttpException e)
                        {
                            _logger.ZALVATIALog().LogError(e, "Provider {Provider}. Impossibile eseguire il refresh auth", ProviderName);
                            // HTTP failures are logged with the original exception and surfaced as
                            // SecurityException, leaving the cached tokens unchanged.
                            throw new SecurityException("Autenticazione fallita");
                        }
                    }
                    else
                    {
                        _logger.ZALVATIALog().LogTrace("Provider {Provider}. Anche il JwtRefreshToken è scaduto. Ri-autentico", ProviderName);
                        if (!(await AuthenticateProvider(provider)))
                        {
                            _logger.ZALVATIALog().LogError("Provider {Provider}. Impossibile ri-autenticare dopo la scadenza di entrambi i token", ProviderName);
                            throw new SecurityException("Autenticazione fallita");
                        }
                    }
                }
            }
            return provider;
        }

        private async Task<bool> AuthenticateProvider(IAuthProvider provider)
        {
            var result = false;

            IAuthCredential credential = new AuthCredential { Username = provider.Username, Password = provider.Password, Application = provider.Name};

            try
            {
                // Enum.Parse is case-sensitive here: "Json" matches, "json" throws
                // ArgumentException, and a numeric string such as "5" parses to an undefined value
                // that reaches the default case. None of these are caught below; only HTTP
                // failures yield false.
                var mode = Enum.Parse(typeof(eAuthProviderSendCredentialMode), provider.SendCredentialMode);

                if (mode is eAuthProviderSendCredentialMode)
                {
                    switch (mode)
                    {
                        case eAuthProviderSendCredentialMode.Json:
                            // Json mode posts the credential to Url plus
                            // /Authentication/Authenticate/ and keeps both returned tokens.
                            credential = await (provider.Url + "/Authentication/Authenticate/")
                                .PostJsonAsync(credential)
                                .ReceiveJson<AuthCredential>();
                            provider.JwtAccessToken = credential.JwtAccessToken;
                            provider.JwtRefreshToken = credential.JwtRefreshToken;
                            result = true;
                            break;

                        case eAuthProviderSendCredentialMode.Multiform:
                            // Multiform mode posts username and password as multipart fields to
                            // Url itself and keeps only the access token, so JwtRefreshToken stays
                            // as it was. If that token is empty or expired, GetProvider
                            // re-authenticates rather than refreshes when the access token lapses.
                            credential = await $"{provider.Url}"
                                .PostMultipartAsync(mp =>
                                {
                                    mp.AddStringParts(new
                                    {
                                        username = provider.Username,
                                        password = provider.Password
                                    });
                                })
                                .ReceiveJson<AuthCredential>();
                            provider.JwtAccessToken = credential.JwtAccessToken;
                            result = true;
                            break;

                        default:
                            throw new InvalidOperationException("Provider " + provider.Name + ". SendCredentialMode non gestito.");
                    }
                }
                else
                {
                    throw new InvalidOperationException("Provider " + provider.Name + ". SendCredentialMode non gestito.");
                }

                _logger.ZALVATIALog().LogTrace("Provider {Provider}/{Mode}. Autenticazione eseguita correttamente", provider.Name, provider.SendCredentialMode);
            }
            catch (FlurlHttpException e)
            {
                // A failed HTTP call is logged and reported as false, which GetProvider turns into
                // a SecurityException.
                _logger.ZALVATIALog().LogError(e, e.Message);
            }

            return result;
        }

    }
}
