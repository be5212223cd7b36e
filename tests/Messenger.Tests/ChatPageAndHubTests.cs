/*
 * Integration tests that drive the running messenger app over HTTP and SignalR, both as the chat
 * page does and as the mobile app does. Each test makes fresh users through the shared fixture and
 * connects them to a hub, either with the mobile Token and UserName headers or with a browser
 * sign-in cookie. It then waits for client-method callbacks through Next, which times out after
 * ten seconds. Next must be called before the invoke that triggers a callback, or the call can
 * arrive with no handler attached. Row ids are read back with SQL through app.Scalar. Tests that
 * upload files, or that read mailed files, delete them afterwards.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Connections.Client;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using Xunit;

using static Messenger.Tests.AppFixture;

namespace Messenger.Tests;

/// <summary>The chat pages in the browser, and ConnectionHub/ChatHub as the page and the mobile app use them.</summary>
[Collection("app")]
public class ChatPageAndHubTests(AppFixture app)
{
    /// <summary>
    /// The first eight hex digits of a new GUID, such as "3f2a9c1b". Titles, e-mail addresses and
    /// file names carry it so that tests sharing one database and one upload folder never find each
    /// other's rows or files.
    /// </summary>
    static string Guid8() => Guid.NewGuid().ToString("N")[..8];

    /// <summary>A new user (in role Administrator, so listed in chats), signed in over the mobile API.</summary>
    async Task<(HttpClient Http, string Id, string Email, string Token)> User(string first, bool canCreateGroup = false)
    {
        var user = await app.MobileUser(first, "Tester");
        // The group-creation right is set directly in AspNetUsers after the user exists. Users
        // made without it are refused by CreateGroup, as the group test checks.
        if (canCreateGroup) await app.Scalar("update AspNetUsers set CanCreateGroup = 1 where Id = @id", new { user.Id });
        return user;
    }

    /// <summary>A ConnectionHub connection with the mobile headers, joined as the page does (or a ChatHub one).</summary>
    Task<HubConnection> Hub((HttpClient, string, string Email, string Token) user, string path = "ConnectionHub") =>
        Connect(path, o => { o.Headers["Token"] = user.Token; o.Headers["UserName"] = user.Email; });

    async Task<HubConnection> Connect(string path, Action<HttpConnectionOptions> options)
    {
        // The hub URL is resolved against the fixture's BaseAddress, and the options add the
        // mobile headers or the cookie container before the connection starts.
        var hub = new HubConnectionBuilder().WithUrl(new Uri(app.BaseAddress, path), options).Build();
        await hub.StartAsync();
        // Only ConnectionHub connections call JoinUser, as the page does after connecting; ChatHub
        // connections are used as they come up.
        if (path == "ConnectionHub") await hub.InvokeAsync("JoinUser", "join");
        return hub;
    }

    /// <summary>The chat page's connection: the browser's sign-in cookie.</summary>
    async Task<HubConnection> CookieHub(string email)
    {
        var cookies = new CookieContainer();
        // Each call gets its own CookieContainer, so every cookie hub is a separate browser
        // session for one user.
        var http = new HttpClient(new HttpClientHandler { CookieContainer = cookies }) { BaseAddress = app.BaseAddress };
        // The login page is fetched first for its __RequestVerificationToken, which the form post
        // must carry.
        var page = await http.GetStringAsync("/Identity/Account/Login");
        // The password is always AppFixture.AdminPassword, so this only signs in users that were
        // created with that password.
        await http.PostAsync("/Identity/Account/Login", Form(("Input.Email", email), ("Input.Password", AppFixture.AdminPassword), ("__RequestVerificationToken", AppFixture.Token(page))));
        return await Connect("ConnectionHub", o => o.Cookies = cookies);
    }

    /// <summary>The arguments of the next call of a client method that matches, or a timeout.</summary>
    static Task<object[]> Next(HubConnection hub, string method, Type[] types, Func<object[], bool> match = null)
    {
        // RunContinuationsAsynchronously keeps the awaiting test code from running inside
        // SignalR's receive callback.
        var done = new TaskCompletionSource<object[]>(TaskCreationOptions.RunContinuationsAsynchronously);
        IDisposable handler = null;
        // The handler disposes itself after the first matching call, so later calls of the same
        // client method don't complete or touch this task. It is assigned after hub.On returns,
        // hence the null check inside the callback.
        handler = hub.On(method, types, args =>
        {
            if (match == null || match(args)) { done.TrySetResult(args); handler?.Dispose(); }
            return Task.CompletedTask;
        });
        // If no matching call arrives, the task fails with a TimeoutException after ten seconds,
        // which fails the test.
        return done.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }

    /// <summary>
    /// These are the argument types handed to hub.On; SignalR deserializes each argument of a
    /// client call into the type at the same position.
    /// </summary>
    static readonly Type S = typeof(string), B = typeof(bool), I = typeof(int);
    static Type[] Strings(int n) => Enumerable.Repeat(S, n).ToArray();

    /// <summary>Creates a group over HTTP as its creator and returns its GroupUniqueeId as the chat list shows it.</summary>
    async Task<string> CreateGroup(HttpClient creator, string title, params string[] members)
    {
        // The form fields come out in the order Title, GroupBIO, then one GroupUserIds field per
        // member, because each Prepend puts its field in front.
        var fields = members.Select(m => ("GroupUserIds", m)).Prepend(("GroupBIO", "about")).Prepend(("Title", title)).ToArray();
        var created = await (await creator.PostAsync("/Home/CreateGroup", Form(fields))).Content.ReadFromJsonAsync<JsonElement>();
        Assert.True(created.GetProperty("success").GetBoolean());
        // The id is looked up by title, so titles must be unique (hence Guid8). If no group was
        // created, this gives null, as in the refused case.
        return (string)await app.Scalar("select cast(GroupUniqueeId as varchar(36)) from [Group] where Title = @title", new { title });
    }

    [Fact]
    public async Task PrivateMessagesArriveLive()
    {
        var a = await User("Ann");
        var b = await User("Ben");
        await using var ha = await Hub(a);
        await using var hb = await CookieHub(b.Email);
        var got = Next(hb, "ReceiveMessage", Strings(2));
        // The first argument ("g1") comes back as the first argument of the callback. The message
        // is a ";;;"-separated string (date, sender id, text, a number), and the server
        // HTML-encodes the text, so "hi <b>" arrives as "hi &lt;b&gt;".
        Assert.True(await ha.InvokeAsync<bool>("SendMessage", "g1", b.Id, "2024-01-01;;;" + a.Id + ";;;hi <b>;;;7;;;"));
        Assert.Equal(new object[] { "g1", "2024-01-01;;;" + a.Id + ";;;hi &lt;b&gt;;;;7;;;" }, await got);
        // SendMessage returns false when the recipient is not online; here that is a random id
        // that belongs to no user.
        Assert.False(await hb.InvokeAsync<bool>("SendMessage", "g2", Guid.NewGuid().ToString(), "to nobody online"));
    }

    [Fact]
    public async Task GroupCreatedInChatIsJoinedAndReceivesItsMessages()
    {
        var a = await User("Gia", canCreateGroup: true);
        var b = await User("Gus");
        var c = await User("Gil");
        var title = "Group " + Guid8();
        var group = await CreateGroup(a.Http, title, b.Id);
        // Both the creator and the listed member are stored in GroupUser for the new group.
        Assert.Equal(2, await app.Scalar("select count(*) from GroupUser gu join [Group] g on g.Id = gu.GroupId where g.Title = @title and gu.GroupUserId in (@a, @b)", new { title, a = a.Id, b = b.Id }));
        // This user lacks CanCreateGroup. The endpoint still answers success true (CreateGroup
        // asserts it), yet the next line shows that no group row was written.
        await CreateGroup(b.Http, "Refused " + title, c.Id);
        Assert.Equal(0, await app.Scalar("select count(*) from [Group] where Title = @t", new { t = "Refused " + title }));

        await using var ha = await Hub(a);
        await using var hb = await Hub(b);
        await using var hc = await Hub(c);
        // The stray listener is registered on a user who is not a group member. It must stay
        // unfired after that user's own send and after the member's send.
        var got = Next(hb, "ReceiveMessageFromGroup", Strings(4));
        var stray = Next(hc, "ReceiveMessageFromGroup", Strings(4));
        await hc.InvokeAsync("SendMessageToGroup", "g0", group, "not a member");
        await ha.InvokeAsync("SendMessageToGroup", "g1", group, "2024-01-01;;;" + a.Id + ";;;hello;;;8;;;");
        // The group id comes back lower-cased, and the sender's display name is followed by a ";".
        Assert.Equal(new object[] { "g1", group.ToLower(), "2024-01-01;;;" + a.Id + ";;;hello;;;8;;;", "Gia Tester;" }, await got);
        // The test waits up to 500 ms for a stray delivery before asserting that none came.
        await Task.WhenAny(stray, Task.Delay(500));
        Assert.False(stray.IsCompleted);
    }

    [Fact]
    public async Task SeenMarksReachTheSender()
    {
        var a = await User("Sia", canCreateGroup: true);
        var b = await User("Sol");
        var group = await CreateGroup(a.Http, "Seen " + Guid8(), b.Id);
        await using var ha = await Hub(a);
        await using var hb = await Hub(b);
        var seen = Next(ha, "OnSeenMess", Strings(2));
        // The arguments are the echo id, the message id and the sender to notify; the sender
        // receives the echo id and message id.
        await hb.InvokeAsync("SeenMessege", "g1", "41", a.Id);
        Assert.Equal(new object[] { "g1", "41" }, await seen);

        var inGroup = Next(ha, "OnSeenMessForGroup", Strings(3));
        // With "all" as both the message and the sender, the mark goes to the whole group and
        // carries "all" as its message id.
        await hb.InvokeAsync("SeenMessegeForGroup", "g2", "all", "all", group);
        Assert.Equal(new object[] { "g2", group, "all" }, await inGroup);
        var toSender = Next(ha, "OnSeenMessForGroup", Strings(3));
        await hb.InvokeAsync("SeenMessegeForGroup", "g3", "42", a.Id, group);
        Assert.Equal(new object[] { "g3", group, "42" }, await toSender);
    }

    [Fact]
    public async Task ReactionsArriveLiveInPrivateAndInGroup()
    {
        var a = await User("Rae", canCreateGroup: true);
        var b = await User("Rob");
        var group = await CreateGroup(a.Http, "Emoji " + Guid8(), b.Id);
        await using var ha = await Hub(a);
        await using var hb = await Hub(b);
        // The callback's argument order differs from the sendEmoji call. The bool moves ahead of
        // the target id, and the sender's id is added after it, as the expected arrays show.
        var types = new[] { S, S, S, S, B, S, S, S };
        var got = Next(hb, "ReceiveEmoji", types);
        await ha.InvokeAsync("sendEmoji", "g1", "5", "add", "like", b.Id, false, "");
        Assert.Equal(new object[] { "g1", "5", "add", "like", false, b.Id, a.Id, "" }, await got);
        var inGroup = Next(hb, "ReceiveEmoji", types);
        await ha.InvokeAsync("sendEmoji", "g2", "6", "up", "love", group, true, "like");
        Assert.Equal(new object[] { "g2", "6", "up", "love", true, group, a.Id, "like" }, await inGroup);
    }

    [Fact]
    public async Task CallIsAnsweredSignalledAndHungUp()
    {
        var a = await User("Cal");
        var b = await User("Cat");
        await using var ha = await Hub(a);
        await using var hb = await Hub(b);
        var incoming = Next(hb, "IncomingCall", new[] { S, S, S, B });
        await ha.InvokeAsync("CallUser", "call1", "call1", b.Id, true);
        var call = await incoming;
        // The third argument of IncomingCall is JSON describing the caller, with a userId
        // property.
        var caller = JsonDocument.Parse((string)call[2]).RootElement;
        Assert.Equal(a.Id, caller.GetProperty("userId").GetString());
        Assert.True((bool)call[3]);

        var accepted = Next(ha, "CallAccepted", Strings(3));
        // The answer passes the caller JSON from IncomingCall back, which is how the server finds
        // whom to tell.
        await hb.InvokeAsync("AnswerCall", "ans1", true, (string)call[2], "call1");
        Assert.Equal(b.Id, JsonDocument.Parse((string)(await accepted)[2]).RootElement.GetProperty("userId").GetString());

        var offer = Next(hb, "ReceiveSignal", Strings(5));
        await ha.InvokeAsync("SendSignal", "s1", "offer-sdp", "call1", true, "");
        Assert.Equal("offer-sdp", (await offer)[3]);
        var answer = Next(ha, "ReceiveSignal", Strings(5));
        await hb.InvokeAsync("SendSignal", "s2", "answer-sdp", "call1", false, "");
        Assert.Equal("answer-sdp", (await answer)[3]);
        // This is sent while the call is still live. No callback is awaited for it; the later call
        // after the hang-up gets "has left".
        await ha.InvokeAsync("OtherMemberSendRequirement", "l1", "gone", "call1");

        var ended = Next(hb, "CallEnded", Strings(4));
        await ha.InvokeAsync("HangUp", "h1", "call1", true);
        Assert.EndsWith("has hung up.", (string)(await ended)[3]);
        var left = Next(ha, "CallEnded", Strings(4));
        await ha.InvokeAsync("OtherMemberSendRequirement", "l2", "gone", "call1");
        Assert.Equal("The other user in your call has left.", (await left)[3]);
        var notHere = Next(ha, "CallDeclined", Strings(4));
        // A connection id that no client has ("gone") makes the caller get CallDeclined.
        await ha.InvokeAsync("NewMemberAndCaller", "n1", "{\"connectionId\":\"gone\"}", "call1");
        Assert.Equal("The user you called has left.", (await notHere)[3]);

        // b answers from a connection opened after the call rang.
        var again = Next(hb, "IncomingCall", new[] { S, S, S, B });
        // The call rings on b's existing connection, then b opens a second connection, and that
        // second connection answers.
        await ha.InvokeAsync("CallUser", "call3", "call3", b.Id, false);
        await using var hb2 = await Hub(b);
        var acceptedAgain = Next(ha, "CallAccepted", Strings(3));
        await hb2.InvokeAsync("AnswerCall", "ans3", true, (string)(await again)[2], "call3");
        await acceptedAgain;

        var declined = Next(ha, "CallDeclined", Strings(4));
        // Calling a random id that has no connection is declined at once with the same "has left"
        // text.
        await ha.InvokeAsync("CallUser", "call2", "call2", Guid.NewGuid().ToString(), false);
        Assert.Equal("The user you called has left.", (await declined)[3]);
    }

    [Fact]
    public async Task SurveyAnswersAndNewSurveysReachTheGroup()
    {
        var a = await User("Sue", canCreateGroup: true);
        var b = await User("Sam");
        var group = await CreateGroup(a.Http, "Survey " + Guid8(), b.Id);
        var admin = await app.SignIn();
        // The antiforgery token of any form page in the admin's session is accepted by the survey
        // form post.
        var token = AppFixture.Token(await admin.GetStringAsync("/Management/Groups/AddEdit"));
        var title = "Lunch " + Guid8();
        await admin.PostAsync("/Management/Surveys/Create", Form(("Title", title), ("Question", "Where?"), ("Answer1", "Here"), ("Answer2", "There"),
            ("CountOfAnswer", "2"), ("IsActive", "true"), ("ToGroupsId", group), ("__RequestVerificationToken", token)));
        var surveyId = (int)await app.Scalar("select Id from Survey where Title = @title", new { title });

        await using var ha = await Hub(a);
        await using var hb = await Hub(b);
        await using var hc = await Hub(await User("Sid"));
        var answer = Next(hb, "OnSelectSurveyAnswer", new[] { S, I, I, S, S });
        // A non-member answers first. Next completes on the first ReceiveSurvey-style call it
        // sees, so the "g1" assertion also shows that the non-member's "g0" answer never reached
        // the member.
        await hc.InvokeAsync("SelectSurveyAnswer", "g0", surveyId, 1, a.Id, group);
        await ha.InvokeAsync("SelectSurveyAnswer", "g1", surveyId, 2, b.Id, group);
        // The callback carries the echo id, the survey id, the chosen answer, the answering user's
        // id (not the id passed in the call) and the lower-cased group id.
        Assert.Equal(new object[] { "g1", surveyId, 2, a.Id, group.ToLower() }, await answer);

        var sent = Next(hb, "OnGetNewSurvey", Strings(3));
        await ha.InvokeAsync("SendForNewSurvey", "g2", surveyId, group);
        var survey = JsonDocument.Parse((string)(await sent)[2]).RootElement;
        Assert.Equal("Where?", survey.GetProperty("question").GetString());
    }

    [Fact]
    public async Task PresencePingStatusAndChatHub()
    {
        var a = await User("Pam");
        var b = await User("Pat");
        await using var ha = await Hub(a);
        // The matcher skips user-list updates sent before b joins and completes on the first list
        // that contains b's id.
        var listed = Next(ha, "UpdateUserList", new[] { S }, args => ((string)args[0]).Contains(b.Id));
        // This connection is not declared with await using because it is disposed on purpose below
        // to make b disappear from the list.
        var hb = await Hub(b);
        await listed;
        var pong = Next(hb, "OnPong", Strings(2));
        await hb.InvokeAsync("Ping", "p1", "__ping__");
        Assert.Equal(new object[] { "p1", "__pong__" }, await pong);
        var gone = Next(ha, "UpdateUserList", new[] { S }, args => !((string)args[0]).Contains(b.Id));
        await hb.DisposeAsync();
        await gone;

        Assert.Equal(HttpStatusCode.OK, (await b.Http.PostAsync("/Home/SetStatus", Form(("status", "busy")))).StatusCode);
        // The status "busy" is stored in AspNetUsers as 2.
        Assert.Equal(2, Convert.ToInt32(await app.Scalar("select Status from AspNetUsers where Id = @id", new { id = b.Id })));

        await using var c1 = await Hub(a, "ChatHub");
        await using var c2 = await Hub(b, "ChatHub");
        var direct = Next(c2, "ReceiveMessage", new[] { S });
        // ChatHub addresses the recipient by connection id and HTML-encodes the text, so "a & b"
        // arrives as "a &amp; b".
        await c1.InvokeAsync("SendMessage", c2.ConnectionId, "a & b");
        Assert.Equal("a &amp; b", (await direct)[0]);
        var all = Next(c2, "ReceiveMessage", new[] { S });
        await c1.InvokeAsync("SendMessageToAll", "to all");
        Assert.Equal("to all", (await all)[0]);
        // A send to a group that nobody joined only has to complete without an error.
        await c1.InvokeAsync("SendMessageToGroup", "nobody", "to no group");
    }

    static MultipartFormDataContent Upload(string fileName, byte[] bytes, params (string Key, string Value)[] fields)
    {
        var content = new MultipartFormDataContent();
        foreach (var (key, value) in fields) content.Add(new StringContent(value), key);
        // The file part's field name depends on the extension: ".webm" goes out as "audio_data",
        // matching the voice recorder's form, and every other file as "files".
        content.Add(new ByteArrayContent(bytes), fileName.EndsWith(".webm") ? "audio_data" : "files", fileName);
        return content;
    }

    static byte[] Png()
    {
        // The blank 300×100 picture's width is what the download checks compare against: 300 for
        // the original and 200 for the thumbnail.
        using var image = new Image<Rgba32>(300, 100);
        using var stream = new MemoryStream();
        image.SaveAsPng(stream);
        return stream.ToArray();
    }

    /// <summary>Removes what a test uploaded into the app's uploadData folder (names carrying <paramref name="mark"/>).</summary>
    void RemoveUploads(string mark)
    {
        var folder = Path.Combine(app.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "uploadData");
        // Files are matched by the test's mark anywhere in their name, in all subfolders; the
        // server may rename what it stores, so this deletes only names that still carry the mark.
        foreach (var file in Directory.GetFiles(folder, "*" + mark + "*", SearchOption.AllDirectories)) File.Delete(file);
    }

    [Fact]
    public async Task ChatPageListsContactsGroupsSosAndWindowNotificationsOnce()
    {
        var c = await ChatTests.TwoUsersAndAGroup(app);
        var sent = await ChatTests.Post(c.B, "/Home/sendMess", ("mess", "page hello"), ("contactId", c.AId));
        // Setting SOS on B should put B into the page's sos list.
        await app.Scalar("update AspNetUsers set SOS = 1 where Id = @id", new { id = c.BId });
        await (await app.SignIn()).PostAsync("/Management/Notifications/IndexPost", Form(("MessageBody", "Drill " + c.Name), ("IsWindow", "true"), ("UsersIds", c.AId)));

        var html = await c.A.GetStringAsync("/Home/Index");
        // The lazy match takes B's contact item only, from its opening li up to the first closing
        // li.
        var ben = Regex.Match(html, $"<li data-id=\"{c.BId}\"[\\s\\S]*?</li>").Value;
        Assert.Contains($">Ben {c.Name}</a>", ben);
        Assert.Contains("unread: <span class=\"unread\">1</span>", ben);
        Assert.Contains($">Team {c.Name}</a>", html);
        Assert.Matches($"<ul id=\"sos\">[\\s\\S]*>Ben {c.Name}</a>", html);
        Assert.Contains("Drill " + c.Name, html);
        Assert.DoesNotContain("id=\"createGroup\"", html);
        // A second load of the page no longer shows the window notification, so it is shown only
        // once.
        Assert.DoesNotContain("Drill " + c.Name, await c.A.GetStringAsync("/Home/Index"));

        // showInChat with a message id makes the page open that message's conversation, here B's
        // private chat with no group flag.
        var shown = await c.A.GetStringAsync("/Home/Index?showInChat=" + sent[0].GetProperty("id"));
        Assert.Contains($"data-show=\"{c.BId}\" data-show-name=\"Ben {c.Name}\" data-show-group=\"\"", shown);
        var group = await c.A.GetStringAsync("/Home/Index?showInChat=" + (await ChatTests.Post(c.B, "/Home/sendMess", ("mess", "to team"), ("contactId", c.Group)))[0].GetProperty("id"));
        Assert.Contains($"data-show-name=\"Team {c.Name}\" data-show-group=\"true\"", group);

        Assert.Equal("/", (await c.A.GetAsync("/Home/SetPermissionList?IsCameraPermission=false&IsMicrophonePermission=true")).Headers.Location!.ToString());
        Assert.Equal(HttpStatusCode.OK, (await c.A.PostAsync("/Home/IsConnected", null)).StatusCode);
        // The error page is reached with an anonymous client and shows the status code it was
        // given.
        Assert.Contains("<code>404</code>", await app.NewClient().GetStringAsync("/Home/Error?statusCode=404"));
    }

    [Fact]
    public async Task AMissingConversationEndsOnTheErrorPageAndItsExceptionIsLogged()
    {
        var client = await app.SignIn();
        // A negative random id matches no message and makes the logged URL unique, so the count
        // below is exactly one for this run.
        var id = -Random.Shared.Next(1000, 1_000_000);
        var response = await client.GetAsync("/Home/Index?showInChat=" + id);
        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Contains("Request ID", await response.Content.ReadAsStringAsync());
        Assert.Equal(1, await app.Scalar("select count(*) from tblLogger where Url like @url and ExceptionMessage like 'Object reference%'", new { url = "%showInChat=" + id }));
    }

    [Fact]
    public async Task FilesAndVoicesAreUploadedAndDownloadedWithThumbnails()
    {
        var a = await User("Fay");
        var b = await User("Fox");
        var n = Guid8();
        try
        {
            var body = await (await a.Http.PostAsync("/Home/UploadFiles", Upload($"pic{n}.png", Png(), ("contactId", b.Id), ("caption", "cap")))).Content.ReadFromJsonAsync<string>();
            // The upload answers with "<GUID>.png||<caption>"; the stored name replaces the
            // uploaded one.
            Assert.Matches("^[0-9A-F-]{36}\\.png\\|\\|cap$", body);
            var file = "/Home/GetFile?fileType=up&fileName=" + body.Split("||")[0];
            Assert.Equal(300, Image.Identify(await b.Http.GetByteArrayAsync(file)).Width);
            Assert.Equal(200, Image.Identify(await b.Http.GetByteArrayAsync(file + "&th=true")).Width);
            // An unknown file name gives 401, the same as a user who may not see the file.
            Assert.Equal(HttpStatusCode.Unauthorized, (await b.Http.GetAsync($"/Home/GetFile?fileType=up&fileName={Guid.NewGuid()}.png")).StatusCode);
            var guard = $"g.{n}@mail.example";
            await app.CreateUser(guard, "Gil", "Guard", role: "Guards");
            Assert.Equal(HttpStatusCode.Unauthorized, (await (await app.SignIn(guard)).GetAsync(file)).StatusCode);
            // Bytes that are not a picture, sent under a .png name, make the upload fail with 500.
            Assert.Equal(HttpStatusCode.InternalServerError, (await a.Http.PostAsync("/Home/UploadFiles", Upload($"bad{n}.png", "not a picture"u8.ToArray(), ("contactId", b.Id)))).StatusCode);

            var mobile = await (await b.Http.PostAsync("/Home/UploadFilesForMobile", Upload($"doc{n}.pdf", "%PDF-1.4"u8.ToArray(),
                ("contactId", a.Id), ("minId", "0"), ("lastChangeOfUser", "2024-01-01"), ("MinIdOfBody", "0"), ("fileCaption", "doc")))).Content.ReadFromJsonAsync<JsonElement>();
            // The mobile upload answers with the conversation's messages; exactly one of them must
            // be the PDF.
            var pdf = mobile.GetProperty("messeges").EnumerateArray().Select(m => m.GetProperty("body").GetString()).Single(m => m.EndsWith(".pdf"));
            // The PDF's thumbnail is fetched under the same name with ".jpg" in place of ".pdf"
            // and must really be a JPEG.
            var thumbnail = await a.Http.GetByteArrayAsync("/Home/GetFile?fileType=up&th=true&fileName=" + pdf.Replace(".pdf", ".jpg"));
            Assert.Equal("JPEG", Image.DetectFormat(thumbnail).Name);

            var voice = await (await a.Http.PostAsync("/Home/VoiceRecorder", Upload($"voice{n}.webm", "voice"u8.ToArray(), ("user", b.Id)))).Content.ReadFromJsonAsync<JsonElement>();
            var voiceName = voice[0].GetProperty("body").GetString();
            Assert.EndsWith(".webm", voiceName);
            // Voice files are stored byte for byte, so the download equals what was sent.
            Assert.Equal("voice"u8.ToArray(), await b.Http.GetByteArrayAsync("/Home/GetFile?fileType=up&fileName=" + voiceName));

            var page = await (await app.SignIn(a.Email)).GetStringAsync("/Home/IndexUpload");
            Assert.Contains("enctype=\"multipart/form-data\" action=\"/Home/UploadFiles\"", page);
        }
        finally { RemoveUploads(n); }
    }

    [Fact]
    public async Task ProfileShowsTheUserOrGroupItsMediaLastSeenAndOwnBio()
    {
        var c = await ChatTests.TwoUsersAndAGroup(app);
        try
        {
            await c.A.PostAsync("/Home/UploadFiles", Upload($"p{c.Name}.png", Png(), ("contactId", c.BId)));
            await c.A.PostAsync("/Home/UploadFiles", Upload($"v{c.Name}.mp3", "mp3"u8.ToArray(), ("contactId", c.BId)));
            await c.A.PostAsync("/Home/UploadFiles", Upload($"f{c.Name}.txt", "txt"u8.ToArray(), ("contactId", c.BId)));
            var bio = await c.B.PostAsJsonAsync("/Home/SetBio", new { Bio = "Bio " + c.Name });
            Assert.True((await bio.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());

            var profile = await c.A.GetStringAsync("/Home/Profile?uid=" + c.BId);
            Assert.Contains($"<h1>Ben {c.Name}</h1>", profile);
            Assert.Contains("Co " + c.Name, profile);
            Assert.Contains("<p>Bio " + c.Name + "</p>", profile);
            // B's profile must show a last-seen value, not the unknown placeholder.
            Assert.DoesNotContain("Last seen: unknown", profile);
            Assert.Matches("<h2>Pictures</h2>\\s*<a href=\"/Home/GetFile\\?fileType=up&amp;fileName=[0-9a-f-]{36}\\.png\"><img src=\"[^\"]+&amp;th=true\"", profile);
            Assert.Matches("<h2>Voices</h2>\\s*<p><audio controls src=\"[^\"]+\\.mp3\"", profile);
            Assert.Matches("<h2>Files</h2>\\s*<ul>\\s*<li><a href=\"[^\"]+\\.txt\"", profile);

            // On one's own profile the bio is an editable textarea rather than a paragraph.
            Assert.Contains("<textarea id=\"bioText\">Bio " + c.Name, await c.B.GetStringAsync("/Home/Profile?uid=" + c.BId));
            var group = await c.A.GetStringAsync($"/Home/Profile?uid={c.Group}&IsGroup=true");
            Assert.Contains($"<h1>Team {c.Name}</h1>", group);
            // Group profiles show no last-seen line at all.
            Assert.DoesNotContain("Last seen", group);
        }
        finally { RemoveUploads(c.Name); }
    }

    [Fact]
    public async Task AForgottenPasswordIsResetThroughTheMailedLink()
    {
        var email = "reset." + Guid8() + "@mail.example";
        await app.CreateUser(email, "Rita", "Reset");
        var client = app.NewClient();
        // A wrong WSPass is refused with 400 before any mail is sent.
        Assert.Equal(HttpStatusCode.BadRequest, (await client.PostAsJsonAsync("/Home/ForgetPassword", new { email, WSPass = "wrong" })).StatusCode);
        // Asked for under another name of the server, the mailed link still starts with the app's own address.
        var byName = new HttpClient { BaseAddress = new UriBuilder(app.BaseAddress) { Host = "localhost" }.Uri };
        async Task<bool> Forget(string address) => (await (await byName.PostAsJsonAsync("/Home/ForgetPassword", new { email = address, WSPass = "<WS_PASSWORD>" })).Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean();
        // An unknown address answers success false.
        Assert.False(await Forget("nobody." + email));
        Assert.True(await Forget(email));

        // Mail goes to the configured pickup directory as .eml files; the file addressed to this
        // user is picked out by its To: line.
        var mail = Directory.GetFiles(app.Services.GetRequiredService<IConfiguration>()["Smtp:PickupDirectory"], "*.eml").Single(f => File.ReadAllText(f).Contains("To: " + email));
        // This undoes quoted-printable encoding: soft line breaks are joined and "=3D" becomes
        // "=", so the link can be matched whole.
        var text = File.ReadAllText(mail).Replace("=\r\n", "").Replace("=3D", "=");
        // The mail is deleted so that later runs' Single calls do not find two files for one
        // address.
        File.Delete(mail);
        // The link must start with app.BaseAddress even though the request went to "localhost".
        // Only the path and the code are then followed.
        var page = await client.GetStringAsync(Regex.Match(text, "href='" + Regex.Escape(app.BaseAddress.ToString().TrimEnd('/')) + "(/Identity/Account/ResetPassword\\?code=[^']+)'").Groups[1].Value);
        // The reset page puts the code into a hidden field, HTML-encoded, so it is decoded before
        // being posted back.
        var code = WebUtility.HtmlDecode(Regex.Match(page, "name=\"Input.Code\" value=\"([^\"]+)\"").Groups[1].Value);
        var reset = await client.PostAsync("/Identity/Account/ResetPassword", Form(("Input.Email", email), ("Input.Password", "New-Pass-1"),
            ("Input.ConfirmPassword", "New-Pass-1"), ("Input.Code", code), ("__RequestVerificationToken", AppFixture.Token(page))));
        Assert.Equal("/Identity/Account/ResetPasswordConfirmation", reset.Headers.Location!.ToString());
        // Signing in with the new password shows that the reset took effect.
        await app.SignIn(email, "New-Pass-1");
    }
}
