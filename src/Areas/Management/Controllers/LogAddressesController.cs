/*
 * Serves the administrator pages for reviewing logged user locations. Index fills a user picker
 * with active, non-deleted users. Once a user is chosen, it reads that user's logged addresses for
 * a date range with a parameterised raw SQL query and renders them with the same MapDto it
 * received. ShowOnMap only wraps a latitude/longitude pair for a map view.
 */
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using Messenger.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

using Messenger.Data;
using Messenger.Areas.Identity.Data;
using System.Security.Claims;
using Microsoft.AspNetCore.Mvc.ViewFeatures;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.Net.Mail;
using System.Data;

namespace Messenger.Areas.Management.Controllers
{
    [Authorize(Roles = "Administrator")]
    [Area("Management")]
    public class LogAddressesController : Controller
    {

        private readonly ILogger<LogAddressesController> _logger;
        private readonly MessengerContext _messengerContext;
        private readonly FirebaseData _firebaseData;
        private readonly string _cs;
        private readonly IHostingEnvironment _hostingEnvironment;

        public LogAddressesController(ILogger<LogAddressesController> logger, MessengerContext messengerContext, IConfiguration iConfiguration, IHostingEnvironment hostingEnvironment)
        {
            _logger = logger;
            _messengerContext = messengerContext;
            // Binds the "firebaseConfig" section onto FirebaseData.
            _firebaseData = iConfiguration.GetSection("firebaseConfig").Get<FirebaseData>();
            _cs = iConfiguration.GetConnectionString("MessengerContextConnection");
            _hostingEnvironment = hostingEnvironment;
        }

        public async Task<IActionResult> Index(MapDto dataInput)
        {

            if (dataInput == null)
            {
                dataInput = new MapDto();
                dataInput.Addresses = new List<LogAddressDto>();
                // TopCount here is only a starting value: the next lines always reset it to 20 or
                // -1.
                dataInput.TopCount = 20;
            }


            // The label joins first name, last name and personnel number, for example "first
            // last-number", so users who share a name can still be told apart.
            var Users = await _messengerContext.Users.Where(r => r.IsDeleted == false && r.IsActive == true)
                .Select(r => new MessengerUser()
                {
                    Id = r.Id,
                    UserName = r.FirstName + " " + r.LastName + "-" + r.PersonnelNo
                }).ToListAsync();

            dataInput.Users = new SelectList(Users, "Id", "UserName");

            string managerId = User.FindFirstValue(ClaimTypes.NameIdentifier);
            // -1 means "all rows", which becomes a cap of 20000000 for TOP. Any other value,
            // including 0 or 50, becomes 20. The next line writes the choice back as 20 or -1, so
            // the form keeps the mode the user picked.
            var topCount = dataInput.TopCount == -1 ? 20000000 : 20;
            dataInput.TopCount = topCount == 20 ? 20 : -1;

            if (!string.IsNullOrEmpty(dataInput.UserId))
            {
                // With no dates given, the window runs from midnight today to midnight tomorrow.
                // BETWEEN includes both ends. The dates are written back so the form shows the
                // range that was used.
                DateTime fromD = dataInput.FromDate ?? DateTime.Now.Date;
                DateTime toD = dataInput.ToDate ?? DateTime.Now.Date.AddDays(1);
                dataInput.FromDate = fromD;
                dataInput.ToDate = toD;
                var parameters = new
                {
                    UserId = dataInput.UserId,
                    fromD,
                    toD,
                    topCount
                };
                // The column aliases (All, DateAdded, Username, Lat, Lon) are the names the rows
                // come back under. The newest rows come first, by descending Id.
                dataInput.Addresses = await _messengerContext.LogAddresses
                    .GetQuery<LogAddressDto>(@$"select top(@topCount) logaddress.Id,Address [All],CreatedDate DateAdded,UserName Username,Latitude Lat,Longitude Lon from logaddress with(nolock) join aspnetusers with(nolock) on userid=aspnetusers.id where UserId=@UserId and CreatedDate between @fromD and @toD order by logaddress.Id desc", parameters, CommandType.Text);

            }

            return View(dataInput);
        }



        public async Task<IActionResult> ShowOnMap(float lat, float lon)
        {
            // The LogAddress is never saved. It only carries the coordinates to the view.
            LogAddress la = new LogAddress()
            {
                Latitude=lat,
                Longitude=lon
            };
            return View(la);
        }
    }
}
