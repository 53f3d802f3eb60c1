/*
 * Hands out configured provider records that carry access and refresh tokens, caching each by name
 * for the life of the service instance. GetProvider binds a provider from configuration on first
 * request, authenticates it through AuthenticateProvider when it supports authentication, and
 * caches it only on success. Later requests return the cached record, first refreshing an expired
 * access token, or re-authenticating when the refresh token has expired too. Authentication
 * failures surface as SecurityException. The JWT service is used only for expiry checks and claim
 * reading.
 */
using ZALVATIA.Logging.Shared.Serilog.Seq;
using ZALVATIA.Auth.Shared.Misc;
using ZALVATIA.Auth.Shared.Models;
using ZALVATIA.Auth.Shared.Models.Interfaces;
using ZALVATIA.Auth.Shared.Services.Interfaces;
using Flurl.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using System.Security;

namespace ZALVATIA.Auth.Services
{
    public class AuthProvidersService : IAuthProvidersService
    {
        private readonly ILogger<AuthProvidersService> _logger;
        private readonly IConfiguration _configuration;
        private readonly IAuthJwtService _jwtService;
        /// <summary>
        /// Entries are added only after successful authentication, and their tokens are then
        /// updated in place.
        /// </summary>
        private readonly IDictionary<string, IAuthProvider> _authproviders;
        private const string AUTHENTICATION_AUTHORITY_PROVIDER = "AuthenticationAuthorityProvider";


        public AuthProvidersService(ILogger<AuthProvidersService> logger,IConfiguration configuration)
        {
            _logger = logger;
            _logger.ZALVATIALog().LogDebug("Sono passato dal controller senza il JwtService");
            _configuration = configuration;
            // An AuthJwtService without JwtConfig is enough here, because this class only checks
            // expiry and reads claims, and neither needs the signing config.
            _jwtService = new AuthJwtService();
            _authproviders = new Dictionary<string, IAuthProvider>();
        }


        public AuthProvidersService(ILogger<AuthProvidersService> logger, IConfiguration configuration, IAuthJwtService jwtService)
        {
            _logger = logger;
            _configuration = configuration;
            _jwtService= jwtService;
            _authproviders = new Dictionary<string, IAuthProvider>();
        }

        public async Task<IAuthProvider> GetAuthenticationProvider()
        {
            return await GetProvider(AUTHENTICATION_AUTHORITY_PROVIDER);
        }

        public async Task<IAuthProvider> GetProvider(string ProviderName)
        {
            IAuthProvider provider = new AuthProvider();

            if (!_authproviders.Keys.Contains(ProviderName))
            {
                // The authority provider binds from one section, so an absent section leaves a
                // default AuthProvider instead of throwing. Other names are matched by Name in the
                // ExternalProviders list. A missing name or list throws InvalidOperationException,
                // and two entries with the same name make SingleOrDefault throw.
                if (ProviderName.Equals(AUTHENTICATION_AUTHORITY_PROVIDER))
                {
                    _configuration.GetSection("Security:" + AUTHENTICATION_AUTHORITY_PROVIDER).Bind(provider);
                }
                else
                {
                    provider = _configuration.GetSection("Security:ExternalProviders").Get<IList<AuthProvider>>()?.SingleOrDefault(e => e.Name.Equals(ProviderName)) ?? throw new InvalidOperationException("Provider " + ProviderName + " non configurato.");
                }

                // A provider that does not support authentication counts as authenticated and is
                // cached without any call to its endpoint.
                bool autenticated = !provider.SupportAuthentication();
                if(!autenticated)
                    autenticated = await AuthenticateProvider(provider);

                if (autenticated)
                    _authproviders.Add(ProviderName, provider);
                else
                {
                    _logger.ZALVATIALog().LogError("Provider {Provider}. Impossibile autenticare", ProviderName);
                    throw new SecurityException("Autenticazione fallita");
                }
            }
            else
            {
                // The Contains check above guarantees this lookup succeeds.
                _authproviders.TryGetValue(ProviderName, out provider);

                //Controllo se il token è scaduto.
                if (provider.SupportAuthentication() && !_jwtService.IsTokenValid(provider.JwtAccessToken))
                {
                    _logger.ZALVATIALog().LogTrace("Provider {Provider}. JwtAccessToken scaduto", ProviderName);

                    //Token scaduto, provo a validare il relativo Refresh Token. E se questo è valido provvedo a fare il refresh dell'authentication
                    if (_jwtService.IsTokenValid(provider.JwtRefreshToken))
                    {
                        _logger.ZALVATIALog().LogTrace("Provider {Provider}. JwtRefreshToken valido. Refresho", ProviderName);

                        // The refresh body carries the application claim of the expired access
                        // token, or the provider name when that claim is missing or empty, plus
                        // the expired access token itself.
                        IAuthCredential credential = new AuthCredential()
                        {
                            Application = _jwtService.GetClaimFromJwt(provider.JwtAccessToken, eAuthClaimsExtension.ApplicationClaim.ToString())?.Value ?? string.Empty,
                            JwtAccessToken = provider.JwtAccessToken
                        };

                        if (string.IsNullOrEmpty(credential.Application))
                            credential.Application = provider.Name;

                        try
                        {
                            // The refresh token is sent as the bearer header, and only the access
                            // token is replaced from the response. The stored refresh token
                            // therefore keeps its original expiry, and once it lapses the else
                            // branch below re-authenticates fully.
                            credential = await (provider.Url + "/Authentication/RefreshAuthentication/").WithOAuthBearerToken(provider.JwtRefreshToken).PostJsonAsync(credential).ReceiveJson<AuthCredential>();
                            provider.JwtAccessToken = credential.JwtAccessToken;
                        }
                        catch (FlurlHttpException ex)
                        {
                            _logger.ZALVATIALog().LogError(ex,"Provider {Provider}. Impossibile eseguire il refresh auth", ProviderName);
                            throw new SecurityException("Autenticazione fallita");
                        }
                    }
                    else
                    {
                        _logger.ZALVATIALog().LogTrace("Provider {Provider}. Anche il JwtRefreshToken è scaduto. Ri-autentico", ProviderName);
                        
                        //refresh token scaduto, bisogna ri-autenticare le credenziali.
                        bool autenticated = await AuthenticateProvider(provider);
                        // AuthenticateProvider writes the new tokens into the cached record
                        // itself, so nothing has to be re-added to the cache.
                        if(!autenticated)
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
            bool result = false;
            IAuthCredential credential = new AuthCredential()
            {
                Username = provider.Username,
                Password = provider.Password,
                Application = provider.Name,
            };

            try
            {
                // Enum.Parse is case-sensitive and throws ArgumentException when
                // SendCredentialMode names no enum member. That exception is not caught below and
                // reaches the caller of GetProvider.
                var mode = Enum.Parse(typeof(eAuthProviderSendCredentialMode), provider.SendCredentialMode);
                if (mode is eAuthProviderSendCredentialMode)
                {
                    switch (mode)
                    {
                        case eAuthProviderSendCredentialMode.Json:
                            {
                                // Json mode posts the credential, with the provider Name as
                                // Application, to Url plus /Authentication/Authenticate/ and
                                // stores both returned tokens.
                                credential = await (provider.Url + "/Authentication/Authenticate/").PostJsonAsync(credential).ReceiveJson<AuthCredential>();
                                provider.JwtAccessToken = credential.JwtAccessToken;
                                provider.JwtRefreshToken = credential.JwtRefreshToken;
                                result = true;
                            }
                                break;

                        case eAuthProviderSendCredentialMode.form_urlencode:
                            {
                                // Form mode posts only Username and Password to Url itself, or to
                                // an empty string when Url is null. It stores only the access
                                // token and leaves any earlier refresh token in place.
                                credential = await (provider.Url ?? "").PostUrlEncodedAsync(new
                                    {
                                        Username = provider.Username,
                                        Password = provider.Password
                                    }).ReceiveJson<AuthCredential>();
                                provider.JwtAccessToken = credential.JwtAccessToken;
                                result = true;
                            }
                            break;

                        default:
                            throw new InvalidOperationException("Provider "+provider.Name+". SendCredentialMode non gestito.");
                    }
                }

                _logger.ZALVATIALog().LogTrace("Provider {Provider}/{Mode}. Autenticazione eseguita correttamente", provider.Name, provider.SendCredentialMode);

            }
            catch (FlurlHttpException ex)
            {
                // HTTP failures are logged and give a false result, which GetProvider turns into a
                // SecurityException.
                _logger.ZALVATIALog().LogError(ex,ex.Message);
            }

            return result;
        }

       
    }
}
