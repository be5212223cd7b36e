/*
 * Drives the Management dashboard, lookup, group and user screens as the setup admin, and checks
 * redirects, rendered HTML and database rows. Post and Redirected are the shared steps: a page is
 * fetched for its antiforgery token, the fields are posted as multipart, and a save counts only as
 * a 302 to the expected list. Files the app writes under the web root (profile pictures, group
 * icons and their thumbnails) are removed in finally blocks, and each uploaded import sheet is
 * deleted after posting. Guid-based tags keep each test's rows apart on the shared database.
 */
using System.Net;
using System.Text.RegularExpressions;
using ClosedXML.Excel;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Messenger.Tests;

/// <summary>The Management area's dashboard, lookup tables, groups and users, as the setup admin uses them in the browser.</summary>
[Collection("app")]
public class ManagementLookupAndUserTests(AppFixture app)
{
    /// <summary>
    /// Resolved from the host's services on every use, and used to build the paths of files the app
    /// writes.
    /// </summary>
    string WebRoot => app.Services.GetRequiredService<IWebHostEnvironment>().WebRootPath;

    /// <summary>Opens the form page (which must render), then posts the fields with its antiforgery token as multipart.</summary>
    static async Task<HttpResponseMessage> Post(HttpClient client, string page, string url, string[][] fields, (string Name, string File, byte[] Bytes)? file = null)
    {
        // GetStringAsync throws on a non-success status, so a form page that fails to render stops
        // the test before anything is posted.
        var form = new MultipartFormDataContent { { new StringContent(AppFixture.Token(await client.GetStringAsync(page))), "__RequestVerificationToken" } };
        // Each field is a [name, value] pair, and a repeated name such as GroupUserIds sends
        // several values.
        foreach (var f in fields) form.Add(new StringContent(f[1]), f[0]);
        // The pattern deconstructs the optional file only when one is given, adding it under its
        // form name and file name.
        if (file is var (name, fileName, bytes)) form.Add(new ByteArrayContent(bytes), name, fileName);
        return await client.PostAsync(url, form);
    }

    static void Redirected(HttpResponseMessage response, string to)
    {
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // The Location header is compared as its original relative text, for example
        // "/Management/Groups".
        Assert.Equal(to, response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task DashboardCountsUsersByRoleWorkLocationAndLastLocation()
    {
        var place = "Site " + Guid.NewGuid().ToString("N")[..8];
        // The work location is inserted directly, and scope_identity cast to int returns its new
        // id.
        var workLocation = (int)await app.Scalar("insert into WorkLocation (Title, IsDeleted) values (@place, 0); select cast(scope_identity() as int)", new { place });
        var email = $"dash-{Guid.NewGuid():N}@mail.example";
        var id = await app.CreateUser(email, "Guard", "One", role: "Guards");
        await app.Scalar("update AspNetUsers set WorkLocationId = @workLocation where Id = @id", new { workLocation, id });
        // The user reports a position in Tehran from the chat.
        var user = await app.SignIn(email);
        // The position lies in Tehran, so this user's last country is expected to be Iran.
        await user.PostAsync("/Home/SaveAddress", new FormUrlEncodedContent(new Dictionary<string, string> { ["Latitude"] = "35.6892", ["Longitude"] = "51.389", ["Address"] = "t" }));
        // Another user's position is newer.
        var other = $"dash-{Guid.NewGuid():N}@mail.example";
        await app.CreateUser(other, "Other", "One");
        // A second user posts a newer position in Moscow, which gives the Russia row.
        await (await app.SignIn(other)).PostAsync("/Home/SaveAddress", new FormUrlEncodedContent(new Dictionary<string, string> { ["Latitude"] = "55.75", ["Longitude"] = "37.61", ["Address"] = "m" }));

        var html = await (await app.SignIn()).GetStringAsync("/Management/Admin/Index");
        // The expected Guards count is read from the same tables, because other tests also create
        // Guards.
        var guards = await app.Scalar("select count(*) from AspNetUserRoles ur join AspNetRoles r on r.Id = ur.RoleId where r.Name = 'Guards'");
        Assert.Contains($"<td>Guards</td><td>{guards}</td>", html);
        // The place title is unique and only this user works there, so its count must be 1.
        Assert.Contains($"<td>{place}</td><td>1</td>", html);
        // Each user counts with the newest of their own positions (all the tests' Iranian ones lie near 35.7, 51.4).
        var iran = await app.Scalar("select count(*) from AspNetUsers u where (select top 1 Latitude from LogAddress where UserId = u.Id order by Id desc) between 35 and 36");
        Assert.Contains($"<td>Iran</td><td>{iran}</td>", html);
        Assert.Contains($"<td>{email}</td><td>Iran</td>", html);
        Assert.Contains($"<td>{other}</td><td>Russia</td>", html);
    }

    [Fact]
    public async Task LookupScreensAddEditAndDeleteTitles()
    {
        var admin = await app.SignIn();
        // All five lookup screens share one layout; the screen name is the table name plus "s",
        // except Company, which becomes Companies.
        foreach (var table in new[] { "Company", "Building", "Department", "GenderTitle", "RelationShip" })
        {
            var screen = "/Management/" + (table == "Company" ? "Companies" : table + "s");
            var tag = Guid.NewGuid().ToString("N")[..8];
            // Save posts through the AddEdit form and returns the highest Id with that title;
            // isnull maps a null title to '' so that the empty-title row is found with "".
            async Task<int> Save(string id, string title)
            {
                Redirected(await Post(admin, screen + "/AddEdit/" + id, screen + "/AddEdit", [["Id", id], ["Title", title]]), screen);
                return (int)await app.Scalar($"select max(Id) from [{table}] where isnull(Title, '') = @title", new { title });
            }
            var first = await Save("0", "A " + tag);
            var second = await Save("0", "B " + tag);
            // Saving with an existing id updates that row, so the returned id must not change.
            Assert.Equal(first, await Save(first.ToString(), "A2 " + tag));
            // An empty title binds as null and is stored as a row without a title.
            var empty = await Save("0", "");
            Assert.Null(await app.Scalar($"select Title from [{table}] where Id = @empty", new { empty }));

            // A followed link (a GET) deletes nothing; the list's delete button posts with its token.
            await admin.GetAsync(screen + "/Delete/" + first);
            // A plain GET to Delete must leave IsDeleted false.
            Assert.Equal(false, await app.Scalar($"select IsDeleted from [{table}] where Id = @first", new { first }));
            foreach (var id in new[] { first, empty })
                Redirected(await Post(admin, screen, screen + "/Delete/" + id, []), screen);
            var list = await admin.GetStringAsync(screen);
            Assert.Contains($"<td>B {tag}</td>", list);
            Assert.DoesNotContain("A2 " + tag, list);
            // Both rows stay in the table, flagged IsDeleted, while B stays listed and A2 leaves
            // the list.
            Assert.Equal(2, await app.Scalar($"select count(*) from [{table}] where IsDeleted = 1 and Id in (@first, @empty)", new { first, empty }));
        }
    }

    [Fact]
    public async Task GroupWithIconAndMembersIsCreatedEditedAndDeleted()
    {
        var admin = await app.SignIn();
        var u1 = await app.CreateUser($"g1-{Guid.NewGuid():N}@mail.example", "Member", "One");
        var u2 = await app.CreateUser($"g2-{Guid.NewGuid():N}@mail.example", "Member", "Two");
        var title = "Group " + Guid.NewGuid().ToString("N")[..8];
        // The icon's file name is unique so that the finally block can remove exactly the files
        // this test wrote.
        var icon = $"icon-{Guid.NewGuid():N}.png";
        try
        {
            // The icon bytes are the app's own default profile image, posted as GroupIcon with the
            // unique name; the query on the next line shows that this name is stored.
            Redirected(await Post(admin, "/Management/Groups/AddEdit", "/Management/Groups/AddEdit",
                [["Id", "0"], ["Title", title], ["GroupBIO", "about"], ["GroupUserIds", u1], ["GroupUserIds", u2]],
                ("GroupIcon", icon, await admin.GetByteArrayAsync("/user-profile.png"))), "/Management/Groups");
            var id = (int)await app.Scalar("select Id from [Group] where Title = @title and GroupIcon = @icon", new { title, icon });
            // The thumbnail is written under ProfilePics/thumbnails with the same file name.
            Assert.True(File.Exists(Path.Combine(WebRoot, "ProfilePics", "thumbnails", icon)));
            Assert.Contains($"src=\"/ProfilePics/thumbnails/{icon}\"", await admin.GetStringAsync("/Management/Groups"));
            // Only member rows that are not flagged deleted count.
            var members = "select count(*) from GroupUser where GroupId = @id and IsDeleted = 0";
            Assert.Equal(2, await app.Scalar(members, new { id }));

            var edit = await admin.GetStringAsync($"/Management/Groups/AddEdit/{id}");
            // The edit page must show existing members as selected options.
            Assert.Contains($"<option selected=\"selected\" value=\"{u1}\">", edit);
            // The edit keeps only u2 and sends no icon, so the stored icon must stay as it was.
            Redirected(await Post(admin, $"/Management/Groups/AddEdit/{id}", $"/Management/Groups/AddEdit/{id}",
                [["Id", id.ToString()], ["Title", title + " 2"], ["GroupBIO", "new"], ["GroupUserIds", u2]]), "/Management/Groups");
            Assert.Equal(u2, await app.Scalar("select GroupUserId from GroupUser where GroupId = @id and IsDeleted = 0", new { id }));
            Assert.Equal(icon, await app.Scalar("select GroupIcon from [Group] where Id = @id and Title = @t", new { id, t = title + " 2" }));
            // With no member selected the post still saves, and the last member leaves.
            Redirected(await Post(admin, $"/Management/Groups/AddEdit/{id}", $"/Management/Groups/AddEdit/{id}",
                [["Id", id.ToString()], ["Title", title + " 2"]]), "/Management/Groups");
            // After the post with no member selected, no active member row remains.
            Assert.Equal(0, await app.Scalar(members, new { id }));

            // The delete posts with the list page's token, after which the title leaves the list.
            Redirected(await Post(admin, "/Management/Groups", $"/Management/Groups/Delete/{id}", []), "/Management/Groups");
            Assert.DoesNotContain(title, await admin.GetStringAsync("/Management/Groups"));
        }
        finally
        {
            // Runs even when an assertion fails; File.Delete does nothing when a file is absent.
            File.Delete(Path.Combine(WebRoot, "ProfilePics", icon));
            File.Delete(Path.Combine(WebRoot, "ProfilePics", "thumbnails", icon));
        }
    }

    [Fact]
    public async Task UserIsAddedWithFamilyEditedFilteredMappedAndDeletedAndTwoAreImported()
    {
        var admin = await app.SignIn();
        var tag = Guid.NewGuid().ToString("N")[..8];
        const string form = "/Management/Users/AddEdit", list = "/Management/Users";
        // The company is created through its own screen so the users below can belong to it.
        Redirected(await Post(admin, "/Management/Companies/AddEdit", "/Management/Companies/AddEdit", [["Id", "0"], ["Title", "Co " + tag]]), "/Management/Companies");
        var companyId = (int)await app.Scalar("select Id from Company where Title = @t", new { t = "Co " + tag });
        var company = companyId.ToString();
        var email = $"u-{tag}@mail.example";
        // Stored picture names are collected so that the finally block can remove their files.
        var pictures = new List<string>();
        try
        {
            Redirected(await Post(admin, form, form,
                [["SystemRoleId", "Guards"], ["Password", "guard-pass"], ["Email", email], ["PhoneNumber", "0911000"], ["PersonnelNo", "P" + tag],
                 ["FirstName", "First" + tag], ["LastName", "Last"], ["CompanyId", company], ["OrderIdInChatList", "1000"], ["IsActive", "true"]],
                ("ProfilePicFile", "me.png", await admin.GetByteArrayAsync("/user-profile.png"))), list);
            var id = (string)await app.Scalar("select Id from AspNetUsers where Email = @email", new { email });
            // ProfilePic holds the file name, and its thumbnail must exist under
            // ProfilePics/thumbnails.
            var picture = (string)await app.Scalar("select ProfilePic from AspNetUsers where Id = @id", new { id });
            pictures.Add(picture);
            Assert.True(File.Exists(Path.Combine(WebRoot, "ProfilePics", "thumbnails", picture)));

            // A family member takes the company of the user it is related to.
            Redirected(await Post(admin, form, form,
                [["SystemRoleId", "Family"], ["Email", $"f-{tag}@mail.example"], ["PhoneNumber", "0911001"], ["FirstName", "Kin" + tag],
                 ["CompanyId", "0"], ["RelatedToId", id], ["RelationShipId", "1"], ["OrderIdInChatList", "5"]]), list);
            // The family member was posted with CompanyId 0 and RelationShipId 1, yet is stored
            // with the related user's company.
            Assert.Equal(companyId, await app.Scalar("select CompanyId from AspNetUsers where RelatedToId = @id and RelationShip = 1", new { id }));

            // The edit page addresses the user through the userid query value.
            var edit = $"{form}?userid={id}";
            Assert.Contains($"value=\"First{tag}\"", await admin.GetStringAsync(edit));
            Redirected(await Post(admin, edit, form,
                [["UserId", id], ["SystemRoleId", "Guards"], ["PhoneNumber", "0911000"], ["AnotherPhoneNumber", "0911999"], ["PersonnelNo", "P" + tag],
                 ["FirstName", "Edited" + tag], ["LastName", "Last"], ["CompanyId", company], ["OrderIdInChatList", "1000"], ["IsActive", "true"]]), list);
            // The second number is appended with a comma: "0911000" and "0911999" give
            // "0911000,0911999".
            Assert.Equal("0911000,0911999", await app.Scalar("select PhoneNumber from AspNetUsers where Id = @id and FirstName = @f", new { id, f = "Edited" + tag }));

            // The user reports a position in Moscow; the list filters by company, photo and last country.
            var guard = await app.SignIn(email, "guard-pass");
            await guard.PostAsync("/Home/SaveAddress", new FormUrlEncodedContent(new Dictionary<string, string> { ["Latitude"] = "55.75", ["Longitude"] = "37.61", ["Address"] = "m" }));
            // TopCount=-1 together with the name and company filters narrows the list to this
            // user.
            var filter = $"{list}?TopCount=-1&Name=Edited{tag}&CompanyId={company}";
            // With a photo and LastCountryId 2 the row is listed as Russia; HasPhoto=false or
            // LastCountryId 1 must leave it out.
            var found = await admin.GetStringAsync(filter + "&HasPhoto=true&LastCountryId=2");
            var row = $"<td>Edited{tag} Last</td>";
            Assert.Contains(row, found);
            Assert.Contains("<td>Russia</td>", found);
            Assert.DoesNotContain(row, await admin.GetStringAsync(filter + "&HasPhoto=false"));
            Assert.DoesNotContain(row, await admin.GetStringAsync(filter + "&LastCountryId=1"));

            // The QR page embeds a base64 PNG. HtmlDecode undoes entity encoding, and bytes 1 to 3
            // of any PNG file read "PNG".
            var qr = Regex.Match(found, "href=\"(/Management/Users/CreateQRCode\\?QRCode=[^\"]+)\"").Groups[1].Value;
            var png = Regex.Match(await admin.GetStringAsync(qr), "data:image/png;base64,([^\"]+)").Groups[1].Value;
            Assert.Equal("PNG", System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(WebUtility.HtmlDecode(png)), 1, 3));
            var map = Regex.Match(found, "href=\"(/Management/Users/ShowOnMap\\?[^\"]+)\"").Groups[1].Value;
            Assert.Contains("lat=55.75", map);
            // Each href is HTML-decoded before it is followed. The chain runs from the list link
            // to the map page, then to its script, which must build an ol.Map.
            var mapScript = Regex.Match(await admin.GetStringAsync(WebUtility.HtmlDecode(map)), "src=\"(/JavaScript/Map\\?[^\"]+)\"").Groups[1].Value;
            Assert.Contains("Latitude=55.75", mapScript);
            Assert.Contains("ol.Map", await admin.GetStringAsync(WebUtility.HtmlDecode(mapScript)));

            // A later position without a fix (latitude 0) and a plain street address leaves the country unknown.
            await guard.PostAsync("/Home/SaveAddress", new FormUrlEncodedContent(new Dictionary<string, string> { ["Latitude"] = "0", ["Longitude"] = "0", ["Address"] = "Main Street 5, Tehran" }));
            // The newest position has latitude 0 and a street address, so the last country shows
            // as UnKnown.
            Assert.Contains("<td>UnKnown</td>", await admin.GetStringAsync(filter));

            await admin.GetAsync($"{list}/Delete/{id}");
            // A GET to Delete leaves the user unflagged; only the POST with a token deletes.
            Assert.Equal(false, await app.Scalar("select IsDeleted from AspNetUsers where Id = @id", new { id }));
            // The delete posts with the filter page's token, after which the user leaves the
            // name-filtered list.
            Redirected(await Post(admin, filter, $"{list}/Delete/{id}", []), list);
            Assert.DoesNotContain(row, await admin.GetStringAsync($"{list}?TopCount=-1&Name=Edited{tag}"));

            // Two rows: a user whose photo is downloaded from a URL, and a family member of row 1.
            var rows = new[]
            {
                new[] { "1", "Imp" + tag, "One", new Uri(app.BaseAddress, "/user-profile.png").ToString(), $"i1-{tag}@mail.example", "0912000", "", "I" + tag, "", "Guards", company },
                new[] { "2", "Imp" + tag, "Two", "", $"i2-{tag}@mail.example", "0912001", "", "J" + tag, "", "Family", "" },
            };
            // The callback fills padded columns 21 and 22 of row 2 with "1" and "2"; the asserts
            // expect row 2 to be related to row 1's user with RelationShip 2, in row 1's company.
            var imported = await Import(admin, rows, row => { if (row[0] == "2") { row[21] = "1"; row[22] = "2"; } });
            // A successful import page must carry no "failed" text in any casing.
            Assert.DoesNotContain("failed", imported, StringComparison.OrdinalIgnoreCase);
            var parent = (string)await app.Scalar("select Id from AspNetUsers where Email = @e and CompanyId = @companyId", new { e = $"i1-{tag}@mail.example", companyId });
            picture = (string)await app.Scalar("select ProfilePic from AspNetUsers where Id = @parent", new { parent });
            pictures.Add(picture);
            // Row 1's photo is downloaded from the app's own URL and stored with a thumbnail.
            Assert.True(File.Exists(Path.Combine(WebRoot, "ProfilePics", "thumbnails", picture)));
            Assert.Equal(parent, await app.Scalar("select RelatedToId from AspNetUsers where Email = @e and CompanyId = @companyId and RelationShip = 2", new { e = $"i2-{tag}@mail.example", companyId }));
            // Both imported users share the first name, and each must get one role.
            Assert.Equal(2, await app.Scalar("select count(*) from AspNetUserRoles ur join AspNetUsers u on u.Id = ur.UserId where u.FirstName = @f", new { f = "Imp" + tag }));
        }
        finally
        {
            // Null names are skipped because Path.Combine throws on null.
            foreach (var p in pictures.Where(p => p != null))
            {
                File.Delete(Path.Combine(WebRoot, "ProfilePics", p));
                File.Delete(Path.Combine(WebRoot, "ProfilePics", "thumbnails", p));
            }
        }
    }

    [Fact]
    public async Task UserRulesRefuseFamilyWithoutRelationAndImportWithABadRow()
    {
        var admin = await app.SignIn();
        var tag = Guid.NewGuid().ToString("N")[..8];
        // A Family user with no related user or relationship is refused: the form renders again
        // with 200 instead of redirecting.
        var page = await Post(admin, "/Management/Users/AddEdit", "/Management/Users/AddEdit",
            [["SystemRoleId", "Family"], ["Email", $"nf-{tag}@mail.example"], ["PhoneNumber", "0913000"], ["CompanyId", "0"], ["OrderIdInChatList", "1000"]]);
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("Related To is required!", html);
        Assert.Contains("RelationShip is required!", html);

        // A row without an e-mail fails the whole file: the valid row is not saved either.
        var imported = await Import(admin, [
            ["1", "Ok" + tag, "Row", "", $"ok-{tag}@mail.example", "0913001", "", "O" + tag, "", "Guards", "1"],
            ["2", "Bad" + tag, "Row", "", "", "0913002", "", "B" + tag, "", "Guards", "1"]]);
        // One row without an e-mail fails the whole file, so the valid row's user is not created
        // either.
        Assert.Contains("Import Failed", imported);
        Assert.Contains("Email is required.", imported);
        Assert.Equal(0, await app.Scalar("select count(*) from AspNetUsers where Email = @e", new { e = $"ok-{tag}@mail.example" }));
    }

    /// <summary>Builds the 33-column sheet (the first 11 columns from each row) and posts it to the import screen.</summary>
    async Task<string> Import(HttpClient admin, string[][] rows, Action<string[]> more = null)
    {
        using var book = new XLWorkbook();
        var sheet = book.AddWorksheet("Users");
        // Row 1 holds 33 header cells, and data rows start at row 2.
        for (var c = 0; c < 33; c++) sheet.Cell(1, c + 1).Value = "Column" + c;
        for (var r = 0; r < rows.Length; r++)
        {
            // Each row is padded with empty strings to 33 cells; an 11-value row gets 22 blanks.
            var row = rows[r].Concat(Enumerable.Repeat("", 33 - rows[r].Length)).ToArray();
            // The callback sees the padded row, so it can fill columns past the given values
            // before the cells are written.
            more?.Invoke(row);
            for (var c = 0; c < 33; c++) sheet.Cell(r + 2, c + 1).Value = row[c];
        }
        using var stream = new MemoryStream();
        book.SaveAs(stream);
        var name = $"import-{Guid.NewGuid():N}.xlsx";
        // The workbook is saved to memory and posted as ExcelFile, with a token from the import
        // page.
        var response = await Post(admin, "/Management/Users/Import", "/Management/Users/Import", [], ("ExcelFile", name, stream.ToArray()));
        // The sheet is deleted from the uploads folder by its posted name before the status is
        // checked, so it is removed even when the import fails.
        File.Delete(Path.Combine(app.Services.GetRequiredService<IWebHostEnvironment>().ContentRootPath, "uploads", name));
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The page HTML is returned so that callers can look for the import's success or failure
        // text.
        return await response.Content.ReadAsStringAsync();
    }
}
