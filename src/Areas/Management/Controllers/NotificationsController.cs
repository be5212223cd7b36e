/*
 * Lets administrators compose notifications for chosen users and see how they were received. Index
 * fills a pick list with active users and lists the current user's notifications with total and
 * seen counts from a stored procedure. IndexPost saves at most one uploaded media file and wraps
 * the message in HTML markup for that media or for a map. It then stores the notification with its
 * recipient rows and, unless it is a window notification, pushes it through the hub.
 * MonitorNotification shows per-user seen and clicked flags for one notification, and IndexPost
 * always ends by redirecting back to Index.
 */
using Messenger.Services;
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Messenger.Data.Seeding;
using Messenger.Hubs;
using Messenger.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Transactions;

namespace Messenger.Areas.Management.Controllers
{
    /// <summary>
    /// Every action here requires the Administrator role.
    /// </summary>
    [Authorize(Roles = "Administrator")]
    [Area("Management")]



    public class NotificationsController : Controller
    {
        private readonly ILogger<LogAddressesController> _logger;
        private readonly MessengerContext _messengerContext;
        /// <summary>
        /// Supplies WebRootPath, the root folder that uploaded files are saved under.
        /// </summary>
        private readonly IHostingEnvironment _hostingEnvironment;
        public NotificationsController(ILogger<LogAddressesController> logger,
        IHostingEnvironment hostingEnvironment,
        MessengerContext messengerContext)
        {
            _logger = logger;
            _messengerContext = messengerContext;
            _hostingEnvironment = hostingEnvironment;
        }

        /// <summary>
        /// Header fields come from the notification row itself, while the user list comes from
        /// sp_NotificationAccessMonitor, called with the notification id and the current user's id.
        /// </summary>
        public async Task<IActionResult> MonitorNotification(int NotificationId)
        {
            var UserId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            dynamic parms = new { NotificationId = NotificationId, uid = UserId };
            var resultGeneral = new NotificationMonitorDto();
            var notifData = await _messengerContext.Notifications.Get(NotificationId);
            resultGeneral.Id = notifData.Id;
            resultGeneral.LinkUrl = notifData.LinkUrl;
            resultGeneral.MessageBody = notifData.MessageBody;
            // A notification with no creation date shows DateTime.MinValue instead of null.
            resultGeneral.CreatedDate = notifData.CreatedDate ?? DateTime.MinValue;
            var result = await _messengerContext.NotificationAccesses.SelectQuery("sp_NotificationAccessMonitor", parms, System.Data.CommandType.StoredProcedure);
            resultGeneral.Users = new List<NotificationMonitorUserDto>();
            foreach (var item in result)
            {
                resultGeneral.Users.Add(new NotificationMonitorUserDto
                {
                    isClicked = item.IsClicked,
                    isSeen = item.IsSeen,
                    UserId = item.ToUserId,
                    Username = item.UserName
                });
            }
            return View(resultGeneral);
        }



        /// <summary>
        /// Serves the compose form and the sent list together; dataInput may arrive empty or partly
        /// bound, so null inputs and lists are replaced before the view reads them.
        /// </summary>
        public async Task<IActionResult> Index(NotificationDto dataInput)
        {
            if (dataInput == null)
            {
                dataInput = new NotificationDto();
                dataInput.UsersIds = new List<String>();
            }
            if (dataInput.UsersIds == null)
            {
                dataInput.UsersIds = new List<string>();
            }
            // Only active, non-deleted users are offered. The option value is the user id and the
            // text is first name, last name and personnel number, e.g. Ann Lee-1234.
            dataInput.Users = new SelectList(await _messengerContext.Users.Where(r => r.IsDeleted == false && r.IsActive).Select(r => new MessengerUser
            {
                Id = r.Id,
                UserName = r.FirstName + " " + r.LastName + "-" + r.PersonnelNo
            }).ToListAsync(), "Id", "UserName");
            dynamic parms = new
            {
                uid = User.FindFirstValue(ClaimTypes.NameIdentifier)
            };
            // The procedure receives the current user's id as uid and returns one row per
            // notification with cntAll and cntSeen counts.
            var result = await _messengerContext.Notifications.SelectQuery("sp_monitorNotification", parms, System.Data.CommandType.StoredProcedure);

            dataInput.ListData = new List<NotificationDto>();
            foreach (var item in result)
            {
                dataInput.ListData.Add(new NotificationDto
                {
                    MessageBody = item.MessageBody,
                    LinkUrl = item.LinkUrl,
                    cntAll = item.cntAll,
                    cntSeen = item.cntSeen,
                    DateAdded = (DateTime)item.CreatedDate,
                    Id = item.Id
                });
            }
            return View(dataInput);
        }

        /// <summary>
        /// Handles the compose form. Nothing is stored when the model state is invalid or the final
        /// body is empty, and the user is redirected to Index in every case.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> IndexPost(NotificationDto dataInput, IFormFile SendImage, IFormFile SendAudio, IFormFile SendVideo)
        {
            if (dataInput == null)
            {
                dataInput = new NotificationDto();
                dataInput.UsersIds = new List<String>();
            }
            if (dataInput.UsersIds == null)
            {
                dataInput.UsersIds = new List<string>();
            }
            var UserId = User.FindFirstValue(ClaimTypes.NameIdentifier);


            var isAdmin = User.IsInRole("Admin");


            int notifId;

            if (ModelState.IsValid)
            {
                // Files land in the notification folder under the web root, so the markup later
                // points to /notification/ followed by the name that GetFiles returns.
                string path = Path.Combine(_hostingEnvironment.WebRootPath, "notification");
                string fileName = "";
                // Only one upload is used, checked in the order image, audio, video, so an image
                // wins when several files are sent.
                if (SendImage != null && SendImage.Length > 0)
                {
                    fileName = FileService.GetFiles(new List<IFormFile> { SendImage }, path, false);
                }
                else if (SendAudio != null && SendAudio.Length > 0)
                {
                    fileName = FileService.GetFiles(new List<IFormFile> { SendAudio }, path, false);
                }
                else if (SendVideo != null && SendVideo.Length > 0)
                {
                    fileName = FileService.GetFiles(new List<IFormFile> { SendVideo }, path, false);
                }
                // An empty fileName means no usable upload, so the body stays as typed.
                if (!string.IsNullOrEmpty(fileName))
                {
                    var fileTag = getFileHtmlTag("/notification/" + fileName, SendImage, SendAudio, SendVideo);
                    if (!string.IsNullOrEmpty(dataInput.MessageBody))
                    {
                        // The typed text fills the template's {htmltext} slot; the {Understand}
                        // placeholder is left in the stored body as it is.
                        dataInput.MessageBody = fileTag.Replace("{htmltext}", dataInput.MessageBody);
                    }
                    else
                    {
                        dataInput.MessageBody = fileTag.Replace("{htmltext}", "");
                    }
                }


                // The map wraps whatever body exists at this point, so when both a file and a map
                // are given, the media markup ends up inside the map template's {htmltext} slot.
                if (!string.IsNullOrEmpty(dataInput.mapLink))
                {
                    var fileTag = getMapHtmlTag(dataInput.mapLink);
                    if (!string.IsNullOrEmpty(dataInput.MessageBody))
                    {
                        dataInput.MessageBody = fileTag.Replace("{htmltext}", dataInput.MessageBody);
                    }
                    else
                    {
                        dataInput.MessageBody = fileTag.Replace("{htmltext}", "");
                    }
                }



                // A post with no text, no file and no map stores and sends nothing.
                if (!string.IsNullOrEmpty(dataInput.MessageBody))
                {
                    var notif = new Notification
                    {
                        MessageBody = dataInput.MessageBody,
                        LinkUrl = dataInput.LinkUrl,
                        IsWindow = dataInput.IsWindow,
                        NotificationAccesses = dataInput.UsersIds.Select(r =>
                        new NotificationAccess
                        {
                            ToUserId = r
                        }).ToList()
                    };
                    // The int that Insert returns becomes notifId, which is used for the access
                    // rows and in the pushed message.
                    notifId = await _messengerContext.Notifications.Insert(notif);
                    foreach (var item in dataInput.UsersIds)
                    {
                        await _messengerContext.NotificationAccesses.Insert(new NotificationAccess
                        {
                            NotificationId = notifId,
                            ToUserId = item
                        });
                    }

                    DateTime dt;
                    dt = DateTime.Now;
                    var appUrl = SchaduleAnnouncement._appurl;
                    _logger.LogInformation("current url:" + appUrl);
                    // Window notifications are only stored; all others are also pushed live to the
                    // selected users.
                    if (!notif.IsWindow)
                    {
                        // The payload is one string whose fields are joined by ;;; and hold a
                        // customNotif: prefix with the local time, the sender label admin, the
                        // body, the notification id and the link, e.g.
                        // customNotif:<time>;;;admin;;;Hi;;;42;;;/page.
                        await HubOnBackend.SendMessage(Guid.NewGuid().ToString().ToLower(), dataInput.UsersIds,
                            "customNotif:" +
                            dt.ToString()
                            + ";;;" +
                            "admin"
                            + ";;;" +
                            dataInput.MessageBody +
                            ";;;" +
                            (notifId).ToString() + ";;;" +
                            dataInput.LinkUrl, appUrl, _logger);
                    }
                }
            }
            return RedirectToAction(nameof(Index));

        }

        /// <summary>
        /// Turns a "lon,lat" string into map markup: the first comma-separated part fills {Lon} and
        /// the second fills {Lat}, so 51.4,35.7 gives Longitude=51.4 and Latitude=35.7 in the map
        /// script URL. Parts after the second comma are ignored. Without a comma it returns a bare
        /// {htmltext}, so the caller's Replace leaves the body unchanged.
        /// </summary>
        string getMapHtmlTag(string mapLink)
        {
            if (!string.IsNullOrEmpty(mapLink) && mapLink.Contains(','))
            {
                var mapHtml = @"<link href=""/map-ol/ol.css"" rel=""stylesheet"" /><script src=""/map-ol/openlayers_4.6.5_ol.js""></script><script src=""/OpenLayers-2.13.1/OpenLayers.js""></script><div style=""background-color:white;width:50vw;height:50vh;margin: 0 auto;""><div id=""map"" style=""width:48vw;height:48vh;""></div><div class=""pt-1 px-1 pb-1 novhvw""> {htmltext}</div><div class=""pt-1 px-1 pb-1 novhvw""> {Understand}</div></div><script type=""text/javascript"" src=""/JavaScript/Map?indexOfJs=1&Latitude={Lat}&Longitude={Lon}&setTimeout=1""></script>";
                return mapHtml.Replace("{Lon}", mapLink.Split(',')[0]).Replace("{Lat}", mapLink.Split(',')[1]);
            }
            else
            {
                return @"{htmltext}";
            }
        }

        /// <summary>
        /// Chooses markup in the same image, audio, video order that IndexPost uses to pick the
        /// upload, so the tag always matches the saved file type. It fills {filepath} with the
        /// given path and leaves {htmltext} for the caller. When no non-empty file is given it
        /// returns a bare {htmltext}.
        /// </summary>
        string getFileHtmlTag(string fileName, IFormFile sendImage, IFormFile sendAudio, IFormFile sendVideo)
        {

            if (sendImage != null)
            {
                if (sendImage.Length > 0)
                {
                    var imagehHtml = @"<div ><div ><img src=""{filepath}"" /></div><div class=""pt-1 px-1 pb-1 novhvw"">{htmltext}</div><div class=""pt-1 px-1 pb-1 novhvw""> {Understand}</div></div>";
                    return imagehHtml.Replace("{filepath}", fileName);
                }
            }
            if (sendAudio != null)
            {
                if (sendAudio.Length > 0)
                {
                    var audioHtml = @"<div ><div class=""display-bottom""><audio controls src=""{filepath}""></audio></div><div class=""pt-1 px-1 pb-1 novhvw"">{htmltext}</div><div class=""pt-1 px-1 pb-1 novhvw""> {Understand}</div></div>";
                    return audioHtml.Replace("{filepath}", fileName);
                }
            }
            if (sendVideo != null)
            {
                if (sendVideo.Length > 0)
                {
                    var videoHtml = @"<div><div ><video controls src=""{filepath}""></video></div><div class=""pt-1 px-1 pb-1 novhvw"">{htmltext}</div><div class=""pt-1 px-1 pb-1 novhvw""> {Understand}</div></div>";
                    return videoHtml.Replace("{filepath}", fileName);
                }
            }
            return @"{htmltext}";
        }
    }
}
