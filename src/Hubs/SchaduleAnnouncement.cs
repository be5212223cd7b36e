/*
 * Delivers scheduled announcements to users through the application's own SignalR hub.
 * ScheduleNextJobAsync asks sp_getNextAnnouncement for the next item. It then waits until that
 * item's ShowDate, or 1 to 5 seconds if the item is already due, using a timer. The timer callback
 * calls the procedure again with Send, sends each returned row through HubOnBackend.SendMessage,
 * and pauses 10 seconds. It then calls ScheduleNextJobAsync again, forming a chain of single-use
 * timers. When the procedure returns no row, no timer is created and the chain stops.
 */
using Messenger.Areas.Management.Controllers;
using Messenger.Data;
using Messenger.Models;
using Microsoft.Extensions.Logging;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Microsoft.AspNetCore.SignalR.Client;
using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Hubs
{
    public class HubOnBackend
    {
        /// <summary>
        /// Opens a new hub connection on each call and sends one invocation per user id, in list
        /// order, then closes it. An empty list still starts the connection but sends nothing.
        /// </summary>
        public static async Task SendMessage(string guid, List<string> UsersIds, string messBody, string currentUrl, ILogger<LogAddressesController> _logger)
        {
            if (!currentUrl.Contains("localhost") && !currentUrl.Contains("::") && !currentUrl.Contains("127.0.0"))
            {
                currentUrl = "http://localhost:3000";
            }
            _logger.LogInformation("currentUrl:" + currentUrl);
            // The await using disposes the connection when the method returns.
            await using var connection = new HubConnectionBuilder()
                        .WithUrl(currentUrl + "/ConnectionHub").Build();

            await connection.StartAsync();
            _logger.LogInformation("client hub to send notif is start");
            foreach (var UsersId in UsersIds)
            {
                await connection.InvokeAsync("SendMessage", guid, UsersId, messBody);
            }
        }
    }

    public class SchaduleAnnouncement
    {
      
        private MessengerContext _messengerContext;
        private IServiceScopeFactory _serviceProvider;
        private ILogger<LogAddressesController> _logger;

        /// <summary>
        /// Lazily created and shared by all instances through the static field.
        /// </summary>
        static Random _rnd;
        private static Random Rnd
        {
            get
            {
                if (_rnd == null)
                {
                    _rnd = new Random();
                }

                return _rnd;
            }
        }


        /// <summary>
        /// Static, so the value is shared by every instance and by the timer callbacks.
        /// </summary>
        public static string _appurl;

        public SchaduleAnnouncement(MessengerContext messengerContext
            , Microsoft.Extensions.DependencyInjection.IServiceScopeFactory serviceProvider,
            string appurl = "")
        {
            _messengerContext = messengerContext;
            _serviceProvider = serviceProvider;
            // The first non-empty value is kept. A first call with "" leaves it empty, and the
            // next call with a URL sets it; after that, later URLs are ignored.
            _appurl = string.IsNullOrEmpty(_appurl) ? appurl : _appurl;
        }

        public async Task ScheduleNextJobAsync()
        {

            using (var scope = _serviceProvider.CreateScope())
            {
                // The logger is taken from a short-lived scope on each call and kept in the field
                // for use by the timer callback.
                _logger = scope.ServiceProvider.GetService<ILogger<LogAddressesController>>();
            }
            _logger.LogInformation("current url:" + _appurl);

            Timer timer = null;

            // Runs the stored procedure once only to decide the delay. The timer callback runs it
            // again with Send, and sends the due rows that this second call returns and marks sent.
            var announcements = await _messengerContext.Announcements.GetQuery<AnnouncementDto>("sp_getNextAnnouncement"
            , null
            , System.Data.CommandType.StoredProcedure);
            // Only the first row is used, and only to compute the delay.
            var item = announcements.FirstOrDefault();

            if (item != null)
            {
                // مقداری صبر میکنیم
                TimeSpan delay;

                if (item.ShowDate > DateTime.Now)
                {
                    delay = item.ShowDate - DateTime.Now;
                }
                else
                {
                    // NextInt64(1, 6) returns 1 to 5, giving a delay of 1000 to 5000 ms for an
                    // item that is already due.
                    delay = TimeSpan.FromMilliseconds(Rnd.NextInt64(1, 6) * 1000);
                }


                // The callback disposes its own timer at the end, so the one-day period comes into
                // play only if that disposal is never reached.
                timer = new Timer(
             async (state) =>
             {
                 try
                 {
                     var dueAnnouncements = _messengerContext.Announcements.GetQuery<AnnouncementDto>("sp_getNextAnnouncement"
                     , new { Send = true }
                     , System.Data.CommandType.StoredProcedure).Result;

                     // Rows without a ToUserId are skipped.
                     foreach (AnnouncementDto announcement in dueAnnouncements) if (announcement != null && !string.IsNullOrEmpty(announcement.ToUserId))
                         {
                             // The body has the form
                             // CreatedDate;;;UserId;;;@@@announcementData:Duration:Body;;;Id;;;.
                             // For example, a duration of 30, body "Hi" and Id 7 end with
                             // "@@@announcementData:30:Hi;;;7;;;". The GUID key is lowercased.
                             await HubOnBackend.SendMessage(announcement.GuidKey.ToString().ToLower(), new List<string>() { announcement.ToUserId }, announcement.CreatedDate.ToString() + ";;;" + announcement.UserId + ";;;@@@announcementData:" + announcement.DurationInSecond.ToString() + ":" + announcement.MessegeBody + ";;;" + announcement.Id.ToString() + ";;;", _appurl, _logger);
                         }
                 }
                 catch (Exception ex)
                 {
                     _logger.LogError(ex, "The due announcements were not sent.");
                 }

                 // Blocks the timer thread for 10 seconds before looking for the next
                 // announcement, and failures above are logged, so the chain keeps going after
                 // a send error.
                 Thread.Sleep(10000);
                 try
                 {
                     // The next timer is created before the current one is disposed. Errors are
                     // logged so the callback still reaches the disposal.
                     await ScheduleNextJobAsync();
                 }
                 catch (Exception ex)
                 {
                     _logger.LogError(ex, "The next announcement was not scheduled.");
                 }
                 timer?.Dispose();
             }, null, delay, TimeSpan.FromDays(1));
            }
        }
    }

    /// <summary>
    /// Holds a user id, a connection id and a timestamp. No code in this file reads it.
    /// </summary>
    public class userForJavascript
    {
        public string userid { get; set; }
        public string connectionid { get; set; }
        public DateTime st { get; set; }

    }
}
