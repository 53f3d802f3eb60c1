/*
 * Tests the two provider services against faked HTTP: Flurl's HttpTest intercepts each call,
 * answers from queued responses and records requests for assertions. Services builds either
 * service from an in-memory configuration of one authority and one external provider, and hands
 * back its two lookups as delegates, so each case runs unchanged on both. Responses are token
 * pairs from JwtServiceTests, so their expiry states are real: fresh, access token expired with
 * refresh token valid, or both expired. The cases cover caching, renewal, logging in again,
 * failure and the external form encodings.
 */
using System.Security;
using Flurl.Http.Content;
using Flurl.Http.Testing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using ZALVATIA.Auth.Shared.Models;
using ZALVATIA.Auth.Shared.Models.Interfaces;

namespace ZALVATIA.Auth.Services.Tests
{
    /// <summary>
    /// Each case runs on AuthProviderService (false) and on AuthProvidersService (true); the
    /// external provider is configured with the send mode that each service handles.
    /// </summary>
    public class ProviderServiceTests
    {
        /// <summary>
        /// The authority Url plus the authenticate route with its trailing slash; the JSON login
        /// posts here.
        /// </summary>
        private const string AUTHENTICATE = "http://authority/Authentication/Authenticate/";

        /// <summary>
        /// With withJwtService false the two-argument constructors are used; the Json case runs
        /// both ways, so login and caching must work without a token service.
        /// </summary>
        private static (Func<Task<IAuthProvider>> Authority, Func<string, Task<IAuthProvider>> Provider) Services(bool plural, bool withJwtService = true)
        {
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["Security:AuthenticationAuthorityProvider:Name"] = "authority",
                ["Security:AuthenticationAuthorityProvider:Url"] = "http://authority",
                ["Security:AuthenticationAuthorityProvider:Username"] = "service",
                ["Security:AuthenticationAuthorityProvider:Password"] = "secret",
                ["Security:AuthenticationAuthorityProvider:SendCredentialMode"] = "Json",
                ["Security:ExternalProviders:0:Name"] = "external",
                ["Security:ExternalProviders:0:Url"] = "http://external/login",
                ["Security:ExternalProviders:0:Username"] = "service",
                ["Security:ExternalProviders:0:Password"] = "secret",
                ["Security:ExternalProviders:0:SendCredentialMode"] = plural ? "form_urlencode" : "Multiform"
            }).Build();

            if (plural)
            {
                // The plural service takes an AuthJwtService and the singular one a JwtService.
                var providers = withJwtService ? new AuthProvidersService(NullLogger<AuthProvidersService>.Instance, configuration, new AuthJwtService())
                    : new AuthProvidersService(NullLogger<AuthProvidersService>.Instance, configuration);
                return (providers.GetAuthenticationProvider, providers.GetProvider);
            }
            var provider = withJwtService ? new AuthProviderService(NullLogger<AuthProviderService>.Instance, configuration, new JwtService())
                : new AuthProviderService(NullLogger<AuthProviderService>.Instance, configuration);
            return (provider.GetAuthenticationProvider, provider.GetProvider);
        }

        [Theory, InlineData(false, true), InlineData(true, true), InlineData(false, false), InlineData(true, false)]
        public async Task Json_LogsInOnceAndCachesTheProvider(bool plural, bool withJwtService)
        {
            using var http = new HttpTest();
            var tokens = JwtServiceTests.Issue();
            http.RespondWithJson(tokens);
            var services = Services(plural, withJwtService);

            var provider = await services.Authority();
            // The second lookup returns the same object, so the cached provider with a still valid
            // token is reused without a new request.
            Assert.Same(provider, await services.Authority());

            Assert.Equal(tokens.JwtAccessToken, provider.JwtAccessToken);
            Assert.Equal(tokens.JwtRefreshToken, provider.JwtRefreshToken);
            // The login posts JSON with the configured username and password and the provider's
            // Name as Application, exactly once.
            http.ShouldHaveCalled(AUTHENTICATE).WithVerb(HttpMethod.Post).WithRequestJson(new AuthCredential
            {
                Username = "service", Password = "secret", Application = "authority"
            }).Times(1);
            // No other request was made at all, so there was no refresh call either.
            http.ShouldHaveMadeACall().Times(1);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task ExpiredAccessToken_IsRenewedWithTheRefreshToken(bool plural)
        {
            using var http = new HttpTest();
            var refresh = JwtServiceTests.Issue().JwtRefreshToken;
            var renewed = JwtServiceTests.Issue().JwtAccessToken;
            // The first response holds an expired access token and a valid refresh token; the
            // second holds only the renewed access token.
            http.RespondWithJson(new AuthCredential { JwtAccessToken = JwtServiceTests.Expired(JwtServiceTests.SECRET), JwtRefreshToken = refresh })
                .RespondWithJson(new AuthCredential { JwtAccessToken = renewed });
            var services = Services(plural);

            // The first lookup logs in and caches the expired pair; the second finds the access
            // token expired and calls the refresh route.
            await services.Authority();
            var provider = await services.Authority();

            Assert.Equal(renewed, provider.JwtAccessToken);
            // The renewal response's refresh token is empty, yet the provider keeps the original
            // one.
            Assert.Equal(refresh, provider.JwtRefreshToken);
            // The refresh token goes as the bearer token, and the body's Application is "app",
            // which only the tokens from Issue carry, not the provider name.
            http.ShouldHaveCalled("http://authority/Authentication/RefreshAuthentication/")
                .WithOAuthBearerToken(refresh).WithRequestBody("*\"Application\":\"app\"*");
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task BothTokensExpired_LogsInAgain(bool plural)
        {
            using var http = new HttpTest();
            var expired = JwtServiceTests.Expired(JwtServiceTests.SECRET);
            var tokens = JwtServiceTests.Issue();
            // Both tokens in the first response have expired, so the second lookup cannot refresh
            // and must authenticate again, this time receiving a fresh pair.
            http.RespondWithJson(new AuthCredential { JwtAccessToken = expired, JwtRefreshToken = expired }).RespondWithJson(tokens);
            var services = Services(plural);

            await services.Authority();
            var provider = await services.Authority();

            Assert.Equal(tokens.JwtAccessToken, provider.JwtAccessToken);
            // Two calls to the authenticate route: the first login and the second.
            http.ShouldHaveCalled(AUTHENTICATE).Times(2);
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task FailedCall_EndsInSecurityException(bool plural)
        {
            using var http = new HttpTest();
            // Every call answers 401, and the exact type check below requires the service to turn
            // that into a SecurityException rather than pass Flurl's exception through.
            http.RespondWith(status: 401);

            await Assert.ThrowsAsync<SecurityException>(() => Services(plural).Authority());
        }

        [Theory, InlineData(false), InlineData(true)]
        public async Task ExternalProvider_PostsItsFormToTheBareUrl(bool plural)
        {
            using var http = new HttpTest();
            var tokens = JwtServiceTests.Issue();
            http.RespondWithJson(tokens);

            // No authority call comes before the external lookup: exactly one request is logged.
            var provider = await Services(plural).Provider("external");

            Assert.Equal("external", provider.Name);
            Assert.Equal(tokens.JwtAccessToken, provider.JwtAccessToken);
            var call = http.CallLog.Single();
            // The external provider's Url is used as it stands, with no route appended, unlike the
            // authority's.
            Assert.Equal("http://external/login", call.Request.Url.ToString());
            if (plural)
                Assert.Equal("Username=service&Password=secret", Assert.IsType<CapturedUrlEncodedContent>(call.HttpRequestMessage.Content).Content);
            else
                Assert.Equal(["service", "secret"], Assert.IsType<CapturedMultipartContent>(call.HttpRequestMessage.Content).Parts
                    .Cast<CapturedStringContent>().Select(p => p.Content));
        }
    }
}
