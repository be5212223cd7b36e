using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Dapper;
using Messenger.Areas.Identity.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.Data.SqlClient;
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

    /// <summary>
    /// Creates an active user as the admin would, in a role (the chat lists only users with a role
    /// other than Guards), and returns its id.
    /// </summary>
    public async Task<string> CreateUser(string email, string firstName, string lastName, string password = AdminPassword, string role = "Administrator")
    {
        using var scope = Services.CreateScope();
        var users = scope.ServiceProvider.GetRequiredService<UserManager<MessengerUser>>();
        var user = new MessengerUser { UserName = email, Email = email, FirstName = firstName, LastName = lastName, IsActive = true };
        var result = await users.CreateAsync(user, password);
        Assert.True(result.Succeeded, string.Join(" ", result.Errors.Select(e => e.Description)));
        await users.AddToRoleAsync(user, role);
        return user.Id;
    }

    /// <summary>Signs in through api/Mobile/Login; the client then carries the Token and UserName headers.</summary>
    public async Task<(HttpClient Client, string Token, string UserId)> MobileSignIn(string email = AdminEmail, string password = AdminPassword)
    {
        var client = NewClient();
        var response = await client.PostAsJsonAsync("/api/Mobile/Login", new { UserName = email, Password = password, WSPass = "<WS_PASSWORD>" });
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var data = (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data");
        var token = data.GetProperty("token").GetString();
        client.DefaultRequestHeaders.Add("Token", token);
        client.DefaultRequestHeaders.Add("UserName", email);
        return (client, token, data.GetProperty("userId").GetString());
    }

    /// <summary>A new active user, signed in over the mobile API (the Token and UserName headers).</summary>
    public async Task<(HttpClient Http, string Id, string Email, string Token)> MobileUser(string first, string last)
    {
        var email = first.ToLower() + "." + Guid.NewGuid().ToString("N")[..8] + "@mail.example";
        var id = await CreateUser(email, first, last);
        var (http, token, _) = await MobileSignIn(email);
        return (http, id, email, token);
    }

    public static FormUrlEncodedContent Form(params (string Key, string Value)[] fields) =>
        new(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value)));

    /// <summary>One value straight from the app's database, to see what a request stored.</summary>
    public async Task<object> Scalar(string sql, object parameters = null)
    {
        await using var connection = new SqlConnection(ConnectionString);
        return await connection.ExecuteScalarAsync(sql, parameters);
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
