/*
 * Lets administrators of the Management area list groups, create or edit a group with its icon and
 * members, and delete a group. The GET AddEdit fills the form with the group's current member ids
 * and a list of selectable users. The POST AddEdit builds or updates the Group from the posted
 * form, saves it through MessengerContext, then brings the GroupUsers rows in line with the posted
 * member ids. The user list is not posted back, so the POST rebuilds it whenever it redisplays the
 * form.
 */
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Messenger.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Newtonsoft.Json;
using System.Data;

namespace Messenger.Areas.Management.Controllers
{
    [Area("Management")]
    [Authorize(Roles = "Administrator")]
    public class GroupsController : Controller
    {
        private MessengerContext _messengerContext;
        private readonly IHostingEnvironment _hostingEnvironment;
        public GroupsController(MessengerContext messengerContext, IHostingEnvironment hostingEnvironment)
        {
            _messengerContext = messengerContext;
            _hostingEnvironment = hostingEnvironment;
        }
        public async Task<IActionResult> Index()
        {
            return View((await _messengerContext.Groups.GetAll()));
        }
        public async Task<IActionResult> AddEdit(int? id)
        {
            // A null, zero or negative id yields a new empty Group, so the same view serves both
            // create and edit.
            var Group = (id != null && id > 0) ? (await _messengerContext.Groups.Get(id ?? 0)) : new Group();
            if (id != null && id > 0)
            {
                var currentMembers = await _messengerContext.GroupUsers.SelectQuery("select * from groupuser where groupid=@groupId and isdeleted=0",
                    new { groupId = id },
                    commandType: CommandType.Text);
                // Member ids are lower-cased, and a null GroupUserId becomes an empty string.
                Group.GroupUserIds = currentMembers.Select(r => (r.GroupUserId ?? "").ToLower()).ToList();
            }
            // Only active users that are not deleted are offered. Each option has the user Id as
            // its value and shows "First Last-PersonnelNo", e.g. "Ann Lee-1042".
            Group.Users = new SelectList(await (from r in _messengerContext.Users where r.IsDeleted == false && r.IsActive == true select new MessengerUser { Id = r.Id, UserName = r.FirstName + " " + r.LastName + "-" + r.PersonnelNo }).ToListAsync(), "Id", "UserName");

            return View(Group);
        }
        [HttpPost]
        public async Task<IActionResult> AddEdit(int Id, Group DataInput)
        {
            // Uploaded files are read straight from the request form, not from model binding.
            var files = HttpContext.Request.Form.Files;
            Group? Group;
            // On edit, only Title and GroupBIO are copied from the input, and every other stored
            // field keeps its value. A new group gets a fresh Guid.
            if (Id > 0)
            {
                Group = await _messengerContext.Groups.Get(Id);
                Group.Title = DataInput.Title;
                Group.GroupBIO = DataInput.GroupBIO;
            }
            else Group = new Group()
            {
                Title = DataInput.Title,
                GroupBIO = DataInput.GroupBIO,
                GroupUniqueeId = Guid.NewGuid()
            };

            // When validation fails, the Group built above goes back to the view, not DataInput.
            if (ModelState.IsValid)
            {
                if (files != null && files.Count > 0)
                {
                    string wwwRootPath = Path.Combine(_hostingEnvironment.WebRootPath, "ProfilePics");
                    #region save image in wwwroot directory
                    // GroupIcon changes only when files are uploaded, so an edit without an upload
                    // keeps the old icon.
                    Group.GroupIcon = FileService.GetFiles(files.ToList(), wwwRootPath, false);
                    #endregion
                }
                if (Id > 0)
                {
                    Group.DateEdited = DateTime.Now;
                    var Updated = await _messengerContext.Groups.Update(Group);
                    var currentMembers = await _messengerContext.GroupUsers.SelectQuery("select * from groupuser where groupid=@groupId and isdeleted=0",
                     new { groupId = Id },
                     commandType: CommandType.Text);

                    // Membership is matched without regard to case. With current members {a,b} and
                    // posted {b,c}, this loop inserts c and the next loop removes a.
                    foreach (var r in DataInput.GroupUserIds)
                    {
                        if (currentMembers.Select(r => r.GroupUserId.ToString().ToLower()).Contains(r.ToLower()))
                            continue;
                        var rr = await _messengerContext.GroupUsers.Insert(new GroupUser { GroupId = Id, GroupUserId = r }, false, false);
                    }
                    // This pass removes every current member missing from the posted ids.
                    foreach (var r in currentMembers)
                    {
                        if (DataInput.GroupUserIds.Select(r => r.ToLower()).Contains(r.GroupUserId.ToString().ToLower()))
                            continue;
                        var a = await _messengerContext.GroupUsers.Remove(r);
                    }
                }
                else
                {
                    // The value returned by Insert is used as the GroupId of the new member rows.
                    var Inserted = await _messengerContext.Groups.Insert(Group, false, false);
                    foreach (var r in DataInput.GroupUserIds)
                    {
                        var rr = await _messengerContext.GroupUsers.Insert(new GroupUser { GroupId = Inserted, GroupUserId = r }, false, false);
                    }
                }
                return RedirectToAction("Index", "Groups", new { area = "Management" });
            }
            else
            {
                Group.Users = new SelectList(await (from r in _messengerContext.Users where r.IsDeleted == false && r.IsActive == true select new MessengerUser { Id = r.Id, UserName = r.FirstName + " " + r.LastName + "-" + r.PersonnelNo }).ToListAsync(), "Id", "UserName");
                return View(Group);
            }
        }
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(int Id)
        {
            var group = await _messengerContext.Groups.Get(Id);

            var Removed = await _messengerContext.Groups.Remove(group);
            return RedirectToAction("Index", "Groups", new { area = "Management" });
        }
    }
}
