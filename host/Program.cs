/*
 * Configures and runs the web host. It registers the SQLite-backed context and the business and
 * query services once per request, and lets a caller in with either a cookie or an X-Api-Key
 * header under one policy. It creates the schema at start, then builds the request pipeline.
 * Business services and query handlers receive the same scoped context, so an entity a query
 * handler loads is tracked by the context the business service saves.
 */
using System.Security.Claims;
using System.Text.Encodings.Web;
using MeldeRo.Traces.Core;
using MeldeRo.Traces.DAL.Impl;
using MeldeRo.Traces.WebApi;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Cookies;
using Microsoft.AspNetCore.Authorization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddLocalization();
// The connection string named Traces picks the SQLite file; the tests replace it with a fresh file
// per test.
builder.Services.AddDbContext<TracesDbContext>(o => o.UseSqlite(builder.Configuration.GetConnectionString("Traces")));
builder.Services.AddScoped<IBomRecipeQryHandler, BomRecipeQryHandler>();
builder.Services.AddScoped<ITraceInfoQryHandler, TraceInfoQryHandler>();
builder.Services.AddScoped<IBomRecipeBiz, BomRecipeBiz>();
builder.Services.AddScoped<ITraceInfoBiz, TraceInfoBiz>();
builder.Services.AddControllers().AddTraceWebApi();

// The cookie is issued by the platform's sign-in service, which is not part of this program; an
// unauthenticated call is answered 401 rather than sent to a sign-in page.
builder.Services.AddAuthentication(CookieAuthenticationDefaults.AuthenticationScheme)
    .AddCookie(o => o.Events.OnRedirectToLogin = ctx =>
    {
        ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
        return Task.CompletedTask;
    })
    .AddScheme<AuthenticationSchemeOptions, ApiKeyAuthenticationHandler>(ApiKeyAuthenticationHandler.SchemeName, null);
// Listing both schemes makes authorization run each of them; the user counts as authenticated when
// either one succeeds.
var cookieOrApiKey = new AuthorizationPolicyBuilder(CookieAuthenticationDefaults.AuthenticationScheme, ApiKeyAuthenticationHandler.SchemeName)
    .RequireAuthenticatedUser()
    .Build();
builder.Services.AddAuthorization(o =>
{
    o.AddPolicy("Policy_CookieAuth_Or_ApiKeyAuth", cookieOrApiKey);
    // Setting the same policy as default gives it to any [Authorize] that names no policy.
    o.DefaultPolicy = cookieOrApiKey;
});

var app = builder.Build();

using (var scope = app.Services.CreateScope())
{
    // EnsureCreated builds the schema only when the database does not exist yet, and it applies no
    // migrations.
    scope.ServiceProvider.GetRequiredService<TracesDbContext>().Database.EnsureCreated();
}

// Front-end files are served before authentication runs, so they need no key; the tests expect
// this with a wrong key.
app.UseTraceMfeStatics();
app.UseAuthentication();
app.UseAuthorization();
app.MapControllers();
app.Run();

/// <summary>
/// Signs in the account that the "ApiKeys" settings section names for the request's X-Api-Key
/// header (key -> account name), as its name identifier.
/// </summary>
class ApiKeyAuthenticationHandler : AuthenticationHandler<AuthenticationSchemeOptions>
{
    public const string SchemeName = "ApiKey";

    private readonly IConfiguration _configuration;

    public ApiKeyAuthenticationHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder, IConfiguration configuration)
        : base(options, logger, encoder)
    {
        _configuration = configuration;
    }

    protected override Task<AuthenticateResult> HandleAuthenticateAsync()
    {
        var key = Request.Headers["X-Api-Key"].ToString();
        // Keys are compared exactly against the child keys of ApiKeys; with ApiKeys:test-key set
        // to tester, the header value test-key signs in the account tester.
        var account = _configuration.GetSection("ApiKeys").GetChildren().FirstOrDefault(c => c.Key == key)?.Value;
        // An unknown or absent key yields no result rather than a failure, so the cookie scheme
        // can still authenticate the caller.
        if (account is null)
            return Task.FromResult(AuthenticateResult.NoResult());

        // Giving the identity an authentication type is what makes it count as authenticated.
        var identity = new ClaimsIdentity([new Claim(ClaimTypes.NameIdentifier, account)], SchemeName);
        return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), SchemeName)));
    }
}

public partial class Program;
