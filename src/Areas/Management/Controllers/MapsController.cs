/*
 * Shows logged locations for several users at once. Index loads active, non-deleted users for the
 * picker. It then calls the stored procedure sp_getUserAddresses with the date range, the selected
 * user ids and the caller's own id. The rows are copied into LogAddressDto items. The list is also
 * stored in the memory cache as JSON under a fresh GUID for three minutes. That GUID goes to the
 * view as UniqueId, and it is the only key to the cached entry.
 */
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Messenger.Models;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Messenger.Areas.Management.Controllers
{
    [Microsoft.AspNetCore.Authorization.Authorize(Roles = "Administrator")]
    [Area("Management")]
    public class MapsController : Controller
    {
        private readonly ILogger<LogAddressesController> _logger;
        private readonly MessengerContext _messengerContext;
        private readonly IMemoryCache memoryCache;

        public MapsController(ILogger<LogAddressesController> logger, MessengerContext messengerContext, IMemoryCache memoryCache)
        {
            _logger = logger;
            _messengerContext = messengerContext;
            this.memoryCache = memoryCache;
        }

        public async Task<IActionResult> Index(MapDto dataInput)
        {

            if (dataInput == null)
            {
                dataInput = new MapDto();
                dataInput.Addresses = new List<LogAddressDto>();
            }

            var Users = await _messengerContext.Users.Where(r => r.IsDeleted == false && r.IsActive == true)
                .Select(r => new MessengerUser()
                {
                    Id = r.Id,
                    UserName = r.FirstName + " " + r.LastName + "-" + r.PersonnelNo
                }).ToListAsync();

            // Option values are user Ids and option text is the combined name label.
            dataInput.Users = new SelectList(Users, "Id", "UserName");

            string managerId = User.FindFirstValue(ClaimTypes.NameIdentifier);

            if (dataInput != null)
            {
                // With no selection the list becomes empty, so String.Join sends an empty string.
                // Two ids are sent as one comma-separated string such as "id1,id2".
                dataInput.UsersIds = dataInput.UsersIds ?? new List<string>();
                var userAddresses = await _messengerContext.LogAddresses.SelectQuery("sp_getUserAddresses",
                    new { FromDate = dataInput.FromDate, ToDate = dataInput.ToDate, UserId = String.Join(",", dataInput.UsersIds), CurrentUserId = managerId },
                    CommandType.StoredProcedure
                    );

                dataInput.Addresses = new List<LogAddressDto>();
                var g = Guid.NewGuid();
                // Only coordinates, creation time and user name are copied. Id and All stay unset
                // on these DTOs.
                userAddresses.ForEach(r =>
                {
                    LogAddressDto lad = new LogAddressDto();
                    lad.Lat = r.Latitude;
                    lad.Lon = r.Longitude;
                    lad.DateAdded = r.CreatedDate;
                    lad.Username = r.UserName;
                    dataInput.Addresses.Add(lad);
                });
                // The expiry is absolute, three minutes after this call, and it is not extended
                // when the entry is read.
                memoryCache.Set(g.ToString(), JsonConvert.SerializeObject(dataInput.Addresses), DateTime.Now + TimeSpan.FromMinutes(3));
                dataInput.UniqueId = g.ToString();
                // ServerDate is the server's local clock, not UTC.
                dataInput.ServerDate = DateTime.Now;
                return View(dataInput);
            }
            else
            {
                dataInput.ServerDate = DateTime.Now;
                return View(dataInput);
            }
        }

    }
}
