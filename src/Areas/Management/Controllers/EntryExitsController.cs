/*
 * Shows administrators a filterable report of entry and exit records, fetched by a stored
 * procedure only when the request carries a TopCount of -1, with dropdowns of active users and
 * buildings on every request. Missing filter values get defaults before the query, and the same
 * parameter object is then shallow-copied into the view model so the form shows the values
 * actually used.
 */
using Messenger.Data;
using Messenger.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.AspNetCore.Routing;
using Microsoft.EntityFrameworkCore;
using System.Data;
using static Messenger.Models.ShallowConvertClass;
namespace Messenger.Areas.Management.Controllers
{
    [Area("Management")]
    [Authorize(Roles = "Administrator")]
    public class EntryExitsController : Controller
    {
        private MessengerContext _messengerContext;
        public EntryExitsController(MessengerContext messengerContext)
        {
            _messengerContext = messengerContext;
        }
        public async Task<IActionResult> Index(EntryExitParamDto? dataParam)
        {
            List<EntryExitDto> model = new();
            // Without a TopCount of -1 the list stays empty, so a plain visit renders only the
            // filter form.
            if (dataParam != null && dataParam.TopCount == -1)
            {
                dataParam ??= new EntryExitParamDto() { TopCount = -1 };

                DateTime fdate = DateTime.Now.Date;
                // A missing date, or one in year 1 or earlier (the default DateTime), falls back
                // to today at midnight, and ToDate falls back to tomorrow at midnight, so the
                // default window covers the current day.
                if (dataParam.FromDate == null || dataParam.FromDate?.Year <= 1)
                    dataParam.FromDate = fdate;

                DateTime tdate = DateTime.Now.AddDays(1).Date;
                if (dataParam.ToDate == null || dataParam.ToDate?.Year <= 1)
                    dataParam.ToDate = tdate;

                int? buildingId = null;
                // A zero or negative building id is sent to the procedure as null rather than as
                // the id.
                if ((dataParam.BuildingId ?? 0) > 0)
                    buildingId = dataParam.BuildingId;

                string toUserId = "";
                if (!string.IsNullOrEmpty(dataParam.ToUserId))
                    toUserId = dataParam.ToUserId;

                int TopCount = 20;
                if (dataParam.TopCount == -1)
                {
                    dataParam.TopCount = -1;
                    // A TopCount of -1 becomes a row cap of 20000000 for the procedure.
                    TopCount = 20000000;
                }
                else
                {
                    dataParam.TopCount = 20;
                    TopCount = 20;
                }

                string UserIdFilter = "";
                model = new();
                // Selected users are sent as one comma-separated string, so ["a","b"] becomes
                // "a,b"; with no list the value is an empty string.
                UserIdFilter = String.Join(",", dataParam.ToUserIds ?? new List<string> { "" });

                model = await _messengerContext.EntryExits.GetQuery<EntryExitDto>("sp_getEntryExitData",
                            new
                            {
                                UserIds = UserIdFilter,
                                fromDate = dataParam.FromDate,
                                toDate = dataParam.ToDate,
                                BuildingId = buildingId,
                                TopCount = TopCount
                            },
                            commandType: System.Data.CommandType.StoredProcedure);
            }
            dataParam ??= new EntryExitParamDto() { TopCount = -1 };
            EntryExitIndexDto data = new();
            ShallowConvertClass.ShallowConvert(dataParam, data);
            data.EntryExitList = model;
            var users = await _messengerContext.Users.Where(r => r.IsDeleted == false && r.IsActive).Select(r => new Identity.Data.MessengerUser { Id = r.Id, UserName = r.FirstName + " " + r.LastName + "-" + r.PersonnelNo }).ToListAsync();
            data.Users = new SelectList(users, "Id", "UserName");
            var buildings = await _messengerContext.Buildings.GetAll();
            data.Buildings = new SelectList(buildings, "Id", "Title");
            return View(data);
        }
    }
}
