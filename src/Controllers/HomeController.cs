/*
 * Serves the messenger's web pages and JSON endpoints for chats, file uploads, groups, surveys,
 * calls, reactions, profiles and offline sync for mobile clients. Most actions follow the same
 * path: GetUserId resolves the caller from cookie claims or from the Token and UserName headers
 * matched against the memory cache, then a new MessengerRepository or DataAccess is built from the
 * stored connection string, the work is delegated to it, and the result is returned as JSON or a
 * view. The page actions and UserLastSeen first ask the repository whether the caller is invalid,
 * and if so redirect to the Identity logout page. Mobile endpoints do their action and then return
 * a fresh GetDataForOffline payload built from the client's sync markers. A few anonymous
 * endpoints pass a caller-supplied password along instead of using the login.
 */
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Messenger.Models;
using Messenger.Services;
using System.Data;
using System.Diagnostics;
using System.Net;
using System.Security.Claims;
using System.Timers;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using System.Web;
using Newtonsoft.Json;
using Messenger.Repositories;
using Microsoft.EntityFrameworkCore;
using Messenger.Hubs;
using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Caching.Memory;
using IHostingEnvironment = Microsoft.AspNetCore.Hosting.IHostingEnvironment;

namespace Messenger.Controllers
{
    /// <summary>
    /// Holds no per-user state between requests; every action rebuilds its repository or DataAccess
    /// from the injected services, so nothing from one request's repository carries into the next.
    /// </summary>
    public class HomeController : Controller
    {
        private readonly ILogger<HomeController> _logger;
        /// <summary>
        /// Used directly by GroupUsers and GetUserNotifData, and handed to every
        /// MessengerRepository the actions create.
        /// </summary>
        private readonly MessengerContext _messengerContext;
        /// <summary>
        /// Connection string read once in the constructor from the "MessengerContextConnection"
        /// entry; GetConnectionString yields null when that entry is absent, and every DataAccess
        /// and repository receives this value.
        /// </summary>
        private readonly string _cs;
        private readonly IHostingEnvironment _hostingEnvironment;
        /// <summary>
        /// Resolves IMemoryCache inside GetUserId and is also passed on to each repository.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;
        

        public HomeController(ILogger<HomeController> logger, MessengerContext messengerContext, IConfiguration iConfiguration, IHostingEnvironment hostingEnvironment, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _messengerContext = messengerContext;
            _cs = iConfiguration.GetConnectionString("MessengerContextConnection");
            _hostingEnvironment = hostingEnvironment;
            this._serviceProvider = serviceProvider;
        }

         
        /// <summary>
        /// Resolves the caller, then lets the static MessengerRepository.GetMonitorSurveyResult
        /// build the monitoring result for the survey over a new DataAccess. Nothing is awaited, so
        /// the query runs synchronously before the JSON is returned.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> SurveyUserReslt( int surveyId )
        {

            DataAccess dataAccess = new DataAccess(_cs);

            string uid = GetUserId();

            MonitorSurveyResultDto res = MessengerRepository.GetMonitorSurveyResult(surveyId, dataAccess, uid);


            return Json(res);

        }

        /// <summary>
        /// Runs sp_getSurveyInChat for the caller and the selected contact or group id and reads
        /// two result tables: table 0 holds the surveys, table 1 holds answer tallies per survey.
        /// Both lists start empty, so the client always gets the Survey and SurveyResult keys, even
        /// when the procedure returns no rows.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GetSurvey(string fromuser, string selectedContact)
        {
            DataAccess dataAccess = new DataAccess(_cs);

            string uid = GetUserId();

            DataSet ds = dataAccess.ProccessSqlDataset("sp_getSurveyInChat",
                new Microsoft.Data.SqlClient.SqlParameter[] {
                    new Microsoft.Data.SqlClient.SqlParameter("@userid", uid),
                     new Microsoft.Data.SqlClient.SqlParameter("@toUseridOrGroupId",  selectedContact)
                }
                     , CommandType.StoredProcedure);
            List<Survey> res = new List<Survey>();


            List< SurveyResultDto > surveyResult = new List<SurveyResultDto>();





            // A null dataset or one with no tables skips all mapping and returns the two empty
            // lists.
            if (ds != null && ds.Tables.Count > 0)
            {
 
                
                if (ds.Tables[0].Rows.Count > 0)
                {
                    // Each row becomes a Survey with nulls replaced by "", false or 0. The direct
                    // (int) and (bool) casts need the columns to come back as exactly int and bit.
                    // CountOfAnswer goes through its text form instead, so a bigint 7 becomes "7"
                    // and then 7.
                    res =   ds.Tables[0].Select().Select(r => new Survey()
                    {

                        Answer1 = r.IsNull("Answer1") ? "" : r["Answer1"].ToString(),
                        Answer2 = r.IsNull("Answer2") ? "" : r["Answer2"].ToString(),
                        Answer3 = r.IsNull("Answer3") ? "" : r["Answer3"].ToString(),
                        Answer4 = r.IsNull("Answer4") ? "" : r["Answer4"].ToString(),
                        Answer5 = r.IsNull("Answer5") ? "" : r["Answer5"].ToString(),
                        Answer6 = r.IsNull("Answer6") ? "" : r["Answer6"].ToString(),
                        Question = r.IsNull("Question") ? "" : r["Question"].ToString(),
                        ShowResultToUser = r.IsNull("ShowResultToUser") ? false : (bool)r["ShowResultToUser"],
                        AnswerIndex = r.IsNull("AnswerIndex") ? 0 : (int)r["AnswerIndex"],
                        IsDone = r.IsNull("IsDone") ? false : (bool)r["IsDone"],
                        Id = r.IsNull("Id") ? 0 : (int)r["Id"],
                        CountOfAnswer = r.IsNull("CountOfAnswer") ? 0 : int.Parse(r["CountOfAnswer"].ToString())

                    }).ToList();
                }

                   
                // Table 1 holds one row per survey, with a count for each of the six answer slots
                // (FirstRes to SixthRes) and a CountAll total. Nulls map to 0, so a survey with no
                // votes on slot 3 reports ThirdRes = 0.
                if (ds.Tables[1].Rows.Count > 0)
                {
                    try
                    {
                        surveyResult = ds.Tables[1].Select().Select(r => new SurveyResultDto()
                        {

                            SurveyId = r.IsNull("SurveyId") ? 0 : (int)r["SurveyId"],
                            FirstRes = r.IsNull("FirstRes") ? 0 : (int)r["FirstRes"],
                            SecondRes = r.IsNull("SecondRes") ? 0 : (int)r["SecondRes"],
                            ThirdRes = r.IsNull("ThirdRes") ? 0 : (int)r["ThirdRes"],
                            FourthRes = r.IsNull("FourthRes") ? 0 : (int)r["FourthRes"],
                            FifthRes = r.IsNull("FifthRes") ? 0 : (int)r["FifthRes"],

                            SixthRes = r.IsNull("SixthRes") ? 0 : (int)r["SixthRes"],
                            CountAll = r.IsNull("CountAll") ? 0 : (int)r["CountAll"],

                        }).ToList();
                    }
                    catch (Exception ex)
                    {
                        throw;
                    }
                    
                }



            }




            return Json(new
            {
                Survey = res,
                SurveyResult = surveyResult
            });

        }

       


        /// <summary>
        /// Records the caller's choice for a survey through the SetSurveyResult procedure. The
        /// response is always success = true when the call returns; a database error propagates as
        /// an exception instead of a false flag.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> SetSurveyResult(int surveyId , int choiceIndex)
        {
            string uid = GetUserId();

            DataAccess dataAccess = new DataAccess(_cs);

            dataAccess.ProccessNoneQuery("SetSurveyResult",
                new Microsoft.Data.SqlClient.SqlParameter[] {
                    new Microsoft.Data.SqlClient.SqlParameter("uid", uid),
                    new Microsoft.Data.SqlClient.SqlParameter("surveyId", surveyId),
                     new Microsoft.Data.SqlClient.SqlParameter("choiceIndex", choiceIndex)
                }
                     , CommandType.StoredProcedure)
                ;

            return Json(new { success = true });

        }


        /// <summary>
        /// Reads the first row of sp_getUserProfilePicNameAndFamily and builds the thumbnail URL.
        /// For example, ProfilePic "a1.jpg" gives "/ProfilePics/thumbnails/a1.jpg". When the user
        /// has a row but ProfilePic is null, pic stays "". Only an empty result falls back to the
        /// default image.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GetUserPicAndName(string uid)
        {


            DataAccess dataAccess = new DataAccess(_cs);
            
            
            DataTable dt= dataAccess.ProccessSqlValue("sp_getUserProfilePicNameAndFamily",
                new Microsoft.Data.SqlClient.SqlParameter[] {
                    new Microsoft.Data.SqlClient.SqlParameter("uid", uid)
                }
                     , CommandType.StoredProcedure)
                ;

            string profilePic = "";
            string firstname = "";
            string lastname = "";

            if(dt.Rows.Count > 0)
            {
                if (!dt.Rows[0].IsNull("ProfilePic"))
                {
                    // Names and picture are read independently, so a row with only FirstName set
                    // returns that name with an empty last name.
                    profilePic = "/ProfilePics/thumbnails/" + dt.Rows[0]["ProfilePic"].ToString();
                }
                if (!dt.Rows[0].IsNull("FirstName"))
                {
                    firstname = dt.Rows[0]["FirstName"].ToString();
                }
                if (!dt.Rows[0].IsNull("LastName"))
                {
                    lastname = dt.Rows[0]["LastName"].ToString();
                }
            }
            else
            {
                profilePic = "/ProfilePics/thumbnails/user-profile.png";

            }

            return Json(new
            {
                success = true,
                pic = profilePic,
                firstname = firstname,
                lastname = lastname
            });

        }



        /// <summary>
        /// Renders the upload view with no model; the work happens in the upload actions below.
        /// </summary>
        [NativeAuthorize("")]
        public async Task<IActionResult> IndexUpload()
        {
         

            return View();
        }


        /// <summary>
        /// Two ways of finding the caller: a cookie-authenticated user gives the NameIdentifier
        /// claim, while other clients must send the Token and UserName headers. Every failing case
        /// ends in "", and callers pass that empty id straight into their queries.
        /// </summary>
        private string GetUserId()
        {
            if (User.Identity.IsAuthenticated)
            {
                return this.
                         User.FindFirstValue(ClaimTypes.NameIdentifier);
            }
            else
            {

                var userToken = this.Request.Headers["Token"];
                var userName = this.Request.Headers["UserName"];
                string cachedLoginInput = "";






                // Both headers must be present and non-empty; with either one missing, the cache
                // is never consulted and the method returns "".
                if (!string.IsNullOrEmpty(userToken) && !string.IsNullOrEmpty(userName))
                {
                    MessLogginInput loginInput = null;
                    var cache = _serviceProvider.GetService<IMemoryCache>();
                    // The token itself is the cache key, and the entry must be a non-empty string
                    // holding the JSON of a MessLogginInput. A missing entry, an entry of another
                    // type or an empty string all fall through to "".
                    if ((cache.TryGetValue(userToken.ToString(), out cachedLoginInput) && !string.IsNullOrEmpty(cachedLoginInput)
                        ))
                    {
                        loginInput = JsonConvert.DeserializeObject<MessLogginInput>(cachedLoginInput);
                        // The header name must match the cached UserName, ignoring case by
                        // lowering both, so header "UserA" matches cached "usera". A token
                        // presented with another user's name gives "".
                        if (loginInput != null && loginInput.UserName !=null && userName.ToString().ToLower() == loginInput.UserName.ToLower())
                        {
                            return loginInput.UserId;
                        }


                    }

                }


                return "";

            }


        }



        /// <summary>
        /// Reads the group's members for the caller through sp_getGroupUsers via the context, then
        /// rewrites each member's ProfilePic into a thumbnail URL before returning the list.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GroupUsers(Guid groupId)
        {


            string uid = GetUserId();


            var res = await _messengerContext.Messeges.GetQuery<MessengerUserDto>("sp_getGroupUsers",
                   new
                   {

                       userid = uid,
                       grpId = groupId,
                   }
               , System.Data.CommandType.StoredProcedure);


            res.ForEach(r =>
            {

                // A stored name "b2.png" becomes "/ProfilePics/thumbnails/b2.png", and a null
                // picture becomes the default "/ProfilePics/thumbnails/user-profile.png", so every
                // member has a usable URL.
                r.ProfilePic = "/ProfilePics/thumbnails/" + (r.ProfilePic ?? "user-profile.png");

            });






            return Json(res);
        }


        /// <summary>
        /// Returns the repository's seen list for one message, queried on behalf of the caller.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GetSeenListMess(int messId)
        {


            string uid = GetUserId();

            MessengerRepository messengerRepository = new MessengerRepository(_logger, _messengerContext, _cs,
                    _hostingEnvironment, _serviceProvider);
            var res = await messengerRepository.GetSeenListMess(messId, uid);






            return Json(res);
        }



        /// <summary>
        /// Looks up the user given in the request parameter; the caller's own id is not resolved
        /// here.
        /// </summary>
        [NativeAuthorize("")]
        public async Task<IActionResult> GetUserSimpleByUid(string uid)
        {

            MessengerRepository messengerRepository = new MessengerRepository(_logger, _messengerContext, _cs,
                       _hostingEnvironment, _serviceProvider);
            var res = await messengerRepository.GetUserSimpleByUid(uid);






            return Json(res);
        }



        /// <summary>
        /// Returns the caller's contacts as built by the repository's AllContact.
        /// </summary>
        [NativeAuthorize("")]
        public async Task<IActionResult> AllContact()
        {


            string uid = GetUserId();


            MessengerRepository messengerRepository = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
            var res = await messengerRepository.AllContact(uid);





            return Json(res);
        }



        /// <summary>
        /// Returns a contact's last-seen time under the key timestampLast. An invalid caller gets a
        /// redirect to the Identity logout page instead of JSON, so script clients must handle a
        /// redirect response too.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> UserLastSeen(string contactId)
        {


            string userid = GetUserId();



            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);

            var isUserInvalid = await rep.CheckUserIsInvalid(userid);

            if (isUserInvalid)
            {
                return RedirectToPage("/Account/Logout", new { area = "Identity" });
            }


            var lastSeen = await rep.UserLastSeen(contactId, userid);




            return Json(new
            {
                timestampLast = lastSeen
            });
        }



        /// <summary>
        /// uid is the profile being viewed, and userid is the viewer. The validity check runs
        /// before the profile is loaded, so an invalid viewer never reaches the repository query.
        /// </summary>
        [NativeAuthorize("")]
        public async Task<IActionResult> Profile(string uid, int? minimumId, bool IsGroup = false)
        {
            string userid = GetUserId();


            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);

            var isUserInvalid = await rep.CheckUserIsInvalid(userid);

            if (isUserInvalid)
            {
                return RedirectToPage("/Account/Logout", new { area = "Identity" });
            }



            var res = await rep.Profile(uid, minimumId, IsGroup, userid);


            return View(res);
        }


        /// <summary>
        /// Takes the contact id from a JSON body; DeleteUserChat below makes the same repository
        /// call with the id from form or query binding. Both reply success = true whenever
        /// DeleteChat returns without throwing.
        /// </summary>
        [HttpPost]
        [NativeAuthorize("")]
        public async Task<IActionResult> DeleteChat([FromBody] DeleteChatDto dataInput)
        {

            string uid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);

            await rep.DeleteChat(dataInput.contactId, uid);


            return Json(new
            {
                success = true
            });

        }

        /// <summary>
        /// Form and query variant of DeleteChat for clients that do not post JSON.
        /// </summary>
        [HttpPost]
        [NativeAuthorize("")]
        public async Task<IActionResult> DeleteUserChat(string contactId)
        {

            string uid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);

            await rep.DeleteChat(contactId, uid);

            return Json(new
            {
                success = true
            });

        }

        /// <summary>
        /// Open to anonymous callers: the user comes from userId, and wPass goes to the repository
        /// with the position data. A null timestamp from the repository gives an empty 200 instead
        /// of JSON, so clients must accept both shapes.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public async Task<IActionResult> GpsAndUserData(double latD, double longD, string gpsData, string userId, string wPass)
        {
            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);

            var updateTimeStamp = await rep.GpsAndUserData(latD, longD, gpsData, userId, wPass);





            if (updateTimeStamp != null)
            {
                return Json(new
                {
                    updateTimeStamp = updateTimeStamp
                });
            }

            return Ok();
        }


        /// <summary>
        /// Anonymous; the repository checks wPass and marks the notification seen, and its result
        /// is returned unchanged as Success.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public async Task<IActionResult> SeenNotif(string uid, int notifId, string wPass)
        {
            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);

            var pass = await rep.SeenNotif(uid, notifId, wPass);





            return Json(new
            {
                Success = pass
            });
        }

        /// <summary>
        /// FindAsync looks the user up by primary key and yields null for an unknown id; that null
        /// is passed to GetUserNotifData as is. A null result gives an empty 200, otherwise the
        /// four notification fields are returned.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public async Task<IActionResult> GetUserNotifData(string userId, string wPass)
        {
            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);

            var user = await _messengerContext.Users.FindAsync(userId);

            var data = await rep.GetUserNotifData(user, wPass);





            // data is a nullable value, so its fields are read through Value once the null check
            // has passed.
            if (data != null)
            {
                return Json(new
                {
                    showInboxNotif = data.Value.showInboxNotif,
                    lastSeen = data.Value.lastSeen,
                    isLocationStatus = data.Value.isLocationStatus,
                    status = data.Value.status,
                });
            }

            return Ok();
        }

        /// <summary>
        /// Stores the permission flags in session as "True" or "False", marks the session as
        /// Android, then sends the client to Index. Any code that reads these keys later must
        /// compare against those exact strings.
        /// </summary>
        [NativeAuthorize("")]
        public async Task<IActionResult> SetPermissionList(bool IsCameraPermission, bool IsMicrophonePermission, string androidApkVersion)
        {


            HttpContext.Session.SetString("IsCameraPermission", IsCameraPermission.ToString() ?? "");
            HttpContext.Session.SetString("IsMicrophonePermission", IsMicrophonePermission.ToString() ?? "");
            HttpContext.Session.SetString("IsAndroid", true.ToString() ?? "");



            return RedirectToAction("Index", "Home");
        }

        /// <summary>
        /// Without showInChat, builds the normal chat page, optionally focused on id. With
        /// showInChat, builds the page around that item instead. Both paths render the same Index
        /// view with a model from the repository, and both run only after the invalid-user check.
        /// </summary>
        [NativeAuthorize("")]
        public async Task<IActionResult> Index(int? id, int? showInChat)
        {

            string userid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                       _hostingEnvironment, _serviceProvider);

            var isUserInvalid = await rep.CheckUserIsInvalid(userid);

            if (isUserInvalid)
            {
                return RedirectToPage("/Account/Logout", new { area = "Identity" });
            }


            ChatDTO m;

            if (!showInChat.HasValue)
            {

                m = await rep.IndexNormalData(userid, id);


                return View(m);
            }


            var showInChatModel = await rep.IndexShowInChat(showInChat, userid);




            return View(showInChatModel);
        }





        /// <summary>
        /// Binds the Group from the form and creates it with the caller as creator; the reply is
        /// success = true whenever CreateGroup does not throw.
        /// </summary>
        [HttpPost]
        [NativeAuthorize("")]
        public async Task<IActionResult> CreateGroup(Group DataInput)
        {
            string uid = GetUserId();
            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                       _hostingEnvironment, _serviceProvider);
            await rep.CreateGroup(DataInput, uid);




            return Json(new
            {
                success = true
            });

        }

        /// <summary>
        /// Does no work; an empty 200 reaches the client only after the request gets through the
        /// action's filters, so it can serve as a connectivity check.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> IsConnected()
        {
            return Ok();
        }


        /// <summary>
        /// The body may be up to 100,000,000 bytes. The files are saved first, and the returned
        /// file-name string is then sent as a file message (isfile true) to the contact with the
        /// optional reply and caption. The JSON is the Body of the first message sendMess created.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]

        [RequestSizeLimit(100_000_000)]
        public async Task<IActionResult> UploadFiles(string contactId, string replyId = null, string caption = null)
        {
            _logger.LogInformation("UploadFiles first. contactId:" + contactId + ",replyId:" + replyId);
            var files = Request.Form.Files;
            if (files != null)
            {
                _logger.LogInformation("UploadFiles first. files.Count:" + files.Count);
            }
            _logger.LogInformation("before create MessengerRepository");
            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                       _hostingEnvironment, _serviceProvider);

            _logger.LogInformation("before rep.UploadFiles");

            // Files are written to storage before the caller is resolved, so they are saved even
            // if GetUserId yields "".
            string serverFileNames = rep.UploadFiles(files);

            string uid = GetUserId();


            _logger.LogInformation("FileNames:" + serverFileNames);

            _logger.LogInformation("before rep.sendMess");


            var messIdlst = await rep.sendMess(serverFileNames, contactId, true, replyId, null, null, uid,caption);

            _logger.LogInformation("after rep.sendMess");

            // First() throws InvalidOperationException if sendMess returns no messages; otherwise
            // the stored Body replaces the raw file-name string.
            serverFileNames = messIdlst.First().Body;


            return Json(serverFileNames);
        }

        /// <summary>
        /// Same save-and-send flow as UploadFiles, with fields from the bound DTO, followed by a
        /// sync payload so the mobile client refreshes in the same round trip.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        [RequestSizeLimit(100_000_000)]
        public async Task<IActionResult> UploadFilesForMobile(UploadFileMobileDto datainput)
        {
            _logger.LogInformation("UploadFiles first. contactId:" + datainput.contactId + ",replyId:" + datainput.replyId);
            var files = Request.Form.Files;
            if (files != null)
            {
                _logger.LogInformation("UploadFiles first. files.Count:" + files.Count);
            }
            _logger.LogInformation("before create MessengerRepository");
            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                       _hostingEnvironment, _serviceProvider);

            _logger.LogInformation("before rep.UploadFiles");

            string serverFileNames = rep.UploadFiles(files);

            string uid = GetUserId();


            _logger.LogInformation("FileNames:" + serverFileNames);

            _logger.LogInformation("before rep.sendMess");


            var messIdlst = await rep.sendMess(serverFileNames, datainput.contactId, true, datainput.replyId, null, null, uid, datainput.fileCaption);

            _logger.LogInformation("after rep.sendMess");

            serverFileNames = messIdlst.First().Body;


            // DateTime.Parse throws FormatException on a malformed lastChangeOfUser. By then the
            // files are saved and the message is sent, so a retry would send it again.
            var lastChangeOfUser = DateTime.Parse(datainput.lastChangeOfUser);
            // minId, lastChangeOfUser and MinIdOfBody are the client's sync markers; the
            // repository uses them to pick what the client still lacks.
            var data = await rep.GetDataForOffline(uid, datainput.minId, lastChangeOfUser, datainput.MinIdOfBody);


            return Json(data);
        }





        /// <summary>
        /// Marks messages from the contact as seen by the caller and returns the repository result
        /// as JSON; exceptions propagate to the pipeline.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> SeenMessege(string contactId)
        {

            try
            {


                string uid = GetUserId();

                MessengerRepository messengerRepository = new MessengerRepository(_logger, _messengerContext, _cs,
                    _hostingEnvironment, _serviceProvider);




                var res = await messengerRepository.SeenMessege(contactId, uid);




                return Json(res);
            }
            catch (Exception ex)
            {
                throw;
            }




        }

        /// <summary>
        /// Records the call in the log, then returns the sync payload with calllogupdate set. Any
        /// exception, including a bad lastChangeOfUser, comes back as a 200 JSON body holding only
        /// message, so clients have to check for that key.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> CallLogUpdateMobile([FromBody] CallLogUpdateInput dataInut)
        {
            try
            {

                MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                    _hostingEnvironment, _serviceProvider);
                string uid = GetUserId();
                await rep.CallLogUpdate(dataInut.Status, dataInut.ToUser,
                    dataInut.IsVideo, dataInut.duration, uid);
                var lastChangeOfUser = DateTime.Parse(dataInut.lastChangeOfUser);
                // The null argument fills the repository's positional parameter before
                // calllogupdate; only the call-log flag differs from the plain sync request.
                var data = await rep.GetDataForOffline(uid, dataInut.minId, lastChangeOfUser, dataInut.MinIdOfBody,null,calllogupdate :true);

                return Json(data);
            }
            catch (Exception ex)
            {
                return Json(new
                {
                    message = ex.Message
                });
            }
           



        }





        /// <summary>
        /// Responds to any HTTP method since no verb attribute is set. IsVideo defaults to false
        /// and duration to null when omitted. Errors come back as a message object with status 200.
        /// </summary>
        [NativeAuthorize("")]
        public async Task<IActionResult> CallLogUpdate(int Status, string ToUser, bool IsVideo = false, double? duration = null)
        {
            try
            {
                MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                    _hostingEnvironment, _serviceProvider);
                string uid = GetUserId();
                return Json(await rep.CallLogUpdate(Status, ToUser, IsVideo, duration, uid));



            }
            catch (Exception ex)
            {
                return Json(new
                {
                    message = ex.Message
                });
            }




        }




        /// <summary>
        /// Searches the caller's content by key; on error the response is the bare exception
        /// message as a JSON string rather than a result list.
        /// </summary>
        [NativeAuthorize("")]
        public async Task<IActionResult> GetSearchContent(string searchKey)
        {

            try
            {

                string uid = GetUserId();


                MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                    _hostingEnvironment, _serviceProvider);
                var res = await rep.GetSearchContent(searchKey, uid);



                return Json(res);
            }
            catch (Exception ex)
            {
                return Json(ex.Message);
            }




        }




        /// <summary>
        /// Returns the repository's call data for the caller; on error, the exception message as a
        /// JSON string.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GetCall()
        {

            try
            {

                string uid = GetUserId();

                MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                    _hostingEnvironment, _serviceProvider);
                var res = await rep.GetCall(uid);


                return Json(res);
            }
            catch (Exception ex)
            {
                return Json(ex.Message);
            }




        }


        /// <summary>
        /// Saves the bio from the JSON body for the caller and echoes the repository's success
        /// flag.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> SetBio([FromBody] BioDto dataInput)
        {
            string uid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                    _hostingEnvironment, _serviceProvider);
            var Success = await rep.SetBio(dataInput.Bio, uid);



            return Json(new { Success = Success });
        }


        /// <summary>
        /// Anonymous; the reset runs only when WSPass equals the fixed literal under an exact,
        /// case-sensitive comparison. Any other value gets a 400 with a text message, and the
        /// repository's result is returned as success.
        /// </summary>
        [AllowAnonymous]
        [HttpPost]
        public async Task<IActionResult> ForgetPassword([FromBody] ForgetPasswordDto dataInput)
        {

            if (dataInput.WSPass == "<WS_PASSWORD>")
            {

                MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                    _hostingEnvironment, _serviceProvider);
                var res = await rep.ForgetPassword(dataInput.email);

                return Json(new
                {
                    success = res
                });
            }



            return BadRequest("The password is invalid!");

        }



        /// <summary>
        /// Returns the caller's contacts and groups in the shape the offline client stores.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GetAllContactAndGroupsOffline()
        {
            string uid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
            var res = await rep.GetAllContactAndGroupsOffline(uid);

            return Json(res);
        }


        /// <summary>
        /// Main sync endpoint: parses the client's last-change time, fills in a missing
        /// message-body marker, and returns whatever the repository reports as changed since those
        /// markers.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GetDataForOffline([FromBody] OfflineInputDto dataInput)
        {

            string uid = GetUserId();


            var lastChangeOfUser = DateTime.Parse(dataInput.lastChangeOfUser);

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);

            // A client that sends an access id (minId) but no body id gets MinIdOfBody looked up
            // from that access id. For example, minId 120 with MinIdOfBody 0 resolves the message
            // id behind access record 120. With both at 0, no lookup runs.
            if ((dataInput.MinIdOfBody == 0) && (dataInput.minId != 0)) {

                dataInput.MinIdOfBody = await rep.GetMessegeidByMessegeAccessId(dataInput.minId);
            }

            var data = await rep.GetDataForOffline(uid, dataInput.minId, lastChangeOfUser, dataInput.MinIdOfBody);



            return Json(data);
        }

        /// <summary>
        /// The repository decides whether the caller may read the file and returns null when not,
        /// which becomes 401. A stream is sent as application/octet-stream with fileName as the
        /// download name; fileType and th go to the repository unchanged.
        /// </summary>
        [NativeAuthorize("")]
        public async Task<IActionResult> GetFile(string fileName, string fileType, bool th = false)
        {
            try
            {
                MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                     _hostingEnvironment, _serviceProvider);

                string userid = GetUserId();


                var stream = await rep.GetFileAsync(userid, fileName, fileType, th);

                if (stream != null)
                {
                    return File(stream, "application/octet-stream", fileName);
                }
                else
                {
                    return Unauthorized();
                }
            }
            catch (Exception ex)
            {
                throw;
            }



        }

        /// <summary>
        /// Mobile send: the text is HTML-encoded, the message is sent, and the sync payload comes
        /// back in the same response. Errors return the exception message as a JSON string.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> sendMessMobile([FromBody] SendMessMobileDto dataInput
                                                       )
        {
            try
            {

                // Encoding happens before storage, so "<b>hi</b>" is stored as
                // "&lt;b&gt;hi&lt;/b&gt;", and clients must show it without decoding it into
                // markup.
                dataInput.mess = HttpUtility.HtmlEncode(dataInput.mess);

                string uid = GetUserId();

                MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
                var lastChangeOfUser = DateTime.Parse(dataInput.lastChangeOfUser);

                var data = await rep.sendMessMobile(dataInput.mess,
                     dataInput.contactId, dataInput.minId, lastChangeOfUser,
                     dataInput.isfile, dataInput.replyId, dataInput.forwardId, dataInput.editId, uid, dataInput.MinIdOfBody);

                return Json(data);
            }
            catch (Exception ex)
            {
                return Json(ex.Message);
            }
        }

        /// <summary>
        /// Web send: the text is HTML-encoded before the repository stores it, and the list of
        /// created messages is returned. replyId, forwardId and editId pass through, with null
        /// meaning none.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> sendMess(string mess, string contactId,
                                                        bool isfile = false, string? replyId = null,
                                                        string? forwardId = null, string? editId = null)
        {
            try
            {

                mess = HttpUtility.HtmlEncode(mess);

                string uid = GetUserId();



                MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);

                var messIdlst = await rep.sendMess(mess, contactId,
                    isfile, replyId, forwardId, editId, uid);


                return Json(messIdlst);
            }
            catch (Exception ex)
            {
                return Json(ex.Message);
            }
        }










        private void sendFirebaseMessAsync(string fCMToken, string username)
        {

        }

        private void sendFirebaseVoiceFileAsync(string fCMToken, string username)
        {

        }

        private void sendFirebaseFileAsync(string fCMToken, string username)
        {

        }

        /// <summary>
        /// Posts one notification to the Firebase Cloud Messaging send endpoint from a timer
        /// thread, about two seconds after the call. The JSON body carries the device token in to
        /// and the title and body under notification. The apiKey and messagingSenderId from
        /// firebaseData become the Authorization and Sender headers. The server's reply is read and
        /// discarded, and any exception is caught and dropped, so the caller learns nothing about
        /// delivery.
        /// </summary>
        private static void SendAppNotifAsync(string firebaseToken, string title, string body,FirebaseData firebaseData)
        {
            // The 10000 ms given here is replaced by the 2000 ms Interval set below before the
            // timer is enabled, so the first Elapsed fires after about two seconds.
            System.Timers.Timer aTimer = new System.Timers.Timer(10000);

            // Hook up the Elapsed event for the timer. 
            aTimer.Elapsed += (object? s, ElapsedEventArgs e) =>
            {
                try
                {


                    // A System.Timers.Timer repeats by default; disabling it at the start of the
                    // handler makes the request go out once per call.
                    aTimer.Enabled = false;

                    var applicationID = firebaseData.apiKey;
                    var senderId = firebaseData.messagingSenderId;



                    var deviceId = firebaseToken;
                    WebRequest tRequest = WebRequest.Create("https://fcm.googleapis.com/fcm/send");
                    tRequest.Method = "post";
                    tRequest.ContentType = "application/json";

                    var data = new
                    {
                        to = deviceId,
                        notification = new
                        {
                            body = body,
                            title = title,

                        }
                    };






                    var json = JsonConvert.SerializeObject(data);
                    Byte[] byteArray = Encoding.UTF8.GetBytes(json);
                    // WebHeaderCollection.Add accepts a single "name:value" string and splits it
                    // at the colon into header and value.
                    tRequest.Headers.Add(string.Format("Authorization:key={0}", applicationID));
                    tRequest.Headers.Add(string.Format("Sender:id={0}", senderId));
                    // ContentLength must be set before GetRequestStream, because the length is
                    // fixed once the body stream is opened.
                    tRequest.ContentLength = byteArray.Length;

                    using (Stream dataStream = tRequest.GetRequestStream())
                    {
                        dataStream.Write(byteArray, 0, byteArray.Length);

                        // GetResponse completes the request, so the body must be fully written to
                        // dataStream before this point.
                        using (WebResponse tResponse = tRequest.GetResponse())
                        {
                            using (Stream dataStreamResponse = tResponse.GetResponseStream())
                            {
                                using (StreamReader tReader = new StreamReader(dataStreamResponse))
                                {
                                    String sResponseFromServer = tReader.ReadToEnd();
                                }
                            }
                        }
                    }
                }
                catch (Exception)
                {
                }




            };

            // Set the Interval to 2 seconds.
            aTimer.Interval = 2000;
            aTimer.Enabled = true;
        }


        /// <summary>
        /// Returns the reactions recorded on the message with this access id, as seen by the
        /// caller.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> ReactionReport(string messageAccessId)
        {
            string uid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                    _hostingEnvironment, _serviceProvider);

            var res = await rep.ReactionReport(messageAccessId,uid);

            return Json(res);
        }


        /// <summary>
        /// Returns the surveys belonging to the caller.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GetUserSurvay()
        {


            string uid = GetUserId();


            MessengerRepository messengerRepository = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
            var res = await messengerRepository.GetUserSurvay(uid);





            return Json(res);
        }


        /// <summary>
        /// Creates or updates a survey from form binding. The repository decides which, and the id
        /// it returns is sent back so the client can refer to a new survey.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> AddEditSurvay(Survey item)
        {
            string uid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
            var lastSurvayId = await rep.AddEditSurvayData(item, uid);

            return Json(new
            {
                success = true ,
                id = lastSurvayId
            });
        }

        /// <summary>
        /// Stores the caller's emoji reaction on the message and returns the user id the repository
        /// reports, for the client to notify.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> SendEmoji(string messid, string emj)
        {
            string uid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
            var userid = await rep.SendEmoji(messid, emj, uid);
            return Json(new { userId = userid });
        }


        /// <summary>
        /// Queries emoji data between the two user ids supplied by the client.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GetEmoji(string originalUserId, string selectedUserId)
        {
            string uid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
            var res = await rep.GetEmoji(originalUserId, selectedUserId);
            return Json(new
            {
                data = res
            });
        }




        /// <summary>
        /// Deletes a message on the caller's behalf and returns the repository result unchanged.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> DelMess(string messid)
        {
            string uid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                    _hostingEnvironment, _serviceProvider);
            var res=await rep.DelMess(messid, uid);

            return Json(res);
        }


        /// <summary>
        /// Saves the caller's status text and replies with an empty 200.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> SetStatus(string status)
        {
            string uid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
            await rep.SetStatus(status, uid);




            return Ok();
        }


        /// <summary>
        /// Carries no NativeAuthorize attribute, so uid comes only from the cookie or the cached
        /// token and may be "". The uploaded audio and the target user go to the repository.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> VoiceRecorder(IFormFileCollection audio_data, string user)
        {
            string uid = GetUserId();

            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
            var res = await rep.VoiceRecorder(uid, audio_data, user);

            return Json(res);
        }




        /// <summary>
        /// Stores the coordinates and address text for the caller and replies with an empty 200.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> SaveAddress(double Latitude, double Longitude, string Address)
        {

            string uid = GetUserId();



            MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
            await rep.SaveAddressData(Latitude, Longitude, Address, uid);

            return Ok();
        }

        /// <summary>
        /// Pages a conversation: minId is passed as text, messAccId can aim at a specific message
        /// access record, and IsGroup switches between a contact and a group conversation. Errors
        /// return the exception message as a JSON string.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GetContactMessage(string minId, string contactId, int? messAccId = null, bool IsGroup = false)
        {

            try
            {
                string uid = GetUserId();

                MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
                var res = await rep.GetContactMessage(minId, contactId, messAccId, IsGroup, uid);






                return Json(res);
            }
            catch (Exception ex)
            {
                return Json(ex.Message);
            }
        }

        /// <summary>
        /// Same page as GetContactMessage plus the contact's last-seen time in one response. The
        /// two repository calls run one after the other on the same repository instance.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GetContactMessageWithLastSeen(string minId, string contactId, int? messAccId = null, bool IsGroup = false)
        {

            try
            {
                string uid = GetUserId();

                MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);

                MessegeCompactDto res = new MessegeCompactDto();


                res.res = await rep.GetContactMessage(minId, contactId, messAccId, IsGroup, uid);
                res.UserLastSeen = await rep.UserLastSeen(contactId, uid);

                return Json(res);
            }
            catch (Exception ex)
            {
                return Json(ex.Message);
            }
        }


        /// <summary>
        /// Searches accounts for the caller; failures come back as an object with message, not as
        /// an HTTP error status.
        /// </summary>
        [NativeAuthorize("")]
        [HttpPost]
        public async Task<IActionResult> GetAccounts(string searchKey)
        {




            try
            {

                string uid = GetUserId();


                MessengerRepository rep = new MessengerRepository(_logger, _messengerContext, _cs,
                        _hostingEnvironment, _serviceProvider);
                var res = await rep.GetAccounts(searchKey, uid);

                return Json(res);
            }
            catch (Exception ex)
            {
                return Json(new { message = ex.Message });
            }
        }



        /// <summary>
        /// Marked no-store so the browser never caches an error page. A status code, when given,
        /// goes to the view through ViewBag. The request id is the current Activity id, or the
        /// connection's trace identifier when no Activity is running.
        /// </summary>
        [ResponseCache(Duration = 0, Location = ResponseCacheLocation.None, NoStore = true)]
        public IActionResult Error(int? statusCode, string badurl)
        {

            if (statusCode.HasValue)
            {
                ViewBag.statusCode = statusCode;
            }

            return View(new ErrorViewModel { RequestId = Activity.Current?.Id ?? HttpContext.TraceIdentifier });
        }

    }
}
