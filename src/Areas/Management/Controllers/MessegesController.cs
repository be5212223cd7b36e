/*
 * Serves two administrator-only pages in the Management area. One shows the messages between two
 * chosen users, and the other shows a list returned for one chosen user. Both actions first load
 * every active, non-deleted user as an Id and a "First Last-PersonnelNo" label for a drop-down
 * list. When the needed ids are present, they call stored procedures and attach the returned rows.
 * Otherwise, or when any step throws and is logged, the view renders with the request fields and
 * the user list but no message list.
 */
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Messenger.Models;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Security.Claims;

namespace Messenger.Areas.Management.Controllers
{
    /// <summary>
    /// Only users in the Administrator role reach these actions, and they are routed inside the
    /// Management area.
    /// </summary>
    [Area("Management")]
    [Authorize(Roles = "Administrator")]
    public class MessegesController : Controller
    {
        private readonly ILogger<LogAddressesController> _logger;
        private readonly MessengerContext _messengerContext;

        public MessegesController(ILogger<LogAddressesController> logger ,MessengerContext messengerContext)
        {
            _logger = logger;
            _messengerContext = messengerContext;

        }

        /// <summary>
        /// A conversation is loaded only when FromUser and ToUser are both non-empty.
        /// CountOfMessege sets how many rows are requested.
        /// </summary>
        public async Task<IActionResult> Index(AdminMessegeParameterDto dataParam)
        {
          
            // The selector offers only users that are active and have IsDeleted false. The label
            // is built inside the query, so only Id and the joined name text are fetched.
            var query = _messengerContext.Users.Where(r => r.IsDeleted == false && r.IsActive);

            var users = await query.Select(r => new MessengerUser
            {
               Id= r.Id,
                UserName= r.FirstName +" "+ r.LastName + "-" + r.PersonnelNo

            }).ToListAsync();

            

            AdminMessegeDto adminMessegeDto = new AdminMessegeDto();


            if(!string.IsNullOrEmpty(dataParam.FromUser) && !string.IsNullOrEmpty(dataParam.ToUser))
            {
                try
                {
                    int Inext;
                    int Ipage_size;
                    // Null, empty or "0" falls back to a page size of 20. Other text is parsed, so
                    // "50" gives 50, while "abc" throws FormatException and ends in the catch
                    // below. Inext is 0 in both branches.
                    if (dataParam.CountOfMessege == null || dataParam.CountOfMessege=="" || dataParam.CountOfMessege == "0")
                    {
                        Inext = 0;
                        Ipage_size = 20;
                    }
                    else
                    {
                        Inext = 0;
                        Ipage_size = int.Parse(dataParam.CountOfMessege);
                    }


                    // Always passed as null to the procedure as messAccId.
                    int? lastrow = null;

                    // Looks up ToUser among group unique ids with a text query. A returned true
                    // row means the target is a group.
                    var groupCheck = await _messengerContext.Groups.GetQuery<bool>("select cast(1 as bit) from [group] with(nolock) where GroupUniqueeId=@touserid", new
                    {
                        touserid = dataParam.ToUser
                    }, CommandType.Text);

                    var IsGroup = false;

                    // A null or empty result, or a false first value, leaves IsGroup false, so
                    // ToUser is treated as a single user.
                    if(groupCheck != null && groupCheck.Count > 0 && groupCheck.First())
                    {
                        IsGroup = true;
                    }

                    // minimumId is always 0 and topCount is the page size worked out above, so
                    // CountOfMessege "50" sends topCount 50.
                    var parameters = new
                    {
                       userId= dataParam.FromUser,
                       contactId= dataParam.ToUser,
                        minimumId = Inext,
                        topCount=Ipage_size ,
                        IsGroup=IsGroup,
                       messAccId=lastrow 
                    };
                    var procedureName = "[sp_getContactMessageForAdmin]";



                    var messegelist = await _messengerContext.Messeges.SelectQuery(procedureName, parameters, CommandType.StoredProcedure);

                    // The request values and both lists are placed on the view model only after
                    // the procedure returns. A throw above therefore falls through to the fallback
                    // path.
                    ShallowConvertClass.ShallowConvert<AdminMessegeParameterDto, AdminMessegeDto>(dataParam, adminMessegeDto);
                    adminMessegeDto.Users = new SelectList(users, "Id", "UserName");
                    adminMessegeDto.MessegeList = messegelist;


                    return View(adminMessegeDto);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Loading the conversation failed");
                }

            }

            // Reached when either id is missing or the try block threw. The view gets the selector
            // list, but MessegeList is not set here.
            ShallowConvertClass.ShallowConvert<AdminMessegeParameterDto, AdminMessegeDto>(dataParam, adminMessegeDto);
            adminMessegeDto.Users = new SelectList(users, "Id", "UserName");

            return View(adminMessegeDto);
        }

        /// <summary>
        /// Needs only FromUser, which is sent to the procedure as userId. Its rows fill MessegeList
        /// for that user.
        /// </summary>
        public async Task<IActionResult> PersonFirstPage(AdminPersonFirstPageParameterDto dataParam)
        {

            var query = _messengerContext.Users.Where(r => r.IsDeleted == false && r.IsActive);

            var users = await query.Select(r => new MessengerUser
            {
                Id = r.Id,
                UserName = r.FirstName + " " + r.LastName + "-" + r.PersonnelNo

            }).ToListAsync();



            AdminPersonFirstPageDto adminMessegeDto = new AdminPersonFirstPageDto();


            if (!string.IsNullOrEmpty(dataParam.FromUser))
            {
                try
                {

                    var userid = User.FindFirstValue(ClaimTypes.NameIdentifier);

                    dynamic parameters = new
                    {
                        userId = dataParam.FromUser
                    };

                    List<Message> messegelist = await _messengerContext.Messeges.SelectQuery("sp_getContactsWithLastMessegeCountForAdmin", parameters, CommandType.StoredProcedure);


                    ShallowConvertClass.ShallowConvert<AdminPersonFirstPageParameterDto, AdminPersonFirstPageDto>(dataParam, adminMessegeDto);
                    adminMessegeDto.Users = new SelectList(users, "Id", "UserName");
                    adminMessegeDto.MessegeList = messegelist;


                    return View(adminMessegeDto);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Loading the employee's contacts failed");
                }

            }
            // Reached when FromUser is missing or the procedure call threw. The page still renders
            // with the user selector.
            ShallowConvertClass.ShallowConvert<AdminPersonFirstPageParameterDto, AdminPersonFirstPageDto>(dataParam, adminMessegeDto);
            adminMessegeDto.Users = new SelectList(users, "Id", "UserName");

            return View(adminMessegeDto);
        }
    }
}
