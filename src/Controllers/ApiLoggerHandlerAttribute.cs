/*
 * Contains a request middleware, an API controller for guard logins and QR code scans, and the
 * data models they use. The middleware logs most POST requests, strips two response headers, and
 * then passes the request on. Each login checks the password against the stored salt and creates a
 * GUID token. The token is cached in IMemoryCache with the serialized login input. GetByQRCode
 * accepts a request only when its Token header maps to a cached entry whose UserName matches the
 * UserName header. A client must therefore call a login route before scanning. Mobile/Login also
 * stores a session row, and User/Logout removes the cached token when the logout procedure reports
 * success.
 */
using Microsoft.AspNetCore.Identity;
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using System;
using System.Globalization;
using System.Threading.Tasks;
using Messenger.Models;
using Microsoft.Extensions.Logging;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using System.Data;
using System.Collections.Generic;
using System.Linq;

namespace Messenger.Controllers
{
    /// <summary>
    /// It has no members, so it only marks the types it is placed on, such as GuardAPIController.
    /// </summary>
    class ApiLoggerHandlerAttribute : Attribute
    {
        

    }

    public class BCryptHasher
    {
        /// <summary>
        /// A new salt is generated at work factor 11 with revision 'b' on each call, so the same
        /// password gives a different hash each time. The salt and cost are embedded in the
        /// returned string.
        /// </summary>
        public static string Encrypt(string pass) {
            return BCrypt.Net.BCrypt.HashPassword(pass, BCrypt.Net.BCrypt.GenerateSalt(11, 'b'));
        }
    }

    public class CallLogUpdateInput
    {
        public int Status { get; set; }
        public string ToUser { get; set; }
        public bool IsVideo { get; set; }
        /// <summary>
        /// Nullable, so an absent duration binds to null; minId and MinIdOfBody bind to 0 when
        /// absent.
        /// </summary>
        public double? duration { get; set; }

        /// <summary>
        /// فقط از اندروید ارسال میشه چون در وضعیت محوو شد بودن صفحه آی دی مکسیمم پیامی که باید دیده شده ثبت شود از اینور ارسال میشود
        /// </summary>
        public int minId { get; set; }

        /// <summary>
        /// در محیط وب ارسال میشه که چون بر روی آن صفحه نمایش هستیم تمام نیازمندی های آن مراحل دریافت و خوانده
        /// شدن باید بی رو پیگیری شود. اما در اندروید چون بک گراند هست نیازمند نیستیم و بدنه کال باید دیده شده شود
        /// </summary>
        public int MinIdOfBody { get; set; }

        /// <summary>
        /// این متغییر زمانی هینی که مسیج شصرح منفعل میشه ارسال میشه
        /// بوسیله رابط و می آید که آیا مسیج دیده شده است یا خیر
        /// suspended-->TRUE messageRow__seen
        /// </summary>
        public string lastChangeOfUser { get; set; }
    }

    public class CustomMiddleware
    {
        /// <summary>
        /// Next delegate in the pipeline, set once by the constructor and invoked at the end of
        /// every request.
        /// </summary>
        RequestDelegate _next;

        public CustomMiddleware(RequestDelegate next)
        {
            _next = next;
        }

        /// <summary>
        /// ASP.NET Core resolves the parameters after HttpContext from dependency injection on each
        /// request.
        /// </summary>
        public async Task InvokeAsync(HttpContext context, Microsoft.Extensions.Configuration.IConfiguration iConfiguration, IServiceProvider serviceProvider)
        {
            // Both sides are lowercased, so the check is a case-insensitive substring match. Any
            // URL containing "home/uploadfile" is skipped, and that includes
            // "home/uploadfilesformobile", so the second test alone covers both upload routes.
            if (context.Request.Method.ToLower() == "post" && !LoggerHandlerMethod.Url(context.Request).ToLower().Contains("Home/UploadFilesForMobile".ToLower()) && !LoggerHandlerMethod.Url(context.Request).ToLower().Contains("Home/UploadFile".ToLower()))
            {
                // A fresh logger object is built for every logged request rather than shared.
                var logger = new Messenger.Controllers.LoggerHandlerAttribute(iConfiguration, serviceProvider);
                try
                {
                    // This runs before the rest of the pipeline, so it sees the request before any
                    // action has executed.
                    logger.OnActionExecuted(context);
                }
                catch (Exception ex)
                {
                    // A logging failure is handed to OnException and does not stop the request.
                    logger.OnException(ex, context);
                }
            }

            try
            {
                // Header removal is wrapped in try/catch so that a failure here never blocks the
                // request.
                context.Response.Headers.Remove("X-Powered-By");
            }
            catch (Exception)
            {
            }

            try
            {
                context.Response.Headers.Remove("Server");
            }
            catch (Exception)
            {
            }
            // Reached on every request, whether or not it was logged and whether or not logging
            // threw.
            await this._next(context);
        }

    }

    [Microsoft.AspNetCore.Mvc.Route("api")]
    [Microsoft.AspNetCore.Mvc.ApiController]
    [Messenger.Controllers.ApiLoggerHandler]
    public class GuardAPIController : ControllerBase
    {
        #region [- Fields -]
        private UserManager<MessengerUser> _usersmgr;
        private IMemoryCache _memoryCache;
        private MessengerContext _messengerContext;


        #endregion

        #region [- Public Constructors And Distructor -]
        /// <summary>
        /// All three dependencies come from dependency injection and are kept for the lifetime of
        /// the controller instance.
        /// </summary>
        public GuardAPIController(UserManager<MessengerUser> usersmgr, Microsoft.Extensions.Caching.Memory.IMemoryCache memoryCache, MessengerContext messengerContext)
        {
            _usersmgr = usersmgr;
            _memoryCache = memoryCache;
            _messengerContext = messengerContext;
        }


        #endregion

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Microsoft.AspNetCore.Mvc.Route("Mobile/Login")]

        public async Task<IActionResult> Login(MessLogginInput input)
        {
            // WSPass is compared to a fixed string first. On a mismatch the response is a plain
            // text 400 rather than a MobileLoginResult.
            if (input.WSPass == "<WS_PASSWORD>")
            {
                MobileLoginResult res = new MobileLoginResult();
                bool resPass = false;

                MessengerUser user = await _usersmgr.FindByEmailAsync(input.UserName);
                if (user != null)
                {
                    // The stored salt is appended to the submitted password before the check. For
                    // example, password "abc" with Salt "x1" is checked as "abcx1". An unknown
                    // e-mail leaves resPass false and gives the same message as a wrong password.
                    resPass = await _usersmgr.CheckPasswordAsync(user, input.Password + user.Salt);
                }

                if (resPass)
                {
                    System.Guid guidToken = System.Guid.NewGuid();
                    // The password is cleared before the input is serialized into the cache, so
                    // the cached JSON holds no password.
                    input.Password = null;

                    // Expiry is one year from local server time. The same value is used for both
                    // the cache entry and the session row.
                    input.ExpDate = DateTime.Now + new TimeSpan(365, 0, 0, 0);
                    input.UserId = user.Id;

                    _memoryCache.Set(guidToken.ToString(), Newtonsoft.Json.JsonConvert.SerializeObject(input), input.ExpDate);
                    // Besides the cache entry, the token, expiry and user id are stored as a
                    // MobileSessionData row.
                    await _messengerContext.MobileSessionDatas.Insert(new Messenger.Models.MobileSessionData() { Token = guidToken, ExpDate = input.ExpDate, UserId = user.Id }, false, true);

                    res.Data = new MobileLoginData() { Token = guidToken.ToString(), login = true, UserName = user.UserName, UserId = user.Id, CanCreateGroup = user.CanCreateGroup };
                    res.ResultCode = 200;
                    return Ok(res);
                }
                else
                {
                    res.ResultCode = 400;
                    res.Data = null;
                    res.Message = "نام کاربری یا رمز عبور اشتباه است";
                    return BadRequest(res);
                }
            }
            else
            {
                return BadRequest("The password is invalid!");
            }
        }

        [Microsoft.AspNetCore.Mvc.Route("User/Logout")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public async Task<ActionResult> Logout()
        {
            try
            {
                // A missing header yields an empty string rather than null.
                var headerToken = Request.Headers["Token"].ToString();
                var headerUserName = Request.Headers["UserName"].ToString();

                // The UserName sent to the procedure is the stored UserName of the user found by
                // e-mail, or the raw header value when no user matches.
                var stat = await _messengerContext.MobileSessionDatas.GetQuery<int>("sp_mobileLogout"
                   , new { token = headerToken, UserName = (await _usersmgr.FindByEmailAsync(headerUserName))?.UserName ?? headerUserName }
                   , System.Data.CommandType.StoredProcedure);

                if (stat != null)
                {
                    // The cached token is dropped only when the procedure's first value is
                    // positive. Otherwise the response is still result true. Result false comes
                    // only from an exception.
                    if (stat.Count>0 && stat.First() > 0)
                    {
                        try
                        {
                            _memoryCache.Remove(headerToken);
                        }
                        catch
                        {
                            
                        }

                        
                    }
                }

                return new JsonResult(new { result = true });
            }
            catch (System.Exception)
            {

            }

            return new JsonResult(new { result = false });
        }

        [Microsoft.AspNetCore.Mvc.Route("User/Login")]
        [Microsoft.AspNetCore.Mvc.HttpPost]
        public async Task<ActionResult> Login([Microsoft.AspNetCore.Mvc.FromBody] Login data)
        {
            LoginResult res = new LoginResult();
            bool resPass = false;

            MessengerUser user = await _usersmgr.FindByEmailAsync(data.UserName);
            if (user != null)
            {
                resPass = await _usersmgr.CheckPasswordAsync(user, data.Password + user.Salt);
            }

            if (resPass)
            {
                // Unlike the mobile login, this route also requires FK_Building to name an
                // existing building. A building miss gets its own error message.
                Building building = await _messengerContext.Buildings.Get(data.FK_Building);

                if (building != null)
                {
                    System.Guid guidToken = System.Guid.NewGuid();
                    data.Password = null;

                    // TimeSpan(0, 30, 0, 0) is 0 days and 30 hours, so this token expires 30 hours
                    // after login. No session row is written, so the token exists only in the
                    // cache.
                    _memoryCache.Set(guidToken.ToString(), Newtonsoft.Json.JsonConvert.SerializeObject(data), DateTime.Now + new TimeSpan(0, 30, 0, 0));
                    res.Data = new LoginData() { Token = guidToken.ToString(), BuildingID = data.FK_Building.ToString(), login = true, UserName = user.UserName };
                    res.ResultCode = 200;
                    return Ok(res);
                }
                else
                {
                    res.ResultCode = 400;
                    res.Data = null;
                    res.Message = "شماره ساختمان اشتباه است.";
                }
            }
            else
            {
                res.ResultCode = 400;
                res.Data = null;
                res.Message = "نام کاربری یا رمز عبور اشتباه است";
            }

            return BadRequest(res);
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Microsoft.AspNetCore.Mvc.Route("Building/GetAllBuilding")]
        public async Task<ActionResult> GetAllBuilding([Microsoft.AspNetCore.Mvc.FromBody] Login dataInput)
        {
            BuildingResult res = new BuildingResult();

            var buildings = await _messengerContext.Buildings.GetAll();
            var data = buildings.Select(r => new { id = r.Id, title = r.Title }).ToList();
            // Data holds the list serialized as a JSON string, for example [{"id":1,"title":"A"}],
            // so clients must parse a string nested inside the JSON response.
            res.Data = Newtonsoft.Json.JsonConvert.SerializeObject(data);
            res.ResultCode = 200;
            res.Message = "اطلاعات با موفقیت دریافت شد";

            return Ok(res);
        }

        [Microsoft.AspNetCore.Mvc.HttpPost]
        [Microsoft.AspNetCore.Mvc.Route("QRCode/GetByQRCode")]
        public async Task<ActionResult> GetByQRCode([Microsoft.AspNetCore.Mvc.FromBody] QRCode dataInput)
        {
            QRCodeResult res = new QRCodeResult();
            var headerToken = Request.Headers["Token"];
            var headerUserName = Request.Headers["UserName"];
            string valueOut = "";
            Login loginData = null;

            // Any of three checks ends in 401: missing headers, an unknown or empty cached token,
            // or a cached user name that does not match the header.
            if (string.IsNullOrEmpty(headerToken) || string.IsNullOrEmpty(headerUserName))
            {
                res.ResultCode = 401;
                res.Data = null;
                res.Message = "Please Send \"Token\" & \"UserName\" in header!";
                return Unauthorized(res);
            }

            if (!_memoryCache.TryGetValue(headerToken.ToString(), out valueOut) || string.IsNullOrEmpty(valueOut))
            {
                res.ResultCode = 401;
                res.Data = null;
                res.Message = "This token is not valid, please refresh token or obtain valid token!";
                return Unauthorized(res);
            }

            bool VerifyHeader = false;
            try
            {
                // The cached JSON is read as Login. A parse failure is swallowed and leaves
                // VerifyHeader false, which leads to the 401 below.
                loginData = JsonConvert.DeserializeObject<Login>(valueOut);
                if (loginData != null)
                {
                    if (loginData.UserName != null && headerUserName.ToString().ToLower() == loginData.UserName.ToLower())
                    {
                        VerifyHeader = true;//Josn valid and current user is auth
                    }
                }
            }
            catch (Exception)
            {

            }

            if(!VerifyHeader)
            {
                res.ResultCode = 401;
                res.Data = null;
                res.Message = "This token is not valid, please refresh token or obtain valid token!";
                return Unauthorized(res);
            }

            // Finds the user by e-mail, as the login did, since the header name matched the name
            // given at login, ignoring case.
            MessengerUser userLoginObb = await _usersmgr.FindByEmailAsync(headerUserName.ToString());

            // The building comes from the cached login, not from the request body. A scan is
            // therefore tied to the building chosen at User/Login.
            var queryParam = new
            {
                Code = dataInput.Code,
                guardUserId= userLoginObb.Id
                ,BuildingId= loginData.FK_Building
            };

            System.Collections.Generic.List<QRCodeUserDto> response = await _messengerContext.Messeges.GetQuery<QRCodeUserDto>("sp_getQRCodeData", queryParam, System.Data.CommandType.StoredProcedure);
            if (response != null && response.Count > 0)
            {
                res.Data = response[0];
                // Only the first row returned by the procedure is used. IsEnterNow selects the
                // entry or exit text, and the time is shown in 24-hour HH:mm:ss.
                if (res.Data.IsEnterNow)
                {
                    res.Data.StrEnterOrExit = "ورود به ساختمان " + res.Data.Building + " با موفقیت ثبت شد\n\r" + "ساعت ورود : " + res.Data.EnterOrExitTime.ToString("HH:mm:ss");
                }
                else
                {
                    res.Data.StrEnterOrExit = "خروج از ساختمان " + res.Data.Building + " با موفقیت ثبت شد\n\r" + "ساعت خروج : " + res.Data.EnterOrExitTime.ToString("HH:mm:ss");
                }

                var urlHost = $"{Request.Scheme}://{Request.Host}";
                if (!string.IsNullOrEmpty(res.Data.pictureFile))
                { res.Data.pictureFile = urlHost + "/ProfilePics/" + res.Data.pictureFile; }

                if (string.IsNullOrEmpty(res.Data.pictureFile))
                { res.Data.pictureFile = urlHost + "/user-profile.png"; }

                res.Data.JoiningDate = "";
                PersianCalendar pc = new PersianCalendar();
                if (res.Data.JoiningDateMiladi.HasValue)
                {
                    // PersianCalendar rejects dates before its minimum supported date, so a year-1
                    // value such as DateTime.MinValue is skipped and JoiningDate stays empty.
                    // Parts are not zero-padded: 21 March 2021 becomes "1400/1/1".
                    if (res.Data.JoiningDateMiladi.Value.Year > 1)
                    {
                        res.Data.JoiningDate = pc.GetYear(res.Data.JoiningDateMiladi.Value).ToString()
                        + "/" + pc.GetMonth(res.Data.JoiningDateMiladi.Value).ToString() + "/" + pc.GetDayOfMonth(res.Data.JoiningDateMiladi.Value).ToString();
                    }
                }


                res.ResultCode = 200;
                res.Message = "اطلاعات با موفقیت دریافت شد.";

                return Ok(res);
            }

            // An empty or null result from the procedure gives a 400 with a general error message.
            res.Data = null;
            res.ResultCode = 400;
            res.Message = "دستورات با خطا مواجه شد.";
            return BadRequest(res);
        }
    }

    public class QRCode
    {
        public string Code { get; set; }
    }

    /// <summary>
    /// Serves as both the User/Login request body and the JSON payload cached under the token,
    /// which GetByQRCode reads back.
    /// </summary>
    public class Login
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public int FK_Building { get; set; }
    }


    public class MobileLoginData
    {
        public string Token { get; set; }
        public string UserName { get; set; }
        public string UserId { get; set; }
        public bool CanCreateGroup { get; set; }


        public bool login { get; set; }
    }

    public class LoginData
    {
        public string Token { get; set; }
        public string UserName { get; set; }
        public string BuildingID { get; set; }
        public bool login { get; set; }
    }



    public class MobileLoginResult
    {
        public int ResultCode { get; set; }
        public MobileLoginData Data { get; set; }
        public string Message { get; set; }
    }

    public class LoginResult
    {
        public int ResultCode { get; set; }
        public LoginData Data { get; set; }
        public string Message { get; set; }
    }

    public class BuildingResult
    {
        public int ResultCode { get; set; }
        /// <summary>
        /// Data is a string holding serialized JSON, not an object.
        /// </summary>
        public string Data { get; set; }
        public string Message { get; set; }
    }

    public class QRCodeResult
    {
        public int ResultCode { get; set; }
        public QRCodeUserDto Data { get; set; }
        public string Message { get; set; }
    }

    public class QRCodeUserDto
    {
        public string FullName { get; set; }
        public string UserName { get; set; }
        public string PersonnelNo { get; set; }
        public string Company { get; set; }
        public string Department { get; set; }
        public string Position { get; set; }
        public string IDOrPassportNo { get; set; }
        public string DrivingLicenseNo { get; set; }
        public string CarPlateNo { get; set; }
        /// <summary>
        /// Raw date from the procedure. JoiningDate, pictureFile and StrEnterOrExit are rewritten
        /// by GetByQRCode before the response.
        /// </summary>
        public DateTime? JoiningDateMiladi { get; set; }
        public string JoiningDate { get; set; }
        public string pictureFile { get; set; }

        public string StrEnterOrExit { get; set; }
        public bool IsEnterNow { get; set; }
        public string Building { get; set; }
        public DateTime EnterOrExitTime { get; set; }
    }

    /// <summary>
    /// Serves as both the Mobile/Login request body and the cached payload. ExpDate and UserId are
    /// set by the server, overwriting whatever the client sent.
    /// </summary>
    public class MessLogginInput
    {
        public string UserName { get; set; }
        public string Password { get; set; }
        public string WSPass { get; set; }
        public DateTime ExpDate { get; set; }
        public string UserId { get; set; }

    }
}
