/*
 * Drives the running app over HTTP the way the mobile and guard clients do, then checks the
 * database directly through app.Scalar queries. Each test signs in through the shared fixture,
 * calls endpoints with form or JSON bodies, and asserts both the JSON response fields and the rows
 * its requests wrote. Every test in the "app" collection shares one app and one database. Each
 * query is therefore narrowed by a user id, a unique address text or a fresh e-mail, and never
 * assumes an empty table.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Xunit;

using static Messenger.Tests.AppFixture;

namespace Messenger.Tests;

/// <summary>Requests whose data goes through EF Core, Dapper, inline SQL and procedures as the app sends them.</summary>
[Collection("app")]
public class DataPathTests(AppFixture app)
{
    [Fact]
    public async Task MobileLoginGivesATokenThatOpensTheChatApi()
    {
        // The session token comes back as a string, so it is parsed back to a Guid to match the
        // session row; a token that is not a Guid makes Guid.Parse throw before the count is
        // checked.
        var (client, token, userId) = await app.MobileSignIn();
        Assert.Equal(1, await app.Scalar("select count(*) from MobileSessionData where Token = @token and UserId = @userId", new { token = Guid.Parse(token), userId }));

        // SaveAddress is posted with the signed-in client, so the LogAddress row it writes must
        // carry this user's id.
        Assert.Equal(HttpStatusCode.OK, (await client.PostAsync("/Home/SaveAddress", Form(("Latitude", "35.7"), ("Longitude", "51.4"), ("Address", "first")))).StatusCode);
        Assert.Equal(1, await app.Scalar("select count(*) from LogAddress where UserId = @userId and Address = 'first'", new { userId }));

        // JSON properties are read in camelCase; the account MobileSignIn uses with no e-mail is
        // expected to be named "Setup Admin".
        var simple = await client.GetFromJsonAsync<JsonElement>("/Home/GetUserSimpleByUid?uid=" + userId);
        Assert.Equal("Setup Admin", simple.GetProperty("name").GetString());

        // A fresh client with no session sends a wrong password, and the refusal must show both as
        // HTTP 400 and as resultCode 400 in the body.
        var refused = await app.NewClient().PostAsJsonAsync("/api/Mobile/Login", new { UserName = AppFixture.AdminEmail, Password = "wrong", WSPass = "<WS_PASSWORD>" });
        Assert.Equal(HttpStatusCode.BadRequest, refused.StatusCode);
        Assert.Equal(400, (await refused.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("resultCode").GetInt32());
    }

    [Fact]
    public async Task GuardApiListsBuildings()
    {
        var admin = await app.SignIn();
        // The antiforgery token is taken from the Groups form page and reused for the Buildings
        // post, so one token serves every form in the session.
        var form = AppFixture.Token(await admin.GetStringAsync("/Management/Groups/AddEdit"));
        await admin.PostAsync("/Management/Buildings/AddEdit", Form(("Id", "0"), ("Title", "Gate house"), ("__RequestVerificationToken", form)));
        // The guard API is called from a client with no session and an empty JSON body; its "data"
        // field is a string, so the new title is found by substring.
        var buildings = await app.NewClient().PostAsJsonAsync("/api/Building/GetAllBuilding", new { });
        var body = await buildings.Content.ReadFromJsonAsync<JsonElement>();
        Assert.Contains("Gate house", body.GetProperty("data").GetString());
    }

    [Fact]
    public async Task ContactsPictureAndNameCallsAndLocationGoThroughTheProcedures()
    {
        // The first 8 hex characters of a new Guid keep the e-mail unique on the shared database.
        var email = "contact." + Guid.NewGuid().ToString("N")[..8] + "@mail.example";
        var contactId = await app.CreateUser(email, "Cora", "Contact");
        var (client, _, _) = await app.MobileSignIn();

        var contacts = await client.GetFromJsonAsync<JsonElement>("/Home/AllContact");
        Assert.Contains(contacts.EnumerateArray(), c => c.GetProperty("id").GetString() == contactId);

        var picture = await (await client.PostAsync("/Home/GetUserPicAndName", Form(("uid", contactId)))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.Equal("Cora", picture.GetProperty("firstname").GetString());
        Assert.Equal("Contact", picture.GetProperty("lastname").GetString());

        // This logs a video call with Status 1 from the signed-in user to the contact; "data" must
        // hold a positive id.
        var logged = await (await client.PostAsync("/Home/CallLogUpdate", Form(("Status", "1"), ("ToUser", contactId), ("IsVideo", "true")))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(logged.GetProperty("data").GetInt32() > 0);
        var calls = await (await client.PostAsync("/Home/GetCall", null)).Content.ReadFromJsonAsync<JsonElement>();
        // The call list must contain that call marked as outgoing.
        Assert.Contains(calls.EnumerateArray(), c => c.GetProperty("toUserId").GetString() == contactId && c.GetProperty("outcall").GetBoolean());

        // GpsAndUserData takes the user id and a password in the form instead of a session, so a
        // fresh client posts it for the contact.
        var gps = await app.NewClient().PostAsync("/Home/GpsAndUserData", Form(("latD", "35.1"), ("longD", "51.2"), ("gpsData", "from gps"), ("userId", contactId), ("wPass", "CHANGE_ME_MOBILE_PASSWORD")));
        Assert.Equal(HttpStatusCode.OK, gps.StatusCode);
        Assert.Equal(1, await app.Scalar("select count(*) from LogAddress where UserId = @contactId and Address = 'from gps'", new { contactId }));
        // With a wrong wPass no row may be written: the count for that address text must stay
        // zero.
        await app.NewClient().PostAsync("/Home/GpsAndUserData", Form(("latD", "1"), ("longD", "2"), ("gpsData", "wrong pass"), ("userId", contactId), ("wPass", "x")));
        Assert.Equal(0, await app.Scalar("select count(*) from LogAddress where Address = 'wrong pass'"));
    }

    [Fact]
    public async Task RequestsAreLoggedAndFeedLastSeen()
    {
        var email = "seen." + Guid.NewGuid().ToString("N")[..8] + "@mail.example";
        var userId = await app.CreateUser(email, "Sam", "Seen");
        var (user, _, _) = await app.MobileSignIn(email);
        await user.GetAsync("/Home/AllContact");
        // The cast is needed because Scalar returns object. Every request is logged with its user
        // id and URL, so the AllContact call just made must appear.
        Assert.True((int)await app.Scalar("select count(*) from tblLogger where UserId = @userId and Url like '%/Home/AllContact%'", new { userId }) > 0);
        // The login's posted fields are logged as "Name:value" text, so a LIKE on "UserName:" plus
        // the e-mail finds the row.
        Assert.True((int)await app.Scalar("select count(*) from tblLogger where Url like '%api/Mobile/Login%' and PostedParam like @field", new { field = "%UserName:" + email + "%" }) > 0);

        var (admin, _, _) = await app.MobileSignIn();
        var lastSeen = await (await admin.PostAsync("/Home/UserLastSeen", Form(("contactId", userId)))).Content.ReadFromJsonAsync<JsonElement>();
        // The last-seen time comes from those logged requests; Duration makes the check hold on
        // either side of now, within five minutes.
        Assert.True((DateTime.Now - lastSeen.GetProperty("timestampLast").GetDateTime()).Duration() < TimeSpan.FromMinutes(5));
    }
}
