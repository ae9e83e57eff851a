// Stand-in for Windows sign-in (Negotiate/NTLM against the domain) to the connector web services,
// for hosts without Windows: a caller signs in with HTTP Basic as one of the accounts listed in the
// settings section "WindowsSignIn:Users" (account name -> password). The account name is the
// user's sign-in name, written as the user's email address (alice@example.com), which the
// directory look-up of the connector takes as the user's email.
using System.Net.Http.Headers;
using System.Security.Claims;
using System.Text;
using System.Text.Encodings.Web;
using Microsoft.AspNetCore.Authentication;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace MeldaRix.Stubs.WindowsSignIn;

public class WindowsSignInHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
    : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
{
    public const string SchemeName = "Windows";

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        if (!AuthenticationHeaderValue.TryParse(Request.Headers.Authorization, out var header) || !"Basic".Equals(header.Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult(AuthenticateResult.NoResult());
        }

        string[] credentials;
        try
        {
            credentials = Encoding.UTF8.GetString(Convert.FromBase64String(header.Parameter ?? "")).Split(':', 2);
        }
        catch (FormatException)
        {
            return Task.FromResult(AuthenticateResult.Fail("Malformed credentials."));
        }

        var account = configuration.GetSection("WindowsSignIn:Users").GetChildren()
            .FirstOrDefault(x => string.Equals(x.Key, credentials[0], StringComparison.OrdinalIgnoreCase));
        if (account == null || credentials.Length < 2 || account.Value != credentials[1])
        {
            return Task.FromResult(AuthenticateResult.Fail("Unknown user name or bad password."));
        }

        var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, account.Key)], SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }

    protected override Task HandleChallengeAsync(AuthenticationProperties properties)
    {
        Response.Headers.WWWAuthenticate = "Basic realm=\"Windows\"";
        return base.HandleChallengeAsync(properties);
    }
}

public static class WindowsSignInExtensions
{
    public static AuthenticationBuilder AddWindowsSignIn(this AuthenticationBuilder builder) =>
        builder.AddScheme<AuthenticationSchemeOptions, WindowsSignInHandler>(WindowsSignInHandler.SchemeName, null);
}
