/*
 * Builds the administrator dashboard. It first confirms that the signed-in account is still active
 * and not deleted, and signs it out otherwise. It then fills an AdminDashboardDto from three
 * stored procedures, each given the current user id as @uid. Users' last locations arrive as
 * delimited text, are turned into coordinates, resolved through AllCountryBorders, and finally
 * counted per resolved value for the location chart.
 */
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Messenger.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Messenger.Areas.Management.Controllers
{
    [Area("Management")]
    [Authorize(Roles = ("Administrator"))]
    public class AdminController : Controller
    {
        UserManager<MessengerUser> _usersmgr;
        MessengerContext _context;
        public AdminController(MessengerContext context, UserManager<MessengerUser> usersmgr)
        {
            _context = context;
            _usersmgr = usersmgr;
        }
        public async Task<IActionResult> Index()
        {
            var userId = User.FindFirstValue(System.Security.Claims.ClaimTypes.NameIdentifier);
            var parUser = new { uid = userId };
            // Returns a single true row only when the user row exists with isActive=1 and
            // isDeleted=0. A null or empty result sends the user to the Identity logout page.
            var check = await _context.Groups.GetQuery<bool>(@"select cast(1 as bit) from [aspnetusers] with(nolock) where id=@uid and isActive=1 and isDeleted=0", parUser, CommandType.Text);
            if(!(check?.Count > 0 && check.First()))
            {
                return RedirectToPage("/Account/Logout", (new { area = "Identity" }));
            }
            var model = new AdminDashboardDto();
            model.UserByTypeChart = await _context.Messeges
                .GetQuery<NameValue>("sp_getUserByRole", parUser, CommandType.StoredProcedure);

            model.UserByWorkLocationChart = await _context.Messeges
                .GetQuery<NameValue>("sp_getUserByWorkLocation", parUser, CommandType.StoredProcedure);

            model.UserByLastLocationStr = await _context.Messeges
                .GetQuery<NameValueString>("sp_getUserByLastLocation", parUser, CommandType.StoredProcedure);
            // Each Value is split on ";;;" into a latitude part, a longitude part and a free-text
            // third part. An empty Value becomes "Unknown" and is not looked up.
            model.UserByLastLocationStr.ForEach(r => {
                if (!string.IsNullOrEmpty(r.Value))
                {
                    string[] strLoc = r.Value.Split(new string[] { ";;;" }, System.StringSplitOptions.None);

                    double lat = 0;
                    double lon = 0;
                    var latResult = double.TryParse(strLoc[0], out lat);
                    var lonResult = double.TryParse(strLoc[1], out lon);
                    // Coordinates are taken from the third part only when both leading parts fail
                    // to parse. A failed TryParse leaves its value at 0, so if just one part
                    // parses the other stays 0. Example: "... fused 12.5,44.1 hAcc ..." gives lat
                    // 12.5, read from after "fused " up to the first comma, and lon 44.1, read
                    // from after that comma up to " hAcc".
                    if (!latResult && !lonResult)
                    {
                        var fullAdd = strLoc[2];
                        var latStartIndex = fullAdd.IndexOf("fused ") + 6;
                        var latEndIndex = fullAdd.IndexOf(",");
                        // If the first comma does not come after the latitude start, both
                        // coordinates stay 0.
                        if (latEndIndex > latStartIndex)
                        {
                            lat = double.Parse(fullAdd.Substring(latStartIndex, (latEndIndex - latStartIndex)));

                            var lonStartIndex = latEndIndex + 1;
                            var lonEndIndex = fullAdd.IndexOf(" hAcc");
                            lon = double.Parse(fullAdd.Substring(lonStartIndex, (lonEndIndex - lonStartIndex)));
                        }

                    }

                    // The recognised value overwrites the raw location text, so from here on
                    // UserByLastLocationStr holds resolved values.
                    r.Value = AllCountryBorders.GetInstance().ReconizeCountry(new LatLon(lat, lon));
                }
                else
                    r.Value = "Unknown";
            });
            // Counts users per resolved value. For example, Values "X", "X", "Unknown" give X=2
            // and Unknown=1.
            model.UserByLastLocationChart = model.UserByLastLocationStr
                .GroupBy(r => r.Value)
                .Select(r => new NameValue
                {
                    Name = r.Key,
                    Value = r.Count()
                })
                .ToList();

            // The view always receives fixed zeros for these four figures.
            ViewBag.AmountSale = 0;
            ViewBag.CountOfSale = 0;
            ViewBag.AmountSale7 = 0;
            ViewBag.CountOfSale7 = 0;

            return View(model);
        }
    }
}
