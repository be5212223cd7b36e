/*
 * Exercises the Management area's announcements, notifications, surveys, message monitor, location
 * maps and entry/exit log end to end. The setup admin posts forms carrying antiforgery tokens
 * taken from the rendered pages. Chat users listen on the SignalR ConnectionHub, and results are
 * checked in the rendered HTML and through direct SQL. Helpers make unique titles, mobile users,
 * hub listeners, lookup rows and announcements so that tests can share one database. Order matters
 * inside each test: a listener starts before anything is sent to it, and records exist before
 * their reports are read.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

using static Messenger.Tests.AppFixture;

namespace Messenger.Tests;

/// <summary>
/// The Management area's announcements, notifications, surveys, message monitoring, locations and
/// entry/exit log, used by the setup admin in the browser, with the chat and guard
/// clients that feed them.
/// </summary>
[Collection("app")]
public class ManagementCommsAndMonitorTests(AppFixture app)
{
    /// <summary>
    /// The setup admin's user id, which appears as the sender field of announcement payloads and as
    /// the contact whose conversation holds them.
    /// </summary>
    const string SetupAdminId = "00000000-0000-0000-0000-111111111111";

    /// <summary>
    /// Appends 8 hex characters of a new Guid, for example "Acme" becomes "Acme 1a2b3c4d", so
    /// lookups by exact title find only this test's row.
    /// </summary>
    static string Unique(string name) => name + " " + Guid.NewGuid().ToString("N")[..8];

    /// <summary>
    /// Thin wrapper over the fixture's MobileUser that returns the session client, id, e-mail and
    /// token.
    /// </summary>
    Task<(HttpClient Http, string Id, string Email, string Token)> User(string first, string last) => app.MobileUser(first, last);

    /// <summary>The user's ConnectionHub connection as the chat page opens it, with the first ReceiveMessage it gets.</summary>
    async Task<(HubConnection Hub, Task<(string Guid, string Message, DateTime At)> Received)> Listen(string email, string token)
    {
        // The hub connection is authenticated by the Token and UserName headers from the mobile
        // sign-in, not by cookies.
        var hub = new HubConnectionBuilder().WithUrl(new Uri(app.BaseAddress, "ConnectionHub"), o =>
        {
            o.Headers["Token"] = token;
            o.Headers["UserName"] = email;
        }).Build();
        // RunContinuationsAsynchronously keeps the awaiting test off the SignalR receive loop;
        // TrySetResult keeps only the first message and ignores the later ones.
        var received = new TaskCompletionSource<(string, string, DateTime)>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler is registered before StartAsync, so a message that arrives right after
        // connecting is not lost.
        hub.On<string, string>("ReceiveMessage", (guid, message) => received.TrySetResult((guid, message, DateTime.Now)));
        await hub.StartAsync();
        // JoinUser is invoked once after the start, as the chat page does, before anything is sent
        // to this user.
        await hub.InvokeAsync("JoinUser", Guid.NewGuid().ToString());
        // WaitAsync starts its 40-second limit now, not when the caller awaits, and faults with
        // TimeoutException, so a lost message fails the test instead of hanging it.
        return (hub, received.Task.WaitAsync(TimeSpan.FromSeconds(40)));
    }

    async Task<int> AddLookup(HttpClient admin, string controller, string table, string title)
    {
        // Any Management form page supplies a usable token, so the Surveys create page serves
        // every lookup controller.
        var token = AppFixture.Token(await admin.GetStringAsync("/Management/Surveys/Create"));
        // A successful save redirects; a form that fails validation renders with 200, and the
        // assertion catches that.
        Assert.Equal(HttpStatusCode.Redirect, (await admin.PostAsync($"/Management/{controller}/AddEdit", Form(("Id", "0"), ("Title", title), ("__RequestVerificationToken", token)))).StatusCode);
        // The title is unique, so the Id found is the row just saved; the table name is bracketed
        // because it is inserted into the SQL text.
        return (int)await app.Scalar($"select Id from [{table}] where Title = @title", new { title });
    }

    async Task Announce(HttpClient admin, string title, string body, DateTime showDate, params (string Name, string Value)[] to)
    {
        // The create page is fetched both for its token and to confirm that the department picker
        // is on the form.
        var form = await admin.GetStringAsync("/Management/Announcements/Create");
        Assert.Contains("name=\"DepartmentId\"", form);
        // ShowDate is sent in the sortable "s" format, yyyy-MM-ddTHH:mm:ss, which has no fraction
        // and no zone.
        var content = new MultipartFormDataContent
        {
            { new StringContent(title), "Title" },
            { new StringContent(body), "MessegeBody" },
            { new StringContent(showDate.ToString("s")), "ShowDate" },
            { new StringContent("600"), "DurationInSecond" },
            { new StringContent(AppFixture.Token(form)), "__RequestVerificationToken" },
        };
        // Recipient fields follow the fixed fields, and a name such as "users" may repeat for
        // several recipients.
        foreach (var (name, value) in to) content.Add(new StringContent(value), name);
        Assert.Equal(HttpStatusCode.Redirect, (await admin.PostAsync("/Management/Announcements/Create", content)).StatusCode);
    }

    [Fact]
    public async Task AnnouncementForADepartmentAndAUserReachesTheChatAtShowDateShowsInTheSeenReportAndIsDeleted()
    {
        var admin = await app.SignIn();
        var department = await AddLookup(admin, "Departments", "Department", Unique("Drill team"));
        var recipient = await User("Rita", "Recipient");
        var other = await User("Otto", "Other");
        // The department is set directly in the database, so the first announcement reaches the
        // recipient only through its department, while the other user is named in "users".
        await app.Scalar("update AspNetUsers set DepartmentId = @department where Id = @Id", new { department, recipient.Id });
        var (hub, received) = await Listen(recipient.Email, recipient.Token);

        // A second announcement to the same user falls due while the scheduler waits after sending the first.
        var second = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        // A second handler on the same connection completes only for the second announcement's
        // body, so the first-message task from Listen is left untouched.
        hub.On<string, string>("ReceiveMessage", (_, message) => { if (message.Contains("Count off")) second.TrySetResult(message); });
        var title = Unique("Fire drill");
        var showDate = DateTime.Now.AddSeconds(5);
        // The show date is cut to whole seconds, for example 12:00:05.734 becomes 12:00:05.000,
        // because the "s" format drops the fraction and the delivery check compares against the
        // stored value.
        showDate = showDate.AddTicks(-(showDate.Ticks % TimeSpan.TicksPerSecond));
        await Announce(admin, title, "Meet at the gate", showDate, ("DepartmentId", department.ToString()), ("users", other.Id));
        // The second announcement falls due 8 seconds after the first.
        await Announce(admin, Unique("Roll call"), "Count off", showDate.AddSeconds(8), ("users", recipient.Id));
        var id = (int)await app.Scalar("select Id from Announcement where Title = @title", new { title });
        Assert.Contains(title, await admin.GetStringAsync("/Management/Announcements"));

        var (_, message, at) = await received;
        // Delivery may come up to 100 ms before the show date, to allow for clock rounding, and
        // must come within 20 seconds after it.
        Assert.True(at >= showDate.AddMilliseconds(-100) && at < showDate.AddSeconds(20), $"delivered at {at:HH:mm:ss.fff} for {showDate:HH:mm:ss}");
        // Only this fragment is matched: sender id, duration 600, body and announcement id,
        // between ";;;" separators.
        Assert.Contains(";;;" + SetupAdminId + ";;;@@@announcementData:600:Meet at the gate;;;" + id + ";;;", message);
        // Receiving the second proves the scheduler still sends an announcement that fell due
        // while it waited after the first; the hub is disposed only after that.
        await second.Task.WaitAsync(TimeSpan.FromSeconds(40));
        await hub.DisposeAsync();

        // Opening the conversation with the sender shows the announcement and marks it seen.
        var chat = await recipient.Http.PostAsync("/Home/GetContactMessage", Form(("minId", "0"), ("contactId", SetupAdminId)));
        Assert.Contains("Meet at the gate", await chat.Content.ReadAsStringAsync());
        var report = await admin.GetStringAsync("/Management/Announcements/SeenDateReport/" + id);
        // The report shows Yes and a non-empty seen time for the recipient who opened the chat,
        // and No with an empty cell for the user who never did.
        Assert.Matches("Rita Recipient</td><td>Yes</td><td>[^<]+</td>", report);
        Assert.Contains("Otto Other</td><td>No</td><td></td>", report);

        // The GET renders a confirmation page holding the title and the token that the deleting
        // POST needs.
        var delete = await admin.GetStringAsync("/Management/Announcements/Delete/" + id);
        Assert.Contains(title, delete);
        await admin.PostAsync("/Management/Announcements/Delete", Form(("id", id.ToString()), ("__RequestVerificationToken", AppFixture.Token(delete))));
        // The delete is soft: the bit column comes back as a boxed bool set to true, and the row
        // leaves the list.
        Assert.Equal(true, await app.Scalar("select IsDeleted from Announcement where Id = @id", new { id }));
        Assert.DoesNotContain(title, await admin.GetStringAsync("/Management/Announcements"));
    }

    [Fact]
    public async Task NotificationsArePushedOrWindowedListedWithCountsAndMonitored()
    {
        var admin = await app.SignIn();
        var recipient = await User("Nora", "Notified");
        // The listener starts before the push is sent, so the pushed message is caught.
        var (hub, received) = await Listen(recipient.Email, recipient.Token);
        // The list page must carry the IndexPost form that the pushes below post to.
        Assert.Contains("IndexPost", await admin.GetStringAsync("/Management/Notifications"));
        // The push's own hub connection (listed with no user id) is closed once it has sent.
        var guestSeen = false;
        var guestGone = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The push opens its own hub connection, which appears in the user list with an empty
        // userId. The flag is set when that entry shows up, and the task completes on the first
        // later list without it, meaning that connection has closed.
        hub.On<string>("UpdateUserList", users => { if (users.Contains("\"userId\": \"\"")) guestSeen = true; else if (guestSeen) guestGone.TrySetResult(); });

        // Pushed now, with a picture and a map point given as "longitude,latitude".
        var pushed = Unique("Gate closed");
        var image = new ByteArrayContent(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mP8z8DwHwAFBQIAX8jx0gAAAABJRU5ErkJggg=="));
        // The content type is set so the upload is taken as a PNG picture.
        image.Headers.ContentType = new("image/png");
        // IsWindow false pushes at once; mapLink is "longitude,latitude", so "51.4,35.7" must
        // become Latitude=35.7 and Longitude=51.4 in the saved body.
        var send = new MultipartFormDataContent
        {
            { new StringContent(pushed), "MessageBody" },
            { new StringContent("https://example.org/gate"), "LinkUrl" },
            { new StringContent(recipient.Id), "UsersIds" },
            { new StringContent("false"), "IsWindow" },
            { new StringContent("51.4,35.7"), "mapLink" },
            { image, "SendImage", "gate.png" },
        };
        Assert.Equal(HttpStatusCode.Redirect, (await admin.PostAsync("/Management/Notifications/IndexPost", send)).StatusCode);
        var (_, message, _) = await received;
        // The test waits until the push's own connection has gone before disposing the listener.
        await guestGone.Task.WaitAsync(TimeSpan.FromSeconds(20));
        await hub.DisposeAsync();
        // The stored body wraps the text in extra markup, so the row is found with LIKE and its
        // full body is then read back.
        var pushedId = (int)await app.Scalar("select Id from Notification where MessageBody like @body", new { body = "%" + pushed + "%" });
        var body = (string)await app.Scalar("select MessageBody from Notification where Id = @pushedId", new { pushedId });
        Assert.StartsWith("customNotif:", message);
        // The message ends with the sender "admin", the HTML-encoded stored body, the notification
        // id and the link URL.
        Assert.EndsWith(";;;admin;;;" + System.Web.HttpUtility.HtmlEncode(body) + ";;;" + pushedId + ";;;https://example.org/gate", message);
        Assert.Contains("/JavaScript/Map?indexOfJs=1&Latitude=35.7&Longitude=51.4&setTimeout=1", body);
        // The picture URL is cut from the body up to the closing quote and must be served to a
        // client with no session.
        var picture = System.Text.RegularExpressions.Regex.Match(body, "/notification/[^\"]+").Value;
        Assert.Equal(HttpStatusCode.OK, (await app.NewClient().GetAsync(picture)).StatusCode);
        var webRoot = app.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath;
        // The picture path begins with "/", so joining it to the web root gives the file; it and
        // its thumbnail are removed so runs leave no files.
        File.Delete(webRoot + picture);
        File.Delete(webRoot + "/notification/thumbnails/" + Path.GetFileName(picture));

        // Shown in a window later: saved with its recipient, not pushed. An empty one is not saved.
        var windowed = Unique("Canteen open");
        await admin.PostAsync("/Management/Notifications/IndexPost", Form(("MessageBody", windowed), ("UsersIds", recipient.Id), ("IsWindow", "true")));
        // A windowed notification is saved with IsWindow 1 and is not pushed.
        var windowedId = (int)await app.Scalar("select Id from Notification where MessageBody = @windowed and IsWindow = 1", new { windowed });
        // The row count before the post with an empty body must equal the count after it.
        var before = await app.Scalar("select count(*) from Notification");
        await admin.PostAsync("/Management/Notifications/IndexPost", Form(("MessageBody", ""), ("UsersIds", recipient.Id), ("IsWindow", "true")));
        Assert.Equal(before, await app.Scalar("select count(*) from Notification"));

        // SeenNotif takes uid and a password in the form, so a fresh client marks the windowed
        // notification seen for the recipient.
        await app.NewClient().PostAsync("/Home/SeenNotif", Form(("uid", recipient.Id), ("notifId", windowedId.ToString()), ("wPass", "CHANGE_ME_MOBILE_PASSWORD")));
        var list = await admin.GetStringAsync("/Management/Notifications");
        // The lazy (.|\n)*? spans lines to the first later "seen / total" cell: 1 / 1 for the
        // windowed one seen by its only recipient, and 0 / 1 for the pushed one.
        Assert.Matches($"<td>{windowedId}</td>(.|\\n)*?<td>1 / 1</td>", list);
        Assert.Matches($"<td>{pushedId}</td>(.|\\n)*?<td>0 / 1</td>", list);
        var monitor = await admin.GetStringAsync("/Management/Notifications/MonitorNotification?NotificationId=" + windowedId);
        Assert.Contains(windowed, monitor);
        // The recipient's monitor row gives e-mail and id, then Yes and No in the two cells after
        // them.
        Assert.Contains($"<td>{recipient.Email}</td><td>{recipient.Id}</td><td>Yes</td><td>No</td>", monitor);
    }

    [Fact]
    public async Task SurveyIsCreatedEditedShownAnsweredMonitoredAndDeleted()
    {
        var admin = await app.SignIn();
        var title = Unique("Lunch poll");
        var form = await admin.GetStringAsync("/Management/Surveys/Create");
        // Two answers with CountOfAnswer 2; the redirect shows the survey was saved.
        Assert.Equal(HttpStatusCode.Redirect, (await admin.PostAsync("/Management/Surveys/Create", Form(("Title", title), ("Question", "Which day?"),
            ("Answer1", "Monday"), ("Answer2", "Friday"), ("CountOfAnswer", "2"), ("IsActive", "true"), ("__RequestVerificationToken", AppFixture.Token(form))))).StatusCode);
        var id = (int)await app.Scalar("select Id from Survey where Title = @title", new { title });
        Assert.Contains(title, await admin.GetStringAsync("/Management/Surveys"));

        var edit = await admin.GetStringAsync("/Management/Surveys/Edit/" + id);
        // The edit page must show the stored answers as input values.
        Assert.Contains("value=\"Friday\"", edit);
        var token = AppFixture.Token(edit);
        // The edit adds a third answer and rewords the question, with CountOfAnswer raised to 3 to
        // match.
        await admin.PostAsync("/Management/Surveys/Edit/" + id, Form(("Id", id.ToString()), ("Title", title), ("Question", "Which day suits you?"),
            ("Answer1", "Monday"), ("Answer2", "Friday"), ("Answer3", "Sunday"), ("CountOfAnswer", "3"), ("IsActive", "true"), ("__RequestVerificationToken", token)));
        Assert.Contains("Which day suits you?", await admin.GetStringAsync("/Management/Surveys/Details/" + id));

        var email = "vera." + Guid.NewGuid().ToString("N")[..8] + "@mail.example";
        await app.CreateUser(email, "Vera", "Voter");
        var voter = await app.SignIn(email);
        // The voter picks choice 3, the answer added by the edit, so the result row "3, Sunday, 1"
        // proves both the edit and the vote.
        await voter.PostAsync("/Home/SetSurveyResult", Form(("surveyId", id.ToString()), ("choiceIndex", "3")));
        var results = await admin.GetStringAsync("/Management/Surveys/MonitorSurveyResult/" + id);
        Assert.Contains("<tr><td>3</td><td>Sunday</td><td>1</td></tr>", results);
        Assert.Contains("<td>Vera Voter</td>", results);

        var delete = await admin.GetStringAsync("/Management/Surveys/Delete/" + id);
        // The deleting POST uses the token from the confirmation page; the survey is then flagged
        // IsDeleted and leaves the list.
        await admin.PostAsync("/Management/Surveys/Delete/" + id, Form(("__RequestVerificationToken", AppFixture.Token(delete))));
        Assert.Equal(true, await app.Scalar("select IsDeleted from Survey where Id = @id", new { id }));
        Assert.DoesNotContain(title, await admin.GetStringAsync("/Management/Surveys"));
    }

    [Fact]
    public async Task AdminSeesAUsersContactsAndTheirConversation()
    {
        var admin = await app.SignIn();
        var company = await AddLookup(admin, "Companies", "Company", Unique("Acme"));
        var sender = await User("Sara", "Sender");
        var receiver = await User("Rene", "Receiver");
        // Both users are put in the new company directly in the database, with one update.
        await app.Scalar("update AspNetUsers set CompanyId = @company where Id in (@a, @b)", new { company, a = sender.Id, b = receiver.Id });
        var text = Unique("Shipment ready");
        // The message is sent through the sender's chat session.
        Assert.Equal(HttpStatusCode.OK, (await sender.Http.PostAsync("/Home/sendMess", Form(("mess", text), ("contactId", receiver.Id)))).StatusCode);

        var contacts = await admin.GetStringAsync("/Management/Messeges/PersonFirstPage?FromUser=" + sender.Id);
        Assert.Contains("Rene Receiver", contacts);
        // The href's "&" is HTML-encoded as "&amp;", so the link is matched in that form.
        Assert.Contains($"/Management/Messeges?FromUser={sender.Id}&amp;ToUser={receiver.Id}", contacts);
        // The conversation page for the pair must include the sent text.
        var conversation = await admin.GetStringAsync($"/Management/Messeges?FromUser={sender.Id}&ToUser={receiver.Id}&CountOfMessege=10");
        Assert.Contains(text, conversation);
    }

    [Fact]
    public async Task AUsersLocationsAreListedAndShownOnTheMaps()
    {
        var admin = await app.SignIn();
        var walker = await User("Wade", "Walker");
        var address = Unique("Main square");
        Assert.Equal(HttpStatusCode.OK, (await walker.Http.PostAsync("/Home/SaveAddress", Form(("Latitude", "35.7"), ("Longitude", "51.4"), ("Address", address)))).StatusCode);

        var list = await admin.GetStringAsync("/Management/LogAddresses?UserId=" + walker.Id);
        Assert.Contains(address, list);
        // The list links each position to ShowOnMap with its coordinates, and "&" is encoded in
        // the href.
        Assert.Contains("/Management/LogAddresses/ShowOnMap?lat=35.7&amp;lon=51.4", list);
        var point = await admin.GetStringAsync("/Management/LogAddresses/ShowOnMap?lat=35.7&lon=51.4");
        // The point page must load the map library script and the map script that carries the
        // position.
        Assert.Contains("/map-ol/openlayers_4.6.5_ol.js", point);
        Assert.Contains("/JavaScript/Map?indexOfJs=1&Latitude=35.7", point);

        var day = DateTime.Now.Date;
        // The range runs from today to tomorrow in yyyy-MM-dd, and the map's JSON gives "lon"
        // before "lat".
        var map = await admin.GetStringAsync($"/Management/Maps?UsersIds={walker.Id}&FromDate={day:yyyy-MM-dd}&ToDate={day.AddDays(1):yyyy-MM-dd}");
        Assert.Contains("\"lon\":51.4,\"lat\":35.7", map);
        // With no dates the map shows today's positions.
        Assert.Contains("\"lon\":51.4,\"lat\":35.7", await admin.GetStringAsync($"/Management/Maps?UsersIds={walker.Id}"));
    }

    [Fact]
    public async Task EntriesAndExitsScannedByTheGuardAreListed()
    {
        var admin = await app.SignIn();
        var building = Unique("North gate");
        var buildingId = await AddLookup(admin, "Buildings", "Building", building);
        var guard = "gus." + Guid.NewGuid().ToString("N")[..8] + "@mail.example";
        // The guard account is created in the Guards role so that it can sign in through the guard
        // API.
        await app.CreateUser(guard, "Gus", "Guard", role: "Guards");
        var (_, visitorId, _, _) = await User("Eva", "Employee");
        // PersonnelNo is set so that the log shows the name followed by "-P7".
        await app.Scalar("update AspNetUsers set PersonnelNo = 'P7' where Id = @visitorId", new { visitorId });
        // Scalar returns object, so the QR code is turned into a string for the scan body.
        var code = (await app.Scalar("select QRCode from AspNetUsers where Id = @visitorId", new { visitorId })).ToString();

        // The guard signs in at a building, and the session token comes back in data.token.
        var login = await app.NewClient().PostAsJsonAsync("/api/User/Login", new { UserName = guard, Password = AppFixture.AdminPassword, FK_Building = buildingId });
        var token = (await login.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("data").GetProperty("token").GetString();
        var scanner = app.NewClient();
        scanner.DefaultRequestHeaders.Add("Token", token);
        // The scanner client sends the token and user name as headers on every request.
        scanner.DefaultRequestHeaders.Add("UserName", guard);
        await scanner.PostAsJsonAsync("/api/QRCode/GetByQRCode", new { Code = code });
        // The same code is scanned twice, and the log must record one Entry and one Exit.
        await scanner.PostAsJsonAsync("/api/QRCode/GetByQRCode", new { Code = code });

        // TopCount=-1 and the building filter make both rows appear. With only ToUserIds, the
        // default view must not list them.
        var log = await admin.GetStringAsync($"/Management/EntryExits?TopCount=-1&ToUserIds={visitorId}&BuildingId={buildingId}");
        Assert.Contains("<td>Eva Employee-P7</td><td>Entry</td>", log);
        Assert.Contains("<td>Eva Employee-P7</td><td>Exit</td>", log);
        Assert.Contains(building, log);
        Assert.DoesNotContain("Eva Employee-P7</td>", await admin.GetStringAsync($"/Management/EntryExits?ToUserIds={visitorId}"));
    }
}
