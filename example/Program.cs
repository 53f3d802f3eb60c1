/*
 * Command-line demo of the token library. It binds the JwtConfig section of appsettings.json,
 * registers the services as singletons, issues a token pair for the username and role given as
 * arguments, then decodes the access token back into an identity and renews it. It then asks both
 * provider services for the authentication authority and for one external provider each, and
 * prints the identity read from every provider's access token.
 */
using System.IdentityModel.Tokens.Jwt;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ZALVATIA.Auth.Services;
using ZALVATIA.Auth.Shared.Misc;
using ZALVATIA.Auth.Shared.Misc.Interfaces;
using ZALVATIA.Auth.Shared.Models;
using ZALVATIA.Auth.Shared.Models.Interfaces;
using ZALVATIA.Auth.Shared.Services.Interfaces;

namespace Example
{
    public class Program
    {
        public static async Task Main(string[] args)
        {
            // Exactly two arguments are needed, username then role; anything else prints the usage
            // line and stops.
            if (args.Length != 2)
            {
                Console.WriteLine("usage: dotnet run --project example -- <username> <role>");
                return;
            }

            // The file is read from the build output folder, not the working directory, and it is
            // not optional, so a missing file throws here.
            var configuration = new ConfigurationBuilder().SetBasePath(AppContext.BaseDirectory).AddJsonFile("appsettings.json").Build();
            var jwtConfig = configuration.GetSection("JwtConfig").Get<JwtConfig>()!;
            // Every registration is a singleton, so each provider service is built once and reused
            // for the whole run.
            using var services = new ServiceCollection()
                .AddSingleton<IConfiguration>(configuration)
                .AddSingleton<IJwtConfig>(jwtConfig)
                .AddLogging(logging => logging.AddConsole())
                .AddSingleton<IJwtService, JwtService>()
                .AddSingleton<IAuthJwtService, AuthJwtService>()
                .AddSingleton<IAuthProviderService, AuthProviderService>()
                .AddSingleton<IAuthProvidersService, AuthProvidersService>()
                .BuildServiceProvider();
            var jwtService = services.GetRequiredService<IJwtService>();
            var authJwtService = services.GetRequiredService<IAuthJwtService>();

            var user = new AuthUser { ID = Guid.NewGuid(), Username = args[0], RoleCode = args[1] };
            // The same bound config object is passed to each token call; "example" becomes the
            // token's application claim, printed later as the application code.
            var credential = jwtService.GenerateTokens(jwtConfig, new AuthCredential { Username = user.Username, Application = "example" }, user);
            Console.WriteLine($"Access token: {credential.JwtAccessToken}");

            Print(user.Username, authJwtService.GetIdentityJwt(credential.JwtAccessToken));

            credential = jwtService.RefreshToken(jwtConfig, credential);
            // ReadJwtToken decodes without validating, only to print the new expiry in universal
            // ("u") format.
            Console.WriteLine($"Renewed access token expires at {new JwtSecurityTokenHandler().ReadJwtToken(credential.JwtAccessToken).ValidTo:u}");

            var providerService = services.GetRequiredService<IAuthProviderService>();
            var providersService = services.GetRequiredService<IAuthProvidersService>();
            // The lookups are awaited one by one in array order; external provider 0 goes to
            // AuthProviderService and provider 1 to AuthProvidersService.
            var providers = new[]
            {
                await providerService.GetAuthenticationProvider(),
                await providerService.GetProvider(configuration["Security:ExternalProviders:0:Name"]!),
                await providersService.GetAuthenticationProvider(),
                await providersService.GetProvider(configuration["Security:ExternalProviders:1:Name"]!)
            };
            foreach (var provider in providers)
                Print(provider.Name, authJwtService.GetIdentityJwt(provider.JwtAccessToken));
        }

        private static void Print(string name, IAuthIdentityJwt identity)
        {
            // The null-conditional reads print blanks when an identity has no user or application.
            Console.WriteLine($"{name}: authenticated {identity.IsAuthenticated}, user ID {identity.User?.ID}, username {identity.User?.Username}, role {identity.User?.RoleCode}, application {identity.Application?.Code}");
        }
    }
}
