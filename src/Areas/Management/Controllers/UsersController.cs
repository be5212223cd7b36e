/*
 * Serves the administrator-only user management screens: a filterable user list with each user's
 * last known location and country, a spreadsheet import that creates users in bulk, a create/edit
 * form, soft delete and a QR code image page. Identity's UserManager performs every user write,
 * while MessengerContext supplies lookup lists, uniqueness checks and the latest LogAddress row
 * per user. Import runs in two passes: every row is parsed and validated through
 * SetMessengerUserValue, and users are created only if no row had an error. The edit form also
 * works in two steps. LoadAsync builds a UserAddEditDTO from a stored user together with the
 * drop-down lists, and the POST action validates it, copies it back onto the user, rewrites the
 * user's roles and optionally saves an uploaded profile picture.
 */
#nullable disable
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Messenger.Models;
using Messenger.Services;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using QRCoder;
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;

namespace Messenger.Areas.Management.Controllers
{
    /// <summary>
    /// Every action requires the Administrator role and is routed under the Management area, so the
    /// in-action IsInRole checks below always pass for requests that reach them.
    /// </summary>
    [Authorize(Roles = "Administrator")]
    [Area("Management")]

    public class UsersController : Controller
    {
        private readonly ILogger<LogAddressesController> _logger;
        private readonly MessengerContext _messengerContext;
        private readonly FirebaseData _firebaseData;
        private readonly string _cs;
        private readonly string _excelconnection;
        private readonly IHostingEnvironment _hostingEnvironment;
        private UserManager<MessengerUser> _usersmgr;
        private SignInManager<MessengerUser> _signInManager;

        /// <summary>
        /// Takes its services from dependency injection and reads two connection strings and the
        /// "firebaseConfig" section once per controller instance.
        /// </summary>
        public UsersController(ILogger<LogAddressesController> logger, MessengerContext messengerContext,
            IConfiguration iConfiguration
            , IHostingEnvironment hostingEnvironment,
            UserManager<MessengerUser> usersmgr,
            SignInManager<MessengerUser> signInManager
            )
        {
            _logger = logger;
            _messengerContext = messengerContext;
            _firebaseData = iConfiguration.GetSection("firebaseConfig").Get<FirebaseData>();
            _cs = iConfiguration.GetConnectionString("MessengerContextConnection");
            _excelconnection = iConfiguration.GetConnectionString("excelconnection");
            _hostingEnvironment = hostingEnvironment;
            _usersmgr = usersmgr;
            _signInManager = signInManager;
        }

        /// <summary>
        /// Builds the user list page. The user query runs only when the request carries TopCount =
        /// -1. Any other request, including one with no parameters, gets an empty Users list
        /// together with the company, work location and department drop-downs and the echoed filter
        /// values.
        /// </summary>
        public async Task<IActionResult> Index(UserIndexParameters PageParam)
        {
            var users = new List<MessengerUserDto>();
            // A null PageParam fails this test, so the first page load shows filters but no users
            // until the form is submitted with TopCount = -1.
            if (PageParam is not null && PageParam.TopCount == -1)
            {
                PageParam = PageParam ?? new UserIndexParameters() { TopCount = -1 };

                // Soft-deleted users, whose IsDeleted flag is set by Delete, never appear in the
                // list.
                IQueryable<MessengerUser> recs = _usersmgr.Users.Where(r => r.IsDeleted == false);

                if (!string.IsNullOrEmpty(PageParam.Name))
                {
                    // Matches against "First Last" with null parts treated as empty. For example,
                    // Name "n S" matches FirstName "John" with LastName "Smith", because "John
                    // Smith" contains that text.
                    recs = recs.Where(r => ((r.FirstName ?? "") + " " + (r.LastName ?? "")).Contains(PageParam.Name));
                }

                // HasPhoto is tri-state: null applies no filter, true keeps users with a
                // ProfilePic value, and false keeps users whose ProfilePic is null or empty.
                if (PageParam.HasPhoto != null)
                {
                    if (PageParam.HasPhoto == true)
                    {
                        recs = recs.Where(r => string.IsNullOrEmpty(r.ProfilePic) == false);
                    }
                    else
                    {
                        recs = recs.Where(r => string.IsNullOrEmpty(r.ProfilePic));
                    }
                }
                if (PageParam.IsActive != null)
                {
                    recs = recs.Where(r => r.IsActive == PageParam.IsActive);
                }
                // An id of zero or less, or a null id, leaves the query unfiltered on that column.
                // The same holds for the work location and department filters below.
                if (PageParam.CompanyId > 0)
                {
                    recs = recs.Where(r => r.CompanyId == PageParam.CompanyId);

                }
                if (PageParam.WorkLocationId > 0)
                {
                    recs = recs.Where(r => r.WorkLocationId == PageParam.WorkLocationId);

                }
                if (PageParam.DepartmentId > 0)
                {
                    recs = recs.Where(r => r.DepartmentId == PageParam.DepartmentId);

                }
                // With a non -1 TopCount the result is capped at 20 rows and TopCount is reset to
                // 20 so the echoed form reflects the cap. A -1 value returns every match.
                if (PageParam.TopCount != -1)
                {
                    recs = recs.Take(20);
                    PageParam.TopCount = 20;
                }
                else
                {
                    PageParam.TopCount = -1;
                }
                // The composed query runs against the database here. All the filters above are
                // translated into SQL rather than applied in memory.
                List<MessengerUser> matchingUsers = await recs.ToListAsync();
                // Companies are loaded once and searched in memory for each user. An unknown
                // CompanyId leaves CompanyName null.
                var companies = await _messengerContext.Companies.GetAll();
                var currentuserid = HttpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
                foreach (MessengerUser item in matchingUsers)
                {
                    var dto = new MessengerUserDto();
                    dto.PersonnelNo = item.PersonnelNo;
                    dto.Name = item.FirstName + " " + item.LastName;
                    dto.QRCode = item.QRCode;
                    dto.Position = item.Position;
                    if (item.CompanyId != null)
                    {
                        dto.CompanyName = companies.SingleOrDefault(r => r.Id == item.CompanyId)?.Title;
                    }

                    dto.Id = item.Id;
                    // Thumbnails are served from a fixed web path, and users without a picture get
                    // the shared default image name.
                    dto.ProfilePic = "/ProfilePics/thumbnails/" + (item.ProfilePic ?? "user-profile.png");

                    dynamic parameters = new { userId = dto.Id };
                    // One parameterised query per listed user fetches only that user's newest
                    // LogAddress row, the one with the highest id. The page therefore makes N + 1
                    // database round trips for N users.
                    List<LogAddress> res = await _messengerContext.LogAddresses.SelectQuery("select top 1 * from LogAddress where userid=@userId order by id desc", parameters, CommandType.Text);

                    var logadd = res.FirstOrDefault();
                    // Stays "UnKnown" when the user has no log row or when either coordinate is
                    // zero.
                    dto.LastCountry = "UnKnown";
                    if (logadd != null)
                    {
                        // A zero Latitude with text in Address means the coordinates are pulled
                        // out of the text. For "fused 35.7,51.4 hAcc=10", start is the index after
                        // "fused " and end is the first comma, giving 35.7. The next segment runs
                        // from after the comma up to " hAcc", giving 51.4. The values are set only
                        // on this in-memory copy and are not saved.
                        if (logadd.Latitude == 0 && !string.IsNullOrEmpty(logadd.Address))
                        {
                            var start = logadd.Address.IndexOf("fused ") + 6;

                            var end = logadd.Address.IndexOf(",");
                            // Both the position check and TryParse guard the Substring call. Text
                            // without the expected markers, or with non-numeric parts, leaves the
                            // coordinates at zero or half filled.
                            if (end > start && double.TryParse(logadd.Address.Substring(start, end - start), out var lat))
                            {

                                logadd.Latitude = lat;
                                start = end + 1;
                                end = logadd.Address.IndexOf(" hAcc");
                                if (end > start && double.TryParse(logadd.Address.Substring(start, end - start), out var lon))
                                    logadd.Longitude = lon;
                            }

                        }
                        dto.LastLat = logadd.Latitude;
                        dto.LastLon = logadd.Longitude;
                        // A zero on either axis is treated as "no fix", so such users keep the
                        // "UnKnown" country and have no LastGPSDate.
                        if (dto.LastLat != 0 && dto.LastLon != 0)
                        {
                            dto.LastGPSDate = logadd.CreatedDate;
                            // The coordinates go to the shared AllCountryBorders instance, and its
                            // result is compared below against the literal names "Iran", "Russia"
                            // and "Other".
                            dto.LastCountry = AllCountryBorders.GetInstance().ReconizeCountry(new LatLon((double)dto.LastLat, (double)dto.LastLon));
                        }
                    }
                    // The LastCountryId filter maps 1 to "Iran", 2 to "Russia" and 3 to "Other". A
                    // user is added only when its resolved country matches the selected id.
                    if (PageParam.LastCountryId > 0 && PageParam.LastCountryId == 1 && dto.LastCountry == "Iran")
                    {
                        users.Add(dto);
                    }
                    else if (PageParam.LastCountryId > 0 && PageParam.LastCountryId == 2 && dto.LastCountry == "Russia")
                    {
                        users.Add(dto);
                    }
                    else if (PageParam.LastCountryId > 0 && PageParam.LastCountryId == 3 && dto.LastCountry == "Other")
                    {
                        users.Add(dto);
                    }
                    else if ((PageParam.LastCountryId ?? 0) == 0)
                    {
                        users.Add(dto);
                    }
                }
            }
            // Guarantees a non-null parameter object for ShallowConvert on requests that arrived
            // without any query values.
            PageParam = PageParam ?? new UserIndexParameters() { TopCount = -1 };

            ViewBag.ServerDate = DateTime.Now;
            var indexdto = new UserIndexDto();
            // Copies the filter values into the view model so the rendered form keeps what the
            // administrator selected.
            ShallowConvertClass.ShallowConvert(PageParam, indexdto);
            var allCompanies = await _messengerContext.Companies.GetAll();
            indexdto.Companies = new SelectList(allCompanies, "Id", "Title");
            var worklocation = await _messengerContext.WorkLocations.GetAll();
            indexdto.WorkLocations = new SelectList(worklocation, "Id", "Title");
            var departments = await _messengerContext.Departments.GetAll();
            indexdto.Departments = new SelectList(departments, "Id", "Title");
            indexdto.Users = users;

            return View(indexdto);
        }


        /// <summary>
        /// Wraps the coordinates in an unsaved LogAddress only so the map view can read Latitude
        /// and Longitude from its model.
        /// </summary>
        public async Task<IActionResult> ShowOnMap(float lat, float lon)
        {
            var longlat = new LogAddress() { Latitude = lat, Longitude = lon };
            return View(longlat);
        }
        /// <summary>
        /// Shows the empty import page with the id/name lookup tables that the spreadsheet columns
        /// must refer to.
        /// </summary>
        public async Task<IActionResult> Import()
        {
            BaseDataDto data = await LoadImportData();
            return View(data);
        }

        /// <summary>
        /// Imports users from an uploaded spreadsheet. Each column position maps to one user field,
        /// as laid out in SetMessengerUserValue. If any row fails validation nothing is created and
        /// every row error is reported. Otherwise users are created one by one, and a failing user
        /// is reported without stopping the rest.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> Import(IFormFile ExcelFile)
        {
            // The lookup tables are reloaded because the same view is returned with the result.
            var data = await LoadImportData();

            var path = Path.Combine(_hostingEnvironment.ContentRootPath, @"uploads");
            // The upload is saved under the content root's "uploads" folder, and the returned file
            // name is used to read it back.
            var filename = FileService.GetFiles(new List<IFormFile>() { ExcelFile }, path, false);
            var excelFilePath = Path.Combine(path, filename);

            DataTable? dataTable = FileService.ReadExcelData(excelFilePath, true);
            var list = new List<MessengerUser>();
            var errors = "";
            var i = 0;
            foreach (DataRow row in dataTable!.Rows)
            {
                // i is a 1-based data row counter, used in messages only when a row has no RowNo
                // value.
                i++;
                var item = new MessengerUser();
                var usererrors = "";
                for (int j = 0; j < dataTable!.Columns.Count; j++)
                {
                    var cellValue = row[j].ToString();
                    // Cells are handed over in column order. This matters because columns 10, 21
                    // and 22 read the SystemRoleId that column 9 has already set. Each call
                    // returns "" or one message, and the messages are concatenated.
                    usererrors += SetMessengerUserValue(item, cellValue, j);
                }
                if (!string.IsNullOrEmpty(usererrors))
                {
                    // At this stage Id still holds the sheet's RowNo value, not an Identity id, so
                    // errors are labelled by that row number.
                    if (!string.IsNullOrEmpty(item.Id))
                    {
                        errors += "RowNo =" + item.Id + " errors: " + usererrors + "<br />";
                    }
                    else
                    {
                        errors += "Index =" + i.ToString() + " errors: " + usererrors + "<br />";
                    }
                    continue;
                }
                list.Add(item);
            }

            data.Errors = errors;

            // The creation pass runs only when no row had an error, so a single bad cell blocks
            // the whole file.
            if (string.IsNullOrEmpty(errors))
            {
                foreach (var item in list)
                {
                    // Kept so that messages can name the sheet's RowNo after Id has been replaced
                    // with a GUID.
                    var beforeid = item.Id;
                    try
                    {
                        // rowNo is the key that family rows use in their RelatedToId column. Once
                        // the user gets a real GUID id, the rows pointing at it are rewritten
                        // below.
                        var rowNo = item.Id;
                        item.Id = Guid.NewGuid().ToString();
                        if (!string.IsNullOrEmpty(item.ProfilePic) && item.ProfilePic.StartsWith("http"))
                        {

                            // Remote picture URLs are downloaded into wwwroot/ProfilePics. Only
                            // the part before the first ";;;" of the returned value is kept as the
                            // file name, and thumbnails are generated for that file.
                            item.ProfilePic = FileDownloader.SaveProfileImage(item.ProfilePic, Path.Combine(_hostingEnvironment.WebRootPath, "ProfilePics"));
                            var orgfilename = item.ProfilePic.Split(new string[] { ";;;" }, StringSplitOptions.None)[0];
                            item.ProfilePic = orgfilename;

                            FileService.SetThumbnailsForProfilePic(_hostingEnvironment.WebRootPath, orgfilename);


                        }
                        if (item.Email != null)
                        {
                            item.Email = item.Email.Trim();
                        }
                        if (item.UserName != null)
                        {
                            item.UserName = item.UserName.Trim();
                        }

                        // Users are created without a password. Email and UserName have been
                        // trimmed first because the sheet values are taken as typed.
                        var res = await _usersmgr.CreateAsync(item);


                        if (res.Succeeded)
                        {
                            // The new user is read back by email, or by UserName when Email is
                            // empty, before being added to the role named in the AccountTypeId
                            // column. The role value must be a role name, because AddToRoleAsync
                            // takes a name.
                            if (!string.IsNullOrEmpty(item.SystemRoleId))
                            {
                                MessengerUser? userforrole = null;
                                if (!string.IsNullOrEmpty(item.Email))
                                {
                                    userforrole = await _usersmgr.FindByEmailAsync(item.Email);
                                }
                                else
                                {
                                    userforrole = await _usersmgr.FindByEmailAsync(item.UserName);
                                }
                                var result = await _usersmgr.AddToRoleAsync(userforrole!, item.SystemRoleId);
                            }
                            // Rows whose RelatedToId equals this row's RowNo get the new GUID and
                            // inherit this user's CompanyId. This works only for rows later in the
                            // list. A family row placed before its related user has already been
                            // created with the raw row number.
                            if (list.Any(r => r.RelatedToId == rowNo))
                            {
                                var children = list.Where(r => r.RelatedToId == rowNo).ToList();
                                foreach (var child in children)
                                {
                                    child.RelatedToId = item.Id;
                                    child.CompanyId = item.CompanyId;
                                }
                            }
                        }
                        else
                        {
                            // Identity failures such as a duplicate user name are collected and
                            // the loop moves on to the next user.
                            errors += "Index =" + beforeid + " with email:" + (string.IsNullOrEmpty(item.Email) ? item.UserName : item.Email) + " failed! error(s): " + string.Join(", ", res.Errors.Select(r => r.Description).ToList())
                                + " <br />";
                        }
                    }
                    catch (Exception ex)
                    {
                        // Any exception, including one from the picture download, skips only this
                        // user. The message and the inner exception's message are recorded.
                        errors += "Index =" + beforeid + " with email:" + (string.IsNullOrEmpty(item.Email) ? item.UserName : item.Email) + " failed! error: " + ex.Message + ", inner error:" + (ex.InnerException != null ? ex.InnerException.Message.ToString() : "null") +
                            " <br />";
                    }
                }
                // Only creation-phase failures reach here, so the header says that part of the
                // file was imported.
                if (!string.IsNullOrEmpty(errors))
                {
                    data.Errors = "Some records did not import for bottom reason(s):<br />" + errors;
                }
            }
            else
            {
                // Validation failures mean no user was created, hence the different header.
                data.Errors = "Import Failed for bottom reason(s):<br />" + data.Errors;

            }
            return View(data);
        }

        /// <summary>
        /// Applies one spreadsheet cell to the user according to its column index and returns a
        /// validation message, or "" when the cell is accepted. Parse exceptions such as a
        /// non-numeric id, a bad date or a non-boolean flag are caught and reported with the name
        /// of the column that was being processed. Indexes above 32 are ignored.
        /// </summary>
        private string SetMessengerUserValue(MessengerUser messengerUser, string dataValue, int columnIndex)
        {
            var field = "";
            var error = "";
            try
            {
                switch (columnIndex)
                {
                    case 0:
                        field = "RowNo";
                        // RowNo is stored in Id temporarily. Import replaces it with a GUID before
                        // creating the user.
                        messengerUser.Id = dataValue;
                        break;
                    case 1:
                        field = "FirstName";
                        messengerUser.FirstName = dataValue;
                        break;
                    case 2:
                        field = "LastName";
                        messengerUser.LastName = dataValue;
                        break;
                    case 3:
                        field = "ProfilePicUrl";
                        // An empty picture cell is accepted and stored as is. A non-empty cell
                        // must be an http or https URL.
                        if (!string.IsNullOrEmpty(dataValue) && !dataValue.StartsWith("http"))
                        {
                            error += "ProfilePicUrl is must be starts with http. ";
                        }
                        else
                        {
                            messengerUser.ProfilePic = dataValue;
                        }

                        break;
                    case 4:
                        field = "Email";
                        if (string.IsNullOrEmpty(dataValue))
                        {
                            error += field + " is required. ";
                        }
                        else
                        {
                            // The check runs against users already in the database, one query per
                            // row. The accepted email also becomes the UserName.
                            var exists = _messengerContext.Users.Any(r => r.Email == dataValue);
                            if (exists)
                            {
                                error += "This " + field + " was exists, Please Take another uniquee Email! ";
                            }
                            else
                            {
                                messengerUser.Email = dataValue;
                                messengerUser.UserName = dataValue;
                            }

                        }
                        break;
                    case 5:
                        field = "PhoneNumber";
                        if (string.IsNullOrEmpty(dataValue))
                        {
                            error += field + " is required. ";
                        }
                        else
                        {
                            messengerUser.PhoneNumber = dataValue;
                        }
                        break;
                    case 6:
                        field = "NationalCode";
                        {
                            messengerUser.NationalCode = dataValue;
                        }
                        break;
                    case 7:
                        field = "PersonnelNo";
                        if (string.IsNullOrEmpty(dataValue))
                        {
                            error += field + " is required. ";
                        }
                        else
                        {
                            // PersonnelNo must be present and not yet used by a stored user,
                            // checked with one query per row.
                            var exists = _messengerContext.Users.Any(r => r.PersonnelNo == dataValue);
                            if (exists)
                            {
                                error += "Personnel No. must be uniquee! ";
                            }
                            else
                            {
                                messengerUser.PersonnelNo = dataValue;
                            }

                        }
                        break;

                    case 8:
                        field = "JoiningDate";
                        if (!string.IsNullOrEmpty(dataValue))
                        {
                            // DateTime.Parse uses the server's current culture, so the accepted
                            // date formats depend on the host settings. A bad value is reported
                            // through the catch.
                            messengerUser.JoiningDate = DateTime.Parse(dataValue);
                        }
                        break;
                    case 9:
                        field = "AccountTypeId";
                        if (string.IsNullOrEmpty(dataValue))
                        {
                            error += field + " is required. ";
                        }
                        else
                        {
                            // The value is a role name, later passed to AddToRoleAsync and
                            // compared case-insensitively with "family".
                            messengerUser.SystemRoleId = dataValue;
                        }
                        break;
                    case 10:
                        field = "CompanyId";
                        // Relies on column 9 having set SystemRoleId. Family accounts skip this
                        // column entirely, since Import later copies the related user's company to
                        // them.
                        if (messengerUser.SystemRoleId.ToLower() != "family")
                        {
                            if (string.IsNullOrEmpty(dataValue))
                            {
                                error += field + " is required when AccountType is not Family. ";
                            }
                            else
                            {
                                messengerUser.CompanyId = int.Parse(dataValue);
                            }
                        }
                        break;
                    case 11:
                        field = "DepartmentId";
                        if (!string.IsNullOrEmpty(dataValue))
                        {
                            messengerUser.DepartmentId = int.Parse(dataValue);
                        }
                        break;
                    case 12:
                        field = "DrivingLicenseNo";
                        messengerUser.DrivingLicenseNo = dataValue;
                        break;
                    case 13:
                        field = "EmergencyContactNo";
                        messengerUser.EmergencyContactNo = dataValue;
                        break;
                    case 14:
                        field = "TitleId";
                        if (!string.IsNullOrEmpty(dataValue))
                        {
                            messengerUser.GenderTitleId = int.Parse(dataValue);
                        }
                        break;
                    case 15:
                        field = "IsActive";
                        if (!string.IsNullOrEmpty(dataValue))
                        {
                            // bool.Parse accepts "true" or "false" in any letter case. An empty
                            // cell makes the user active by default.
                            messengerUser.IsActive = bool.Parse(dataValue);
                        }
                        else
                        {
                            messengerUser.IsActive = true;
                        }

                        break;
                    case 16:
                        field = "IsMan";
                        if (!string.IsNullOrEmpty(dataValue))
                        {
                            messengerUser.IsMan = bool.Parse(dataValue);
                        }
                        break;

                    case 17:
                        field = "IsMarried";
                        if (!string.IsNullOrEmpty(dataValue))
                        {
                            messengerUser.IsMarried = bool.Parse(dataValue);
                        }
                        break;
                    case 18:
                        field = "IranAddress";
                        messengerUser.IranAddress = dataValue;
                        break;
                    case 19:
                        field = "RussiaAddress";

                        messengerUser.RussiaAddress = dataValue;

                        break;
                    case 20:
                        field = "WorkLocationId";
                        if (!string.IsNullOrEmpty(dataValue))
                        {
                            messengerUser.WorkLocationId = int.Parse(dataValue);
                        }
                        break;
                    case 21:
                        field = "RelatedToId";
                        // For family accounts RelatedToId must name the RowNo of another row,
                        // which Import then remaps to that user's real id. Other account types
                        // take the cell as given, even when empty.
                        if (messengerUser.SystemRoleId.ToLower() == "family")
                        {
                            if (string.IsNullOrEmpty(dataValue))
                            {
                                error += field + " is required when AccountType is Family! ";
                            }
                            else
                            {
                                messengerUser.RelatedToId = dataValue;
                            }
                        }
                        else
                        {
                            messengerUser.RelatedToId = dataValue;
                        }
                        break;
                    case 22:
                        field = "RelationShipId";
                        // RelationShipId is required only for family accounts. For other types it
                        // is optional but must be an integer when present.
                        if (messengerUser.SystemRoleId.ToLower() == "family")
                        {
                            if (string.IsNullOrEmpty(dataValue))
                            {
                                error += field + " is required when AccountType is Family! ";
                            }
                            else
                            {
                                messengerUser.RelationShip = int.Parse(dataValue);
                            }

                        }
                        else
                        {
                            if (!string.IsNullOrEmpty(dataValue))
                            {
                                messengerUser.RelationShip = int.Parse(dataValue);
                            }
                        }
                        break;
                    case 23:
                        field = "Position";
                        messengerUser.Position = dataValue;
                        break;
                    case 24:
                        field = "SpouseContactNo";
                        messengerUser.SpouseContactNo = dataValue;
                        break;
                    case 25:
                        field = "SpouseEMail";
                        messengerUser.SpouseEMail = dataValue;
                        break;
                    case 26:
                        field = "SpouseFullName";
                        messengerUser.SpouseFullName = dataValue;
                        break;
                    case 27:
                        field = "SpouseJob";
                        messengerUser.SpouseJob = dataValue;
                        break;
                    case 28:
                        field = "BloodGroup";
                        messengerUser.BloodGroup = dataValue;
                        break;
                    case 29:
                        field = "IsPined";
                        if (!string.IsNullOrEmpty(dataValue))
                        {
                            messengerUser.IsPined = bool.Parse(dataValue);
                        }
                        break;
                    case 30:
                        field = "OrderIdInChatList";

                        if (!string.IsNullOrEmpty(dataValue))
                        {
                            messengerUser.OrderIdInChatList = int.Parse(dataValue);
                        }
                        break;
                    case 31:
                        field = "SOS";
                        if (!string.IsNullOrEmpty(dataValue))
                        {
                            messengerUser.SOS = bool.Parse(dataValue);
                        }
                        break;
                    case 32:
                        field = "CarPlateNo";
                        messengerUser.CarPlateNo = dataValue;
                        break;


                }

            }
            catch (Exception ex)
            {
                // Every exception in the switch becomes a message for the current field, so the
                // row is rejected instead of the whole request failing.
                error += field + " has error(" + ex.Message + "). ";
            }
            return error;
        }

        /// <summary>
        /// Builds the lookup tables shown on the import page so administrators can see which
        /// numeric ids and role names the sheet columns expect. Each list is ordered by id.
        /// </summary>
        private async Task<BaseDataDto> LoadImportData()
        {
            BaseDataDto data = new BaseDataDto();

            var titles = await _messengerContext.GenderTitles.GetAll();
            data.Titles = titles.OrderBy(r => r.Id).Select(r => new NameValue() { Name = r.Title, Value = r.Id }).ToList();

            var companies = await _messengerContext.Companies.GetAll();
            data.Companies = companies.OrderBy(r => r.Id).Select(r => new NameValue() { Name = r.Title, Value = r.Id }).ToList();

            var departments = await _messengerContext.Departments.GetAll();
            data.Departments = departments.OrderBy(r => r.Id).Select(r => new NameValue() { Name = r.Title, Value = r.Id }).ToList();

            var relationships = await _messengerContext.RelationShips.GetAll();
            data.Relations = relationships.OrderBy(r => r.Id).Select(r => new NameValue() { Name = r.Title, Value = r.Id }).ToList();

            var worklocations = await _messengerContext.WorkLocations.GetAll();
            data.WorkLocations = worklocations.OrderBy(r => r.Id).Select(r => new NameValue() { Name = r.Title, Value = r.Id }).ToList();

            var roles = await _messengerContext.Roles.ToListAsync();
            // Roles are listed by name in both Name and Value because the import stores and
            // assigns roles by name, not by id.
            data.AccountTypes = roles.OrderBy(r => r.Id).Select(r => new NameValueString() { Name = r.Name, Value = r.Name }).ToList();

            return data;
        }

        /// <summary>
        /// Opens the edit form for an existing user, or a blank create form when no id is given. An
        /// unknown id returns 404.
        /// </summary>
        public async Task<IActionResult> AddEdit(string userid)
        {

            if (!string.IsNullOrEmpty(userid))
            {
                var userData = await _usersmgr.FindByIdAsync(userid);

                if (userData == null)
                {
                    return NotFound($"Unable to load user with ID '{_usersmgr.GetUserId(User)}'.");
                }
                var data = await LoadAsync(userData);
                data.UserId = userid;
                return View(data);
            }
            else
            {
                // Creating a user also requires the Administrator role, which the class attribute
                // already enforces.
                if (User.IsInRole("Administrator") != true)
                {
                    return Unauthorized();
                }
                var data = await LoadAsync();
                return View(data);
            }

        }

        /// <summary>
        /// Saves the create/edit form. The steps run in order: validation, family-specific
        /// clean-up, copying fields onto the user, create or update, role and password changes,
        /// then an optional profile picture upload. The action redirects to the list when it
        /// succeeds and re-renders the form when it fails.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> AddEdit(UserAddEditDTO Input)
        {
            if (User.IsInRole("Administrator") != true)
            {
                return Unauthorized();
            }
            var currentuserid = HttpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
            var uid = Input.UserId;
            MessengerUser user = null;
            // An empty UserId means create mode, so a fresh user is built. Otherwise the stored
            // user is loaded, and a missing id leads to 404.
            if (string.IsNullOrWhiteSpace(uid))
            {
                user = new MessengerUser();
            }
            else
            {
                user = await _usersmgr.FindByIdAsync(uid);
            }
            if (user == null)
            {
                return NotFound($"Unable to load user with ID '{_usersmgr.GetUserId(User)}'.");
            }

            if (!ModelState.IsValid)
            {
                // On model binding errors the form is rebuilt from the stored user, so the values
                // the administrator submitted are not shown again.
                Input = await LoadAsync(user);
                return View(Input);
            }


            // ValidationHasError adds its messages to ModelState. ShowError then re-renders the
            // form from stored data while keeping those messages.
            if (ValidationHasError(Input))
            {
                return await ShowError(uid, user);
            }

            // Family accounts are stripped of employee-only data and get fixed chat settings,
            // OrderIdInChatList 1000 with no pin and no SOS. Their company is always taken from
            // the related user.
            if (Input.SystemRoleId != null && Input.SystemRoleId.ToLower() == "family")
            {
                Input.IsPined = false;
                Input.OrderIdInChatList = 1000;
                Input.SOS = false;
                Input.DepartmentId = null;
                Input.WorkLocationId = null;
                Input.PersonnelNo = null;
                Input.DrivingLicenseNo = null;
                Input.CarPlateNo = null;
                Input.EmergencyContactNo = null;
                Input.SpouseContactNo = null;
                Input.SpouseEMail = null;
                Input.SpouseFullName = null;
                Input.SpouseJob = null;
                Input.IranAddress = null;
                Input.RussiaAddress = null;
                Input.JoiningDate = null;
                Input.CanCreateGroup = false;
                var related = await _usersmgr.FindByIdAsync(Input.RelatedToId);
                if (related != null)
                {
                    Input.CompanyId = related.CompanyId ?? 0;
                }
                // A related user without a company blocks the save, because the family member's
                // company is copied from that user.
                if ((related!.CompanyId ?? 0) == 0)
                {
                    ModelState.AddModelError("RelatedToId", "Related To user has not company! Please update releate to User before this user!");
                    return await ShowError(uid, user);
                }

            }
            if (User.IsInRole("Administrator"))
            {
                // New users log in with their email. Email and phone are marked confirmed and
                // NormalizedEmail is filled here directly.
                if (string.IsNullOrEmpty(Input.UserId))
                {
                    user.UserName = Input.Email;
                    user.Email = Input.Email;
                    user.EmailConfirmed = true;
                    user.NormalizedEmail = Input.Email.ToUpper();
                    user.PhoneNumberConfirmed = true;
                }
                user.BloodGroup = Input.BloodGroup;
                user.IsPined = Input.IsPined;
                user.OrderIdInChatList = Input.OrderIdInChatList;
                user.SOS = Input.SOS;
                user.CompanyId = Input.CompanyId;
                user.RelatedToId = Input.RelatedToId;
                user.RelationShip = Input.RelationShipId;
                user.Position = Input.Position;
                user.PhoneNumber = Input.PhoneNumber;
                user.FirstName = Input.FirstName;
                user.LastName = Input.LastName;
                user.GenderTitleId = Input.GenderTitleId;
                user.DepartmentId = Input.DepartmentId;
                user.WorkLocationId = Input.WorkLocationId;
                user.PersonnelNo = Input.PersonnelNo;
                user.NationalCode = Input.NationalCode;
                user.DrivingLicenseNo = Input.DrivingLicenseNo;
                user.CarPlateNo = Input.CarPlateNo;
                user.EmergencyContactNo = Input.EmergencyContactNo;
                user.IranAddress = Input.IranAddress;
                user.RussiaAddress = Input.RussiaAddress;
                user.JoiningDate = Input.JoiningDate;
                user.IsActive = Input.IsActive;
                user.IsMarried = Input.IsMarried;
                user.CanCreateGroup = Input.CanCreateGroup;
                // Spouse fields are kept only while IsMarried is true. Unticking it clears any
                // stored spouse data.
                if (user.IsMarried)
                {
                    user.SpouseContactNo = Input.SpouseContactNo;
                    user.SpouseEMail = Input.SpouseEMail;
                    user.SpouseFullName = Input.SpouseFullName;
                    user.SpouseJob = Input.SpouseJob;
                }
                else
                {
                    user.SpouseContactNo = null;
                    user.SpouseEMail = null;
                    user.SpouseFullName = null;
                    user.SpouseJob = null;

                }
                // Extra phone numbers are stored comma-joined in PhoneNumber. For example "111"
                // plus ["222", "333"] is saved as "111,222,333", and LoadAsync splits the value
                // back.
                if (Input.AnotherPhoneNumber != null && Input.AnotherPhoneNumber.Count > 0)
                {
                    user.PhoneNumber = user.PhoneNumber + "," + string.Join(",", Input.AnotherPhoneNumber);
                }

                user.IsMan = Input.IsMan;
            }

            IdentityResult res;
            if (string.IsNullOrEmpty(Input.UserId))
            {
                // Only the "guards" role gets a password on creation. Other users are created
                // without one.
                if (Input.SystemRoleId.ToLower() == "guards")
                {
                    res = await _usersmgr.CreateAsync(user, Input.Password);
                }
                else
                {
                    res = await _usersmgr.CreateAsync(user);
                }
                // After CreateAsync the user has its generated Id. That Id is copied to Input so
                // the later self-edit check compares a real id.
                Input.UserId = user.Id;
            }
            else
            {
                // DateEdited is set only on update, never on create.
                user.DateEdited = DateTime.Now;
                res = await _usersmgr.UpdateAsync(user);

                // A non-empty password for a guard replaces any existing one by removing it and
                // then adding the new one. Only the final AddPasswordAsync result decides the
                // success check below.
                if (Input.SystemRoleId.ToLower() == "guards" && !string.IsNullOrEmpty(Input.Password))
                {
                    var containPassword = await _usersmgr.HasPasswordAsync(user);
                    if (containPassword)
                    {
                        res = await _usersmgr.RemovePasswordAsync(user);
                    }
                    res = await _usersmgr.AddPasswordAsync(user, Input.Password);
                }


                // Every current role is removed after a successful update, so the single role
                // chosen in the form becomes the user's only role once it is added below.
                if (res.Succeeded)
                {
                    IList<string> rol = await _usersmgr.GetRolesAsync(user);
                    await _usersmgr.RemoveFromRolesAsync(user, rol);
                }
            }


            // Identity errors are shown against their error codes, and the form is reloaded from
            // the stored user.
            if (!res.Succeeded)
            {
                foreach (var error in res.Errors)
                {
                    ModelState.AddModelError(error.Code, error.Description);
                }
                Input = await LoadAsync(user);
                return View(Input);
            }


            if (User.IsInRole("Administrator"))
            {
                if (!string.IsNullOrEmpty(Input.SystemRoleId))
                {
                    // Runs for both create and edit. Because of the removal above, an edited user
                    // ends up with exactly the selected role.
                    await _usersmgr.AddToRolesAsync(user, new string[] { Input.SystemRoleId });
                }
            }

            // Any file posted with the form becomes the profile picture. The user is saved a
            // second time to store the new file name.
            var files = HttpContext.Request.Form.Files;
            if (files != null && files.Count > 0)
            {
                var path = Path.Combine(_hostingEnvironment.WebRootPath, "ProfilePics");
                user.ProfilePic = FileService.GetFiles(files.ToList(), path, true);
                await _usersmgr.UpdateAsync(user);
            }

            // Editing your own account refreshes your sign-in cookie so that changed claims and
            // roles take effect right away.
            if (Input.UserId == currentuserid)
            {
                await _signInManager.RefreshSignInAsync(user);
            }

            Input.StatusMessage = "Your profile has been updated";
            return RedirectToAction("Index", "Users", new { area = "Management" });

        }

        /// <summary>
        /// Re-renders the edit view. It uses blank defaults when uid is empty, and otherwise the
        /// stored user's data together with every lookup list.
        /// </summary>
        private async Task<IActionResult> ShowError(string uid, MessengerUser user)
        {
            UserAddEditDTO data;
            if (string.IsNullOrWhiteSpace(uid))
            {
                data = await LoadAsync();
            }
            else
            {
                data = await LoadAsync(user);
            }
            return View(data);
        }

        /// <summary>
        /// Soft delete. The user row stays in the database with IsDeleted set, which hides it from
        /// Index and from LoadAsync's related-user list.
        /// </summary>
        [HttpPost]
        [ValidateAntiForgeryToken]
        public async Task<IActionResult> Delete(string Id)
        {
            var user = await _usersmgr.FindByIdAsync(Id);
            user.IsDeleted = true;
            await _usersmgr.UpdateAsync(user);


            return RedirectToAction("Index", "Users", new { area = "Management" });
        }

        /// <summary>
        /// Adds a ModelState error for each broken form rule and reports whether any were found.
        /// Create-only checks cover the password for guards, the email, the phone and a unique
        /// PersonnelNo. The family and company checks below apply to both create and edit.
        /// </summary>
        private bool ValidationHasError(UserAddEditDTO Input)
        {
            var hasError = false;
            if (string.IsNullOrEmpty(Input.UserId))
            {
                // Only the "guards" role needs a password, and when creating one it must have at
                // least 6 characters.
                if (string.IsNullOrEmpty(Input.Password) && Input.SystemRoleId.ToLower() == "guards")
                {
                    ModelState.AddModelError("Password", "Password is required for guards in create mode!");
                    hasError = true;
                }
                if (!string.IsNullOrEmpty(Input.Password) && Input.Password.Length < 6 && Input.SystemRoleId.ToLower() == "guards")
                {
                    ModelState.AddModelError("Password", "Password must be at least 6 characters length!");
                    hasError = true;
                }
                if (string.IsNullOrEmpty(Input.Email))
                {
                    ModelState.AddModelError("Email", "Email is required!");
                    hasError = true;
                }
                if (string.IsNullOrEmpty(Input.PhoneNumber))
                {
                    ModelState.AddModelError("PhoneNumber", "PhoneNumber is required!");
                    hasError = true;
                }

                // PersonnelNo is required for every role except family. When present it must not
                // match a stored user.
                if (string.IsNullOrEmpty(Input.PersonnelNo))
                {
                    var isvalid = true;
                    if (Input.SystemRoleId != null && Input.SystemRoleId.ToLower() == "family")
                    {
                        isvalid = false;
                    }
                    if (isvalid)
                    {
                        ModelState.AddModelError("PersonnelNo", "Personnel No. is required!");
                        hasError = true;
                    }


                }
                else
                {
                    var exists = _messengerContext.Users.Any(r => r.PersonnelNo == Input.PersonnelNo);
                    if (exists)
                    {
                        ModelState.AddModelError("PersonnelNo", "Personnel No. must be uniquee!");
                        hasError = true;
                    }

                }
            }

            // SystemRoleId is dereferenced without a null check here, so the form is expected to
            // always post a role.
            if (Input.SystemRoleId.ToLower() == "family")
            {
                if (string.IsNullOrEmpty(Input.RelatedToId))
                {
                    ModelState.AddModelError("RelatedToId", "Related To is required!");
                    hasError = true;
                }


                // A zero or null RelationShipId counts as missing.
                if (Input.RelationShipId == 0 || Input.RelationShipId == null)
                {
                    ModelState.AddModelError("RelationShipId", "RelationShip is required!");
                    hasError = true;
                }
            }
            else
            {
                if (Input.SystemRoleId.ToLower() == "guards" && !string.IsNullOrEmpty(Input.Password) && Input.Password.Length < 6)
                {
                    ModelState.AddModelError("Password", "Password must be at least 6 characters length!");
                    hasError = true;
                }

                // Non-family users need a company, and zero marks "none selected".
                if (Input.CompanyId == 0)
                {
                    ModelState.AddModelError("CompanyId", "Company is required!");
                    hasError = true;
                }
            }

            return hasError;
        }
        /// <summary>
        /// Builds the form model from the stored copy of the given user, or from defaults (active,
        /// male, OrderIdInChatList 1000) when the user is null or not found. It then attaches every
        /// drop-down list the view needs.
        /// </summary>
        private async Task<UserAddEditDTO> LoadAsync(MessengerUser user = null)
        {
            UserAddEditDTO data;
            if (user != null)
            {
                var userData = await _usersmgr.FindByIdAsync(user.Id);
                if (userData != null)
                {
                    // Takes the first role row found for the user and resolves it to a role name,
                    // because the form works with role names rather than ids.
                    var sysrole = _messengerContext.UserRoles.FirstOrDefault(r => r.UserId == userData.Id)?.RoleId;
                    var systemrole = _messengerContext.Roles.FirstOrDefault(r => r.Id == sysrole)?.Name;
                    data = new UserAddEditDTO()
                    {
                        Email = userData.Email,
                        PhoneNumber = userData.PhoneNumber,
                        ImageUrl = userData.ProfilePic,
                        CompanyId = userData.CompanyId ?? 0,
                        SystemRoleId = systemrole,
                        IsPined = userData.IsPined,
                        OrderIdInChatList = userData.OrderIdInChatList,
                        SOS = userData.SOS,
                        ContactName = userData.FirstName + " " + userData.LastName,
                        FirstName = userData.FirstName,
                        LastName = userData.LastName,
                        GenderTitleId = userData.GenderTitleId,
                        DepartmentId = userData.DepartmentId,
                        WorkLocationId = userData.WorkLocationId,
                        PersonnelNo = userData.PersonnelNo,
                        NationalCode = userData.NationalCode,
                        DrivingLicenseNo = userData.DrivingLicenseNo,
                        CarPlateNo = userData.CarPlateNo,
                        EmergencyContactNo = userData.EmergencyContactNo,
                        SpouseJob = userData.SpouseJob,
                        SpouseContactNo = userData.SpouseContactNo,
                        SpouseEMail = userData.SpouseEMail,
                        SpouseFullName = userData.SpouseFullName,
                        IranAddress = userData.IranAddress,
                        RussiaAddress = userData.RussiaAddress,
                        JoiningDate = userData.JoiningDate,
                        IsActive = userData.IsActive,
                        IsMarried = userData.IsMarried,
                        IsMan = userData.IsMan,
                        BloodGroup = userData.BloodGroup,
                        RelatedToId = userData.RelatedToId,
                        RelationShipId = userData.RelationShip,
                        CanCreateGroup = userData.CanCreateGroup,
                        Position = userData.Position
                    };
                    // Reverses the comma-joining done on save. "111,222,333" becomes PhoneNumber
                    // "111" and AnotherPhoneNumber ["222", "333"].
                    if ((userData.PhoneNumber ?? "").IndexOf(',') >= 0)
                    {
                        data.AnotherPhoneNumber = userData.PhoneNumber.Split(",").ToList();
                        data.PhoneNumber = data.AnotherPhoneNumber[0];
                        data.AnotherPhoneNumber.RemoveAt(0);
                    }
                }
                else
                {
                    data = new UserAddEditDTO()
                    {
                        OrderIdInChatList = 1000,
                        IsActive = true,
                        IsMan = true
                    };
                }
            }
            else
            {
                data = new UserAddEditDTO()
                {
                    OrderIdInChatList = 1000,
                    IsActive = true,
                    IsMan = true
                };
            }

            data.CompaniesData = new SelectList(await _messengerContext.Companies.GetAll(), "Id", "Title");
            var alltitles = await _messengerContext.GenderTitles.GetAll();
            data.GenderTitles = new SelectList(alltitles.OrderBy(r => r.Id), "Id", "Title");

            // Roles are listed by their Order column, with the name used as both value and text.
            var roles = await _messengerContext.Roles.OrderBy(r => r.Order).ToListAsync();
            data.SystemRolesData = new SelectList(roles, "Name", "Name");
            // Only active, non-deleted users can be chosen as a related user. Each one is labelled
            // "First Last-PersonnelNo" through a projected, unsaved MessengerUser.
            var users = await _messengerContext.Users.Where(r => r.IsDeleted == false && r.IsActive).Select(r => new MessengerUser()
            {
                Id = r.Id,
                UserName = r.FirstName + " " + r.LastName + "-" + r.PersonnelNo
            }).ToListAsync();
            data.RelatedTos = new SelectList(users, "Id", "UserName");

            var worklocation = await _messengerContext.WorkLocations.GetAll();
            data.WorkLocations = new SelectList(worklocation, "Id", "Title");

            var relationships = await _messengerContext.RelationShips.GetAll();
            data.RelationShips = new SelectList(relationships.OrderBy(r => r.Id), "Id", "Title");



            var departments = await _messengerContext.Departments.GetAll();
            data.Departments = new SelectList(departments, "Id", "Title");
            return data;
        }
    /// <summary>
    /// Renders the given text as a PNG QR code with error correction level Q and 20 pixels per
    /// module. The image is passed to the view as a base64 data URI in ViewBag.
    /// </summary>
    public IActionResult CreateQRCode(string QRCode)
        {
            using QRCodeGenerator qrGenerator = new QRCodeGenerator();

            using QRCodeData qrCodeData = qrGenerator.CreateQrCode(QRCode, QRCodeGenerator.ECCLevel.Q, false, false, QRCodeGenerator.EciMode.Default, -1);

            using PngByteQRCode qrCode = new PngByteQRCode(qrCodeData);
            byte[] qrCodeAsByteArr = qrCode.GetGraphic(20);

            ViewBag.Base64EncodeImage =
            String.Format("data:image/png;base64,{0}", Convert.ToBase64String(qrCodeAsByteArr));
            return View();
        }

        /// <summary>
        /// Encodes a bitmap as PNG bytes through a memory stream that is disposed after the bytes
        /// are copied out.
        /// </summary>
        private byte[] GetByteArray(Bitmap qrBitmap)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                qrBitmap.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }
    }

}
