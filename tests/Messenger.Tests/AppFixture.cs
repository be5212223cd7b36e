using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SqlServerStandIn;
using Xunit;

namespace Messenger.Tests;

/// <summary>
/// Starts the SQL Server stand-in in process on a free port with a temporary data folder, and the
/// app on Kestrel (so SignalR and the announcement scheduler reach it over HTTP).
/// </summary>
public sealed class AppFixture : WebApplicationFactory<Startup>
{
    public const string AdminEmail = "setup.admin@mail.example";
    public const string AdminPassword = "Setup-Admin-1";
    readonly string _dataFolder = Path.Combine(Path.GetTempPath(), "messenger-tests-" + Guid.NewGuid().ToString("N"));
    readonly TdsServer _sql;

    public AppFixture()
    {
        Directory.CreateDirectory(_dataFolder);
        _sql = new TdsServer(new Engine(_dataFolder), 0);
        UseKestrel(0);
        StartServer();
    }

    public string ConnectionString => $"Server=127.0.0.1,{_sql.Port};Database=Messenger;User Id=sa;Password=x;Encrypt=False;TrustServerCertificate=True";

    protected override void ConfigureWebHost(IWebHostBuilder builder)
    {
        builder.ConfigureAppConfiguration((_, config) => config.AddInMemoryCollection(new Dictionary<string, string>
        {
            ["ConnectionStrings:MessengerContextConnection"] = ConnectionString,
            ["SetupAdmin:Password"] = AdminPassword,
            ["Smtp:PickupDirectory"] = Path.Combine(_dataFolder, "mail"),
        }));
    }

    /// <summary>The app's own address on Kestrel.</summary>
    public Uri BaseAddress => new(Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First());

    /// <summary>A browser-like client of its own: cookies kept, redirects not followed.</summary>
    public HttpClient NewClient() => new(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = BaseAddress };

    /// <summary>Signs in through the Identity login page and returns the client holding the cookie.</summary>
    public async Task<HttpClient> SignIn(string email = AdminEmail, string password = AdminPassword)
    {
        var client = NewClient();
        var page = await client.GetStringAsync("/Identity/Account/Login");
        var response = await client.PostAsync("/Identity/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Input.Email"] = email,
            ["Input.Password"] = password,
            ["__RequestVerificationToken"] = Token(page),
        }));
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    public static string Token(string html) =>
        Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;

    protected override void Dispose(bool disposing)
    {
        base.Dispose(disposing);
        if (disposing)
        {
            _sql.Dispose();
            try { Directory.Delete(_dataFolder, true); } catch (IOException) { }
        }
    }
}

[CollectionDefinition("app")]
public class AppCollection : ICollectionFixture<AppFixture> { }
