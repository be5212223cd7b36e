/*
 * Integration tests that drive the messenger's chat endpoints over HTTP as real signed-in users
 * and check the JSON that comes back. Each test first calls TwoUsersAndAGroup, which makes two
 * users, puts them in a new company and a group through the admin pages, and returns their cookie
 * clients. The tests then act as one user and read the result as the other, so every check spans
 * both sides of a chat. Names and titles carry a per-test suffix, so tests that share the app
 * fixture never see each other's rows.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Messenger.Areas.Identity.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Messenger.Tests;

/// <summary>
/// Two users of one company and a group of both, made by the admin; A and B are their cookie
/// clients, Group the group's GroupUniqueeId.
/// </summary>
public record Chat(HttpClient A, string AId, string AEmail, HttpClient B, string BId, string BEmail, string Group, string Name);

/// <summary>The chat actions through the stored procedures: read, send, seen, delete, reactions, search, surveys.</summary>
[Collection("app")]
public class ChatTests(AppFixture app)
{
    /// <summary>
    /// Sends the pairs as a form body in the given order, fails the test unless the status is 200,
    /// and parses the reply as JSON.
    /// </summary>
    public static async Task<JsonElement> Post(HttpClient client, string url, params (string Key, string Value)[] fields)
    {
        var response = await client.PostAsync(url, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return await response.Content.ReadFromJsonAsync<JsonElement>();
    }

    /// <summary>
    /// Builds the fixture that every test starts from. Order matters: the company must exist before
    /// the users are moved into it, and both users must exist before the group lists them as
    /// members.
    /// </summary>
    public static async Task<Chat> TwoUsersAndAGroup(AppFixture app)
    {
        var n = Guid.NewGuid().ToString("N")[..8];
        var (aEmail, bEmail) = ($"ann.{n}@mail.example", $"ben.{n}@mail.example");
        var (aId, bId) = (await app.CreateUser(aEmail, "Ann", n), await app.CreateUser(bEmail, "Ben", n));
        var admin = await app.SignIn();
        var token = AppFixture.Token(await admin.GetStringAsync("/Management/Groups/AddEdit"));
        await admin.PostAsync("/Management/Companies/AddEdit", new FormUrlEncodedContent(new Dictionary<string, string> { ["Id"] = "0", ["Title"] = "Co " + n, ["__RequestVerificationToken"] = token }));
        // Looks the new company up by its unique title, because the AddEdit post above does not
        // return its id.
        var companyId = (int)await app.Scalar("select Id from Company where Title = @t", new { t = "Co " + n });
        // The users are changed through UserManager in their own scope, so that scope's services
        // are disposed once both updates are saved.
        using (var scope = app.Services.CreateScope())
        {
            var users = scope.ServiceProvider.GetRequiredService<UserManager<MessengerUser>>();
            foreach (var id in new[] { aId, bId })
            {
                var user = await users.FindByIdAsync(id);
                user.CompanyId = companyId;
                await users.UpdateAsync(user);
            }
        }
        await admin.PostAsync("/Management/Groups/AddEdit", new FormUrlEncodedContent(new Dictionary<string, string> { ["Id"] = "0", ["Title"] = "Team " + n, ["GroupBIO"] = "bio", ["GroupUserIds[0]"] = aId, ["GroupUserIds[1]"] = bId }));
        // The group key is read back as text and lowercased at the return, so it compares equal to
        // the lowercased ids that the search tests build.
        var group = (string)await app.Scalar("select cast(GroupUniqueeId as varchar(36)) from [Group] where Title = @t", new { t = "Team " + n });
        return new Chat(await app.SignIn(aEmail), aId, aEmail, await app.SignIn(bEmail), bId, bEmail, group.ToLower(), n);
    }

    static async Task<JsonElement> Read(HttpClient client, string contactId, bool isGroup = false, string minId = "0") =>
        await Post(client, "/Home/GetContactMessage", ("minId", minId), ("contactId", contactId), ("IsGroup", isGroup.ToString()));

    /// <summary>
    /// Returns the new message's id from the first row of the reply.
    /// </summary>
    static async Task<int> Send(HttpClient client, string contactId, string mess) =>
        (await Post(client, "/Home/sendMess", ("mess", mess), ("contactId", contactId)))[0].GetProperty("id").GetInt32();

    static IEnumerable<string> Bodies(JsonElement list) => list.EnumerateArray().Select(r => r.GetProperty("body").GetString());

    [Fact]
    public async Task MessagesAreSentRepliedForwardedEditedAndReadInPrivateAndGroupChats()
    {
        var c = await TwoUsersAndAGroup(app);
        var hello = (await Post(c.A, "/Home/sendMess", ("mess", "hello <b>"), ("contactId", c.BId))).EnumerateArray().Single();
        // The sent body comes back HTML-encoded.
        Assert.Equal("hello &lt;b&gt;", hello.GetProperty("body").GetString());
        var id = hello.GetProperty("id").GetInt32().ToString();

        var reply = (await Post(c.B, "/Home/sendMess", ("mess", "hi back"), ("contactId", c.AId), ("replyId", id)))[0];
        // A reply's body is the quoted original, the separator ",;," and then the reply text.
        Assert.Equal("hello &lt;b&gt;,;,hi back", reply.GetProperty("body").GetString());
        Assert.Equal(int.Parse(id), reply.GetProperty("replyId").GetInt32());

        await Post(c.A, "/Home/sendMess", ("mess", "hello edited"), ("contactId", c.BId), ("editId", id));
        // B tries to edit A's message; the forward below still shows A's edited text, so an edit
        // by anyone other than the sender has no effect.
        await Post(c.B, "/Home/sendMess", ("mess", "not yours"), ("contactId", c.AId), ("editId", id));
        var forward = (await Post(c.A, "/Home/sendMess", ("mess", ""), ("contactId", c.Group), ("forwardId", id)))[0];
        // A forward with an empty text has the body "FF>>", the sender's full name, ",@,", the
        // sender's id, ">> ,;," and then the forwarded text.
        Assert.Equal($"FF>>Ann {c.Name},@,{c.AId}>> ,;,hello edited", forward.GetProperty("body").GetString());

        var privateChat = await Read(c.B, c.AId);
        Assert.Equal(new[] { "hello edited", "hello edited,;,hi back" }, Bodies(privateChat).Order());
        // The message that A sent carries isReciver false when B reads it.
        Assert.False(privateChat.EnumerateArray().Single(r => r.GetProperty("body").GetString() == "hello edited").GetProperty("isReciver").GetBoolean());
        Assert.Equal(new[] { "hello edited" }, Bodies(await Read(c.B, c.AId, minId: reply.GetProperty("id").GetInt32().ToString())));

        var groupChat = await Read(c.B, c.Group, true);
        Assert.Equal($"Ann {c.Name}", groupChat.EnumerateArray().Single().GetProperty("grpContactName").GetString());
        // The admin is not in the group, so reading the group returns no rows.
        Assert.Empty((await Read(await app.SignIn(), c.Group, true)).EnumerateArray());

        var withLastSeen = await Post(c.B, "/Home/GetContactMessageWithLastSeen", ("minId", "0"), ("contactId", c.AId));
        Assert.Equal(2, withLastSeen.GetProperty("res").GetArrayLength());
        // This variant wraps the same messages in "res" and adds the contact's last-seen value.
        Assert.NotEqual(JsonValueKind.Null, withLastSeen.GetProperty("userLastSeen").ValueKind);
    }

    [Fact]
    public async Task SeenMessegeMarksAChatSeenAndTheGroupSeenListNamesTheReader()
    {
        var c = await TwoUsersAndAGroup(app);
        await Send(c.A, c.BId, "are you there");
        Assert.False((await Read(c.A, c.BId))[0].GetProperty("isSeen").GetBoolean());
        // SeenMessege is called by the reader with the sender as the contact, and it marks the
        // sender's messages in that chat as seen.
        await Post(c.B, "/Home/SeenMessege", ("contactId", c.AId));
        Assert.True((await Read(c.A, c.BId))[0].GetProperty("isSeen").GetBoolean());

        var groupMessage = await Send(c.A, c.Group, "all read this");
        await Post(c.B, "/Home/SeenMessege", ("contactId", c.Group));
        var seen = (await Post(c.A, "/Home/GetSeenListMess", ("messId", groupMessage.ToString()))).EnumerateArray().Single();
        Assert.Equal($"Ben {c.Name}", seen.GetProperty("name").GetString());
        Assert.Equal("Co " + c.Name, seen.GetProperty("companyName").GetString());
        // The same seen-list request made by B, who read the message rather than sent it, returns
        // nothing.
        Assert.Empty((await Post(c.B, "/Home/GetSeenListMess", ("messId", groupMessage.ToString()))).EnumerateArray());
    }

    [Fact]
    public async Task MessagesAreDeletedByTheirSenderAndChatsByEitherSide()
    {
        var c = await TwoUsersAndAGroup(app);
        var first = await Send(c.A, c.BId, "first");
        var second = await Send(c.A, c.BId, "second");
        await Send(c.A, c.BId, "third");
        // B deletes A's message, and the reply still echoes its id, yet all three messages remain:
        // only the sender's delete counts.
        Assert.Equal(first, (await Post(c.B, "/Home/DelMess", ("messid", first.ToString())))[0].GetProperty("id").GetInt32());
        Assert.Equal(3, (await Read(c.B, c.AId)).GetArrayLength());
        // Several ids can be deleted at once as a comma-separated list.
        await Post(c.A, "/Home/DelMess", ("messid", $"{first},{second}"));
        Assert.Equal(new[] { "third" }, Bodies(await Read(c.B, c.AId)));

        // DeleteChat takes a JSON body rather than a form, so it bypasses Post.
        var deleteChat = await c.B.PostAsJsonAsync("/Home/DeleteChat", new { contactId = c.AId });
        Assert.True((await deleteChat.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("success").GetBoolean());
        // The chat that B deleted is also empty for A.
        Assert.Empty((await Read(c.A, c.BId)).EnumerateArray());

        await Send(c.A, c.Group, "mine");
        await Send(c.B, c.Group, "his");
        // In a group, DeleteUserChat removes only the caller's own messages and leaves the others'
        // messages in place.
        await Post(c.A, "/Home/DeleteUserChat", ("contactId", c.Group));
        Assert.Equal(new[] { "his" }, Bodies(await Read(c.A, c.Group, true)));
    }

    [Fact]
    public async Task ReactionsAreAddedChangedRemovedAndReported()
    {
        var c = await TwoUsersAndAGroup(app);
        var message = (await Send(c.A, c.BId, "react to me")).ToString();
        // SendEmoji answers with the id of the message's author, here A.
        Assert.Equal(c.AId, (await Post(c.B, "/Home/SendEmoji", ("messid", message), ("emj", "Smile"))).GetProperty("userId").GetString());
        var emoji = (await Post(c.A, "/Home/GetEmoji", ("originalUserId", c.AId), ("selectedUserId", c.BId))).GetProperty("data").EnumerateArray().Single();
        Assert.Equal(("Smile", c.BId, false, message), (emoji.GetProperty("emoji").GetString(), emoji.GetProperty("userId").GetString(), emoji.GetProperty("isSender").GetBoolean(), emoji.GetProperty("messageAccessId").GetInt32().ToString()));

        // Sending a different emoji replaces B's reaction, so the report lists one row.
        await Post(c.B, "/Home/SendEmoji", ("messid", message), ("emj", "Joy"));
        var report = (await Post(c.A, "/Home/ReactionReport", ("messageAccessId", message))).EnumerateArray().Single();
        Assert.Equal(("Joy", $"Ben {c.Name}"), (report.GetProperty("emjName").GetString(), report.GetProperty("fullName").GetString()));
        // Sending the same emoji again removes the reaction, and both the report and GetEmoji
        // become empty.
        await Post(c.B, "/Home/SendEmoji", ("messid", message), ("emj", "Joy"));
        Assert.Empty((await Post(c.A, "/Home/ReactionReport", ("messageAccessId", message))).EnumerateArray());
        Assert.Empty((await Post(c.B, "/Home/GetEmoji", ("originalUserId", c.BId), ("selectedUserId", c.AId))).GetProperty("data").EnumerateArray());

        await Post(c.B, "/Home/SendEmoji", ("messid", (await Send(c.A, c.Group, "group post")).ToString()), ("emj", "Fire"));
        // A's reaction list for the group chat shows B's reaction on A's post with isSender false.
        Assert.False((await Post(c.A, "/Home/GetEmoji", ("originalUserId", c.AId), ("selectedUserId", c.Group))).GetProperty("data").EnumerateArray().Single().GetProperty("isSender").GetBoolean());
        // The setup admin is not in the group, so it gets no reactions for it.
        Assert.Empty((await Post(c.A, "/Home/GetEmoji", ("originalUserId", Messenger.Data.Seeding.DataSeeder.SetupAdminId), ("selectedUserId", c.Group))).GetProperty("data").EnumerateArray());
    }

    [Fact]
    public async Task MessagesAccountsAndGroupMembersAreFound()
    {
        var c = await TwoUsersAndAGroup(app);
        await Send(c.A, c.BId, "needle " + c.Name);
        await Send(c.A, c.Group, "group needle " + c.Name);
        var found = await Post(c.A, "/Home/GetSearchContent", ("searchKey", "needle " + c.Name));
        // Search hits are found in both the private chat and the group, told apart by isGroup,
        // with ids lowercased to match.
        Assert.Contains(found.EnumerateArray(), r => r.GetProperty("userId").GetString().ToLower() == c.BId && r.GetProperty("contactName").GetString() == $"Ben {c.Name}" && !r.GetProperty("isGroup").GetBoolean());
        Assert.Contains(found.EnumerateArray(), r => r.GetProperty("userId").GetString().ToLower() == c.Group && r.GetProperty("contactName").GetString() == "Team " + c.Name && r.GetProperty("isGroup").GetBoolean());

        var accounts = (await Post(c.A, "/Home/GetAccounts", ("searchKey", c.Name))).EnumerateArray().Select(r => (r.GetProperty("userId").GetString().ToLower(), r.GetProperty("companyTitle").GetString())).ToList();
        // GetAccounts returns both users and the group, and for the group the companyTitle field
        // holds its GroupBIO.
        Assert.Equal(new[] { (c.AId, "Co " + c.Name), (c.BId, "Co " + c.Name), (c.Group, "bio") }.OrderBy(r => r), accounts.OrderBy(r => r));
        // The admin sees only the two users, because it is not a member of the group.
        Assert.Equal(2, (await Post(await app.SignIn(), "/Home/GetAccounts", ("searchKey", c.Name))).GetArrayLength());

        var members = await Post(c.B, "/Home/GroupUsers", ("groupId", c.Group));
        Assert.Equal(new[] { $"Ann {c.Name}", $"Ben {c.Name}" }, members.EnumerateArray().Select(r => r.GetProperty("name").GetString()).Order());
        // Users without a picture get the default thumbnail path.
        Assert.All(members.EnumerateArray(), r => Assert.Equal("/ProfilePics/thumbnails/user-profile.png", r.GetProperty("profilePic").GetString()));
        Assert.Empty((await Post(await app.SignIn(), "/Home/GroupUsers", ("groupId", c.Group))).EnumerateArray());
    }

    [Fact]
    public async Task SurveysAreMadeAnsweredOnceCountedAndEdited()
    {
        var c = await TwoUsersAndAGroup(app);
        (string, string)[] survey = [("Title", "Lunch"), ("Question", "Where?"), ("Answer1", "Here"), ("Answer2", "There"), ("CountOfAnswer", "2"), ("ShowResultToUser", "true"), ("IsActive", "true"), ("ToGroups", c.Group)];
        // Id "0" creates a survey; the reply holds its new id.
        var id = (await Post(c.A, "/Home/AddEditSurvay", [("Id", "0"), .. survey])).GetProperty("id").GetInt32();
        Assert.Contains((await Post(c.A, "/Home/GetUserSurvay")).EnumerateArray(), r => r.GetProperty("id").GetInt32() == id);

        var inChat = await Post(c.B, "/Home/GetSurvey", ("selectedContact", c.Group));
        Assert.False(inChat.GetProperty("survey").EnumerateArray().Single().GetProperty("isDone").GetBoolean());
        // B's first answer, choice 2, is sent from a mobile sign-in; the cookie client's later
        // choice 1 is ignored, because each user answers once.
        await Post((await app.MobileSignIn(c.BEmail)).Client, "/Home/SetSurveyResult", ("surveyId", id.ToString()), ("choiceIndex", "2"));
        await Post(c.B, "/Home/SetSurveyResult", ("surveyId", id.ToString()), ("choiceIndex", "1"));
        inChat = await Post(c.B, "/Home/GetSurvey", ("selectedContact", c.Group));
        var mine = inChat.GetProperty("survey")[0];
        Assert.Equal((id, true, 2), (mine.GetProperty("id").GetInt32(), mine.GetProperty("isDone").GetBoolean(), mine.GetProperty("answerIndex").GetInt32()));
        var counts = inChat.GetProperty("surveyResult")[0];
        // One answer for choice 2 gives counts of 0 for the first choice, 1 for the second, and 1
        // in all.
        Assert.Equal((0, 1, 1), (counts.GetProperty("firstRes").GetInt32(), counts.GetProperty("secondRes").GetInt32(), counts.GetProperty("countAll").GetInt32()));

        var result = await Post(c.A, "/Home/SurveyUserReslt", ("surveyId", id.ToString()));
        Assert.Equal("Where?", result.GetProperty("survey").GetProperty("question").GetString());
        var answer = result.GetProperty("surveyResults").EnumerateArray().Single();
        Assert.Equal(("There", $"Ben {c.Name}"), (answer.GetProperty("answer").GetString(), answer.GetProperty("fullName").GetString()));

        // The creator resends the form with only the Question replaced.
        await Post(c.A, "/Home/AddEditSurvay", [("Id", id.ToString()), .. survey.Select(f => f.Item1 == "Question" ? (f.Item1, "Where now?") : f)]);
        // B resubmits the old question for A's survey, and the question stays "Where now?", so
        // only the creator can edit it.
        await Post(c.B, "/Home/AddEditSurvay", [("Id", id.ToString()), .. survey]);
        Assert.Equal("Where now?", (await Post(c.B, "/Home/GetSurvey", ("selectedContact", c.Group))).GetProperty("survey")[0].GetProperty("question").GetString());
        // The admin is outside the group and gets no surveys for it.
        Assert.Empty((await Post(await app.SignIn(), "/Home/GetSurvey", ("selectedContact", c.Group))).GetProperty("survey").EnumerateArray());
    }
}
