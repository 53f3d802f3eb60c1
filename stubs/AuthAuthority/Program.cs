// Stand-in for the authentication server that the provider services call, which can't be had here:
// it checks the accounts in appsettings.json and issues real tokens with the library's JwtService.
using Microsoft.IdentityModel.Tokens;
using ZALVATIA.Auth.Services;
using ZALVATIA.Auth.Shared.Misc;
using ZALVATIA.Auth.Shared.Models;

namespace AuthAuthority
{
    public class Program
    {
        public static void Main(string[] args)
        {
            var app = WebApplication.CreateBuilder(args).Build();
            var jwtConfig = app.Configuration.GetSection("JwtConfig").Get<JwtConfig>()!;
            var jwtService = new JwtService();

            // Tokens for the account that the username and password name; the application is the
            // credential's, or the account's Username where none is sent.
            IResult Issue(AuthCredential credential)
            {
                var account = app.Configuration.GetSection("Accounts").GetChildren()
                    .FirstOrDefault(a => a["Username"] == credential.Username && a["Password"] == credential.Password);
                if (account == null)
                    return Results.Unauthorized();
                if (string.IsNullOrEmpty(credential.Application))
                    credential.Application = credential.Username;
                return Results.Ok(jwtService.GenerateTokens(jwtConfig, credential, account.Get<AuthUser>()!));
            }

            app.MapPost("/Authentication/Authenticate/", (AuthCredential credential) => Issue(credential));

            app.MapPost("/Authentication/Login", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                return Issue(new AuthCredential { Username = form["username"].ToString(), Password = form["password"].ToString() });
            });

            app.MapPost("/Authentication/RefreshAuthentication/", (HttpRequest request, AuthCredential credential) =>
            {
                // RefreshToken checks the bearer token as the credential's refresh token.
                credential.JwtRefreshToken = request.Headers.Authorization.ToString().Replace("Bearer ", "");
                try
                {
                    return Results.Ok(jwtService.RefreshToken(jwtConfig, credential));
                }
                catch (Exception e) when (e is ArgumentException || e is SecurityTokenException)
                {
                    // A missing or malformed token, an expired refresh token, or one that this server did not sign.
                }
                return Results.Unauthorized();
            });

            app.Run();
        }
    }
}
