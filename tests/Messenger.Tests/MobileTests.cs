/*
 * Integration tests that drive the running app over HTTP as a phone client holding a token, as an
 * anonymous poller and as a guard app, then check the JSON replies and read database rows
 * directly. Each test creates its own users or group with a random suffix, so tests in the shared
 * app collection don't collide. TwoUsersAndAGroup and Post come from ChatTests through the static
 * using. app.MobileSignIn hands back a ready client and its token, and app.Scalar reads or updates
 * rows to set up or verify state that the HTTP replies don't show.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static Messenger.Tests.ChatTests;

namespace Messenger.Tests;

/// <summary>The mobile and guard apps: sending and syncing with a token, notifications, QR-code scans, the token fallback.</summary>
[Collection("app")]
public class MobileTests(AppFixture app)
{
    /// <summary>
    /// Sent in the wPass field next to a user id; the notification calls that use it come from a
    /// client that is not signed in.
    /// </summary>
    const string WPass = "CHANGE_ME_MOBILE_PASSWORD";

    /// <summary>
    /// Posts the body as JSON and fails the test unless the status is 200. It returns the parsed
    /// reply for property lookups, for the mobile endpoints that take JSON rather than form fields.
    /// </summary>
    static async Task<JsonElement> PostJson(HttpClient client, string url, object body)
    {
        var response = await client.PostAsJsonAsync(url, body);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Throws if the property is missing or is not an array, which also fails the test.
    /// </summary>
    static IEnumerable<JsonElement> Rows(JsonElement dto, string name) => dto.GetProperty(name).EnumerateArray();

    [Fact]
    public async Task SendMessMobileSendsAndAnswersWithTheChanges()
    {
        var c = await TwoUsersAndAGroup(app);
        // B sends from the phone to A, so the access row in the reply must run from B (userId) to
        // A (toUser).
        var (phone, _, _) = await app.MobileSignIn(c.BEmail);
        // minId 0 and an old lastChangeOfUser ask for every change since well before the test, so
        // the new message must be in the returned lists.
        var sent = await PostJson(phone, "/Home/sendMessMobile", new { mess = "from phone", contactId = c.AId, minId = 0, lastChangeOfUser = "2023-01-01", MinIdOfBody = 0 });
        Assert.Contains(Rows(sent, "messegeAccesses"), r => r.GetProperty("toUser").GetString() == c.AId && r.GetProperty("userId").GetString() == c.BId);
        Assert.Contains(Rows(sent, "messeges"), r => r.GetProperty("body").GetString() == "from phone" && !r.GetProperty("isGroup").GetBoolean());
        // A reads the conversation with B from the web side and must see exactly this one body, so
        // the phone send reached the same store.
        Assert.Equal(new[] { "from phone" }, (await Post(c.A, "/Home/GetContactMessage", ("minId", "0"), ("contactId", c.BId))).EnumerateArray().Select(r => r.GetProperty("body").GetString()));
    }

    [Fact]
    public async Task OfflineSyncReturnsEverythingNewForTheUser()
    {
        var c = await TwoUsersAndAGroup(app);
        // Taken a second before anything below is created, in the format the sync takes, so every
        // row made below counts as changed after it.
        var since = DateTime.Now.AddSeconds(-1).ToString("yyyy-MM-dd HH:mm:ss");
        // [0] is the first row of the sendMess reply; its id is the message-access id that the
        // sync's messegeAccesses and messageReactions are matched against below.
        var message = (await Post(c.A, "/Home/sendMess", ("mess", "for the phone"), ("contactId", c.BId)))[0].GetProperty("id").GetInt32();
        await Post(c.B, "/Home/SendEmoji", ("messid", message.ToString()), ("emj", "Smile"));
        // Survey for the group with two answers; B then picks index 1, so the sync must show it
        // done with answerIndex 1, and firstRes must be 1.
        var survey = (await Post(c.A, "/Home/AddEditSurvay", ("Id", "0"), ("Title", "T"), ("Question", "Q"), ("Answer1", "Yes"), ("Answer2", "No"), ("CountOfAnswer", "2"), ("ShowResultToUser", "true"), ("IsActive", "true"), ("ToGroups", c.Group))).GetProperty("id").GetInt32();
        await Post(c.B, "/Home/SetSurveyResult", ("surveyId", survey.ToString()), ("choiceIndex", "1"));
        // A logs status 1 towards B, then B logs status 2 towards A with a duration of 12.5; the
        // sync must then hold a log from A to B marked answered with that duration.
        await Post(c.A, "/Home/CallLogUpdate", ("Status", "1"), ("ToUser", c.BId));
        await Post(c.B, "/Home/CallLogUpdate", ("Status", "2"), ("ToUser", c.AId), ("duration", "12.5"));
        // Admin notification for B only; the run's name in the body lets the assertion find this
        // one.
        await (await app.SignIn()).PostAsync("/Management/Notifications/IndexPost", new FormUrlEncodedContent(new Dictionary<string, string> { ["MessageBody"] = "notice " + c.Name, ["IsWindow"] = "true", ["UsersIds[0]"] = c.BId }));

        var (phone, _, _) = await app.MobileSignIn(c.BEmail);
        var sync = await PostJson(phone, "/Home/GetDataForOffline", new { minId = 0, lastChangeOfUser = since, MinIdOfBody = 0 });
        Assert.Contains(Rows(sync, "messeges"), r => r.GetProperty("body").GetString() == "for the phone" && r.GetProperty("userId").GetString() == c.AId);
        Assert.Contains(Rows(sync, "messegeAccesses"), r => r.GetProperty("id").GetInt32() == message);
        // The returned id is lower-cased before it is compared with c.Group.
        Assert.Contains(Rows(sync, "contactAndGroups"), r => r.GetProperty("id").GetString().ToLower() == c.Group && r.GetProperty("isGroup").GetBoolean());
        // Single fails unless B's own id appears exactly once among the contacts, and that row
        // must carry B's email.
        Assert.Equal(c.BEmail, Rows(sync, "contactAndGroups").Single(r => r.GetProperty("id").GetString() == c.BId).GetProperty("email").GetString());
        Assert.Contains(Rows(sync, "callLogs"), r => r.GetProperty("userId").GetString() == c.AId && r.GetProperty("toUserId").GetString() == c.BId && r.GetProperty("isAnswer").GetBoolean() && r.GetProperty("duration").GetDouble() == 12.5);
        Assert.Contains(Rows(sync, "notifications"), r => r.GetProperty("messageBody").GetString() == "notice " + c.Name && r.GetProperty("isWindow").GetBoolean());
        Assert.Contains(Rows(sync, "messageReactions"), r => r.GetProperty("messegeAccessId").GetInt32() == message && r.GetProperty("reaction").GetString() == "Smile" && r.GetProperty("userId").GetString() == c.BId);
        Assert.Contains(Rows(sync, "surveys"), r => r.GetProperty("id").GetInt32() == survey && r.GetProperty("isDone").GetBoolean() && r.GetProperty("answerIndex").GetInt32() == 1);
        Assert.Contains(Rows(sync, "surveyResults"), r => r.GetProperty("surveyId").GetInt32() == survey && r.GetProperty("firstRes").GetInt32() == 1);

        var newer = (await Post(c.A, "/Home/sendMess", ("mess", "newer"), ("contactId", c.BId)))[0].GetProperty("id").GetInt32();
        // minId set to the first message's id and a lastChangeOfUser a minute ahead leave nothing
        // older by id or by time, so both lists must hold only the newer message.
        var later = await PostJson(phone, "/Home/GetDataForOffline", new { minId = message, lastChangeOfUser = DateTime.Now.AddMinutes(1).ToString("yyyy-MM-dd HH:mm:ss"), MinIdOfBody = 0 });
        Assert.Equal(new[] { "newer" }, Rows(later, "messeges").Select(r => r.GetProperty("body").GetString()));
        Assert.Equal(new[] { newer }, Rows(later, "messegeAccesses").Select(r => r.GetProperty("id").GetInt32()));

        // A full contact list with no filter parameters must still include A and the group.
        var all = await Post(phone, "/Home/GetAllContactAndGroupsOffline");
        Assert.Contains(all.EnumerateArray(), r => r.GetProperty("id").GetString() == c.AId);
        Assert.Contains(all.EnumerateArray(), r => r.GetProperty("id").GetString().ToLower() == c.Group);
    }

    [Fact]
    public async Task NotificationsArePolledOnceAndMarkedSeen()
    {
        // Eight hex characters from a fresh GUID keep the email, name, bodies and link unique for
        // each run.
        var n = Guid.NewGuid().ToString("N")[..8];
        var userId = await app.CreateUser($"notified.{n}@mail.example", "Nia", n);
        var admin = await app.SignIn();
        // Each call sends one admin notification with a link, addressed only to this user.
        async Task Notify(string body) => await admin.PostAsync("/Management/Notifications/IndexPost", new FormUrlEncodedContent(new Dictionary<string, string> { ["MessageBody"] = body, ["LinkUrl"] = "http://link/" + n, ["IsWindow"] = "false", ["UsersIds[0]"] = userId }));
        // Not signed in: these endpoints find the user by userId and wPass instead of a cookie.
        var anonymous = app.NewClient();

        await Notify("first " + n);
        var poll = await Post(anonymous, "/Home/GetUserNotifData", ("userId", userId), ("wPass", WPass));
        // The poll reply carries the notification body in lastSeen and its link in
        // isLocationStatus.
        Assert.Equal(("first " + n, "http://link/" + n), (poll.GetProperty("lastSeen").GetString(), poll.GetProperty("isLocationStatus").GetString()));
        // A second poll comes back with an empty body, so each notification is handed out only
        // once.
        Assert.Equal(0, (await anonymous.PostAsync("/Home/GetUserNotifData", new FormUrlEncodedContent(new Dictionary<string, string> { ["userId"] = userId, ["wPass"] = WPass }))).Content.Headers.ContentLength);

        await Notify("second " + n);
        // The id is looked up by the notification's unique body so that it can be passed to
        // SeenNotif.
        var notifId = (int)await app.Scalar("select Id from Notification where MessageBody = @b", new { b = "second " + n });
        // success comes back as an empty string, and the notification's access row must then have
        // IsSeen set.
        Assert.Equal("", (await Post(anonymous, "/Home/SeenNotif", ("uid", userId), ("notifId", notifId.ToString()), ("wPass", WPass))).GetProperty("success").GetString());
        Assert.Equal(true, await app.Scalar("select IsSeen from NotificationAccess where NotificationId = @notifId", new { notifId }));

        // An unread message alone is reported too.
        var unread = (await Post(admin, "/Home/sendMess", ("mess", "unread " + n), ("contactId", userId)))[0].GetProperty("id").GetInt32();
        // With no notification pending, showInboxNotif must carry the id of the unread message.
        Assert.Equal(unread, (await Post(anonymous, "/Home/GetUserNotifData", ("userId", userId), ("wPass", WPass))).GetProperty("showInboxNotif").GetInt32());
    }

    [Fact]
    public async Task AGuardScanOfAQRCodeRecordsAnEntryThenAnExit()
    {
        var n = Guid.NewGuid().ToString("N")[..8];
        var admin = await app.SignIn();
        // The anti-forgery token is read from the groups edit page and reused for the buildings
        // post.
        await admin.PostAsync("/Management/Buildings/AddEdit", new FormUrlEncodedContent(new Dictionary<string, string> { ["Id"] = "0", ["Title"] = "Gate " + n, ["__RequestVerificationToken"] = AppFixture.Token(await admin.GetStringAsync("/Management/Groups/AddEdit")) }));
        var building = (int)await app.Scalar("select Id from Building where Title = @t", new { t = "Gate " + n });
        var guardEmail = $"guard.{n}@mail.example";
        // Guard account in the Guards role; its UserName is then changed, but the guard app below
        // still logs in and sends its headers with the email.
        var guardId = await app.CreateUser(guardEmail, "Gus", n, role: "Guards");
        await app.Scalar("update AspNetUsers set UserName = @name where Id = @guardId", new { name = "Gus " + n, guardId });
        var visitorId = await app.CreateUser($"visitor.{n}@mail.example", "Vic", n);
        // The visitor's QR code read in its 36-character text form, the string the guard app sends
        // as Code.
        var code = (await app.Scalar("select cast(QRCode as varchar(36)) from AspNetUsers where Id = @visitorId", new { visitorId })).ToString();

        // Login names the building; the token from data.token and the guard's email go into
        // headers that every later call sends.
        var login = await PostJson(app.NewClient(), "/api/User/Login", new { UserName = guardEmail, Password = AppFixture.AdminPassword, FK_Building = building });
        var guard = app.NewClient();
        guard.DefaultRequestHeaders.Add("Token", login.GetProperty("data").GetProperty("token").GetString());
        guard.DefaultRequestHeaders.Add("UserName", guardEmail);
        var entry = (await PostJson(guard, "/api/QRCode/GetByQRCode", new { Code = code })).GetProperty("data");
        // The first scan at this building is an entry: isEnterNow is true, with the visitor's full
        // name and the building title.
        Assert.Equal(($"Vic {n}", "Gate " + n, true), (entry.GetProperty("fullName").GetString(), entry.GetProperty("building").GetString(), entry.GetProperty("isEnterNow").GetBoolean()));
        // The second scan of the same code is an exit, and the two scans must leave two EntryExit
        // rows for this guard, visitor and building.
        Assert.False((await PostJson(guard, "/api/QRCode/GetByQRCode", new { Code = code })).GetProperty("data").GetProperty("isEnterNow").GetBoolean());
        Assert.Equal(2, await app.Scalar("select count(*) from EntryExit where ToUserId = @visitorId and UserId = @guardId and BuilingId = @building", new { visitorId, guardId, building }));
        // A fresh GUID matches no QR code, so the scan is refused with 400.
        Assert.Equal(HttpStatusCode.BadRequest, (await guard.PostAsJsonAsync("/api/QRCode/GetByQRCode", new { Code = Guid.NewGuid().ToString() })).StatusCode);
    }

    [Fact]
    public async Task ATokenMissingFromTheCacheIsFoundInItsSessionUntilLogout()
    {
        var n = Guid.NewGuid().ToString("N")[..8];
        var email = $"phone.{n}@mail.example";
        var userId = await app.CreateUser(email, "Pat", n);
        await app.Scalar("update AspNetUsers set UserName = @name where Id = @userId", new { name = "Pat " + n, userId });
        var (phone, token, _) = await app.MobileSignIn(email);
        var cache = app.Services.GetRequiredService<IMemoryCache>();
        // Removing the token from the memory cache makes the server find it through its stored
        // session instead.
        cache.Remove(token);

        var other = app.NewClient();
        other.DefaultRequestHeaders.Add("Token", token);
        other.DefaultRequestHeaders.Add("UserName", AppFixture.AdminEmail);
        // The same token sent with the admin's UserName is not accepted by that lookup, so the
        // request is redirected.
        Assert.Equal(HttpStatusCode.Redirect, (await other.GetAsync("/Home/AllContact")).StatusCode);

        // The phone's own headers match the session, so the request passes and the reply lists the
        // user's own id.
        var contacts = await phone.GetAsync("/Home/AllContact");
        Assert.Equal(HttpStatusCode.OK, contacts.StatusCode);
        Assert.Contains((await contacts.Content.ReadFromJsonAsync<JsonElement>()).EnumerateArray(), r => r.GetProperty("id").GetString() == userId);

        await phone.PostAsync("/api/User/Logout", null);
        // The cache entry is cleared again after logout, so only the session lookup decides; the
        // redirect to AccessDenied shows that the session no longer accepts the token.
        cache.Remove(token);
        var after = await phone.GetAsync("/Home/AllContact");
        Assert.Equal(HttpStatusCode.Redirect, after.StatusCode);
        Assert.Equal("/Identity/Account/AccessDenied", after.Headers.Location!.ToString());
    }
}
