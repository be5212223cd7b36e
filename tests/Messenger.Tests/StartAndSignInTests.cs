/*
 * Checks the seeded database and the cookie sign-in of the web app. A signed-in admin reaches a
 * management page and loses it after logging out, while a wrong password or no sign-in ends at the
 * login page.
 */
using System.Net;
using Xunit;

namespace Messenger.Tests;

[Collection("app")]
public class StartAndSignInTests(AppFixture app)
{
    [Fact]
    public async Task SetupAdminSignsInReachesManagementAndSignsOut()
    {
        // Setup must already have run its seed: fixed row counts in Reaction and in RelationShip,
        // and at least 39 stored procedures (objects of type 'P').
        Assert.Equal(427, await app.Scalar("select count(*) from Reaction"));
        Assert.Equal(5, await app.Scalar("select count(*) from RelationShip where Id <= 5"));
        Assert.True((int)await app.Scalar("select count(*) from sys.objects where type = 'P'") >= 39);
        var client = await app.SignIn();
        var page = await client.GetAsync("/Management/Groups/AddEdit");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("Sign out", html);

        // Logout needs the anti-forgery token from the page loaded just before.
        var logout = await client.PostAsync("/Identity/Account/Logout", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["__RequestVerificationToken"] = AppFixture.Token(html),
        }));
        // A success page or a redirect both count here; the next request shows whether the client
        // was actually signed out.
        Assert.True(logout.IsSuccessStatusCode || logout.StatusCode == HttpStatusCode.Redirect);
        var after = await client.GetAsync("/Management/Groups/AddEdit");
        Assert.Equal(HttpStatusCode.Redirect, after.StatusCode);
        Assert.Contains("/Identity/Account/Login", after.Headers.Location!.ToString());
    }

    [Fact]
    public async Task WrongPasswordIsRefusedAndAnonymousChatGoesToLogin()
    {
        var client = app.NewClient();
        var page = await client.GetStringAsync("/Identity/Account/Login");
        var response = await client.PostAsync("/Identity/Account/Login", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["Input.Email"] = AppFixture.AdminEmail,
            ["Input.Password"] = "wrong",
            ["__RequestVerificationToken"] = AppFixture.Token(page),
        }));
        // A refused sign-in shows the login page again with 200 rather than redirecting, and the
        // client stays signed out, as the redirect below shows.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);

        var chat = await client.GetAsync("/Home/Index");
        Assert.Equal(HttpStatusCode.Redirect, chat.StatusCode);
        Assert.Contains("/Identity/Account/Login", chat.Headers.Location!.ToString());
    }
}
