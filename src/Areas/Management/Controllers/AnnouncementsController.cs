/*
 * Lets administrators create, list, report on and delete announcements. Create keeps at most one
 * uploaded media file under the web root's announcement folder and wraps the message body in a
 * matching HTML fragment from getFileHtmlTag. It then saves the announcement, resolves recipients
 * from the chosen departments and individual users, and writes one AnnouncementUser row per
 * recipient, running the announcement scheduler after each. LoadSelectData fills the department
 * and user pickers for both the blank form and a failed post. Listing and the seen-date report run
 * raw SQL through the context's SelectQuery helper.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Messenger.Data.Seeding;
using Messenger.Hubs;
using Messenger.Models;
using Messenger.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Areas.Management.Controllers
{
    [Authorize(Roles = ("Administrator"))]
    [Area("Management")]
    public class AnnouncementsController : Controller
    {
        private readonly MessengerContext _context;
        private readonly IHostingEnvironment _hostingEnvironment;
        /// <summary>
        /// Passed to a new SchaduleAnnouncement each time a recipient row is added.
        /// </summary>
        private readonly IServiceScopeFactory _serviceProvider;

        public AnnouncementsController(MessengerContext context, IHostingEnvironment hostingEnvironment, IServiceScopeFactory serviceProvider)
        {
            _context = context;
            _hostingEnvironment = hostingEnvironment;
            _serviceProvider = serviceProvider;
        }
        //get
        public async Task<IActionResult> SeenDateReport(int id)
        {
            // Returns one row per recipient of announcement id: the seen flag, the seen date, and
            // the recipient's first and last names joined by a space.
            var list = await _context.AnnouncementUsers
                .SelectQuery("select au.SeenDate,IsSeen,u.firstname +' ' +u.lastname FullName  from AnnouncementUser au with(nolock) join aspnetusers u with(nolock) on au.touserid=u.id where AnnouncementId = @id", new { id }, CommandType.Text);
            return View(list);
        }
        public async Task<IActionResult> Index()
        {
            var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            // The stored procedure receives the current user's id as @uid.
            var list = await _context.Announcements
                .SelectQuery("exec sp_getAnnouncement @uid", new { uid = userId }, CommandType.Text);
            return View(list);
        }
        public async Task<IActionResult> CreateAsync()
        {

            // Passing null lists means nothing is preselected on a blank form.
            await LoadSelectData(null,null);
            return View();
        }

        //post
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Create([Bind("Title,MessegeBody,ShowDate,DurationInSecond,Id,CreatedDate")] Announcement announcement,List<string> DepartmentId,List<string> users,IFormFile SendImage, IFormFile SendAudio, IFormFile SendVideo)
        {
            // When validation fails nothing is written, and the form is rebuilt with the posted
            // department and user selections.
            if (ModelState.IsValid)
            {
                string rootFolder = Path.Combine(_hostingEnvironment.WebRootPath, "announcement");
                string sendFileName = "";
                // Only one upload is kept, chosen in the order image, audio, video. For example,
                // posting both an image and a video saves just the image. sendFileName stays empty
                // when no upload has content.
                if (SendImage != null && SendImage.Length > 0)
                {
                    sendFileName = FileService.GetFiles(new List<IFormFile> { SendImage }, rootFolder);
                }
                else if (SendAudio != null && SendAudio.Length > 0)
                {
                    sendFileName = FileService.GetFiles(new List<IFormFile> { SendAudio }, rootFolder);

                }
                else if (SendVideo != null && SendVideo.Length > 0)
                {
                    sendFileName = FileService.GetFiles(new List<IFormFile> { SendVideo }, rootFolder);
                }
                announcement.IsFile = false;
                if (!string.IsNullOrEmpty(sendFileName))
                {
                    // getFileHtmlTag checks the uploads in the same order, so the tag type matches
                    // the file that was saved. Its {htmltext} placeholder is then filled with the
                    // body, or with nothing when the body is empty.
                    string htmlTag = getFileHtmlTag("/announcement/" + sendFileName, SendImage, SendAudio, SendVideo);
                    if (!string.IsNullOrEmpty(announcement.MessegeBody))
                    {
                        announcement.MessegeBody = htmlTag.Replace("{htmltext}", announcement.MessegeBody);
                    }
                    else
                    {
                        announcement.MessegeBody = htmlTag.Replace("{htmltext}", "");

                    }
                    announcement.IsFile = true;
                }

                announcement.IsDeleted = false;
                // The sender is always the seeded setup administrator, not the signed-in user.
                announcement.UserId = DataSeeder.SetupAdminId;
                _context.Add(announcement);
                // Saved before any recipients are added so that announcement.Id holds the
                // generated key their rows refer to.
                await _context.SaveChangesAsync();
                List<string> userLst=null;
                if (!(DepartmentId is null) && DepartmentId.Count > 0)
                {
                    // int.Parse throws on a non-numeric department id. Users with no department
                    // are compared as department 0.
                    List<int> deps =DepartmentId.Select(r=> int.Parse(r)).ToList();

                    userLst = await _context.Users.Where(r=>deps.Contains(r.DepartmentId??0)).Select(r => r.Id).ToListAsync();
                }
                if (!(users is null) && users.Count > 0)
                {
                    if (userLst is not null)
                    {
                        // Union drops duplicates: department users [a,b] plus picked users [b,c]
                        // give [a,b,c]. When no department was chosen, the picked list is used as
                        // it is.
                        userLst = userLst.Union(users).ToList();
                    }
                    else
                    {
                        userLst = users;
                    }
                }
                // With no recipients the announcement is still saved, just without
                // AnnouncementUser rows.
                if (userLst != null && userLst.Count > 0)
                {
                    foreach (var item in userLst)
                    {
                        var annUser = new AnnouncementUser()
                        {
                            AnnouncementId = announcement.Id,
                            ToUserId = item,
                            UserId = announcement.UserId,
                        };
                        _context.Add(annUser);
                        // Each row is saved on its own before the scheduler runs. The scheduler is
                        // therefore invoked once per recipient, and each run blocks until it
                        // completes.
                        await _context.SaveChangesAsync();

                        var shedule = new SchaduleAnnouncement(_context, _serviceProvider, "");
                        shedule.ScheduleNextJobAsync().Wait();

                    }
                }

                return RedirectToAction(nameof(Index));
            }

            await LoadSelectData(DepartmentId, users);
            return View(announcement); 
        }
        /// <summary>
        /// Builds the HTML fragment for the stored file. The first non-empty upload among image,
        /// audio and video decides whether an img, audio or video element points at fileName. The
        /// {htmltext} placeholder is left for the caller to fill, and with no upload the result is
        /// only that placeholder.
        /// </summary>
        private string getFileHtmlTag(string fileName,IFormFile sendImage, IFormFile sendAudio, IFormFile sendVideo)
        {
            if (sendImage != null && sendImage.Length > 0)
            {
                return "<div ><div ><img src=\"{filepath}\" /></div><div class=\"pt-1 px-1 pb-1 novhvw\"></div>{htmltext}</div>".Replace("{filepath}", fileName);
            }
            if (sendAudio != null && sendAudio.Length > 0)
            {
                return "<div ><div ><audio controls src=\"{filepath}\"></audio></div><div class=\"pt-1 px-1 pb-1 novhvw\"></div>{htmltext}</div>".Replace("{filepath}", fileName);
            }
            if (sendVideo != null && sendVideo.Length > 0)
            {
                return "<div><div ><video controls src=\"{filepath}\"></video></div>{htmltext}</div>".Replace("{filepath}", fileName);
            }
            return "{htmltext}";
        }
        /// <summary>
        /// Fills ViewBag.Departments (Id and Title) and ViewBag.Users (id mapped to "First Last"),
        /// marking the values in the given lists as selected. Null lists select nothing.
        /// </summary>
        public async Task LoadSelectData(List<string> DepartmentId, List<string> users) {


            var deps = await _context.Departments.GetAll();
            ViewBag.Departments = new SelectList(deps, "Id", "Title", DepartmentId);

            var userItems = await _context.Users.Select(r => new KeyValuePair<string, string>(r.Id, r.FirstName + " " + r.LastName)).ToListAsync();
            ViewBag.Users = new SelectList(userItems, "Key", "Value", users);

        }


        public async Task<IActionResult> Delete(int? id)
        {
            // A missing id or a null entity set returns 404 before any lookup is made.
            if (id == null || _context.Announcements == null)
            {
                return NotFound();
            }

            var announcement = await _context.Announcements.Get(id.Value);
            if (announcement == null)
            {
                return NotFound();
            }

            return View(announcement);
        }
        
        /// <summary>
        /// ActionName maps this POST to Delete, so it shares that route with the confirmation page.
        /// </summary>
        [HttpPost, ActionName("Delete")]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> DeleteConfirmed(int id)
        {
            if (_context.Announcements == null)
            {
                return Problem("Entity set 'MessengerContext.Announcement'  is null.");
            }
            var announcement = await _context.Announcements.Get(id);
            if (announcement != null)
            {
                // An id that no longer exists is not an error: nothing is removed and the user is
                // still sent back to Index.
                await _context.Announcements.Remove(announcement);
            }
            
            await _context.SaveChangesAsync();
            return RedirectToAction(nameof(Index));
        }
    }
}
