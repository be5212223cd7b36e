using Messenger.Data;
using Messenger.Models;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using System;
using System.Data;
using System.Security.Claims;
using Microsoft.Data.SqlClient;

namespace Messenger.Controllers
{
    /// <summary>
    /// Logs each completed action and each unhandled exception through the sp_addLogger stored
    /// procedure. Both paths send the same ten parameters, and the request-only path passes null
    /// for the exception fields.
    /// </summary>
    public class LoggerHandlerAttribute : IActionFilter, IExceptionFilter
    {
        String MessengerContextConnection;
        private IServiceProvider _serviceProvider;
        /// <summary>
        /// The connection string is read once here and reused for every log write. The service
        /// provider is kept so the memory cache can be resolved lazily in GetUser.
        /// </summary>
        public LoggerHandlerAttribute(IConfiguration iConfiguration, IServiceProvider serviceProvider)
        {
            MessengerContextConnection = iConfiguration.GetConnectionString("MessengerContextConnection");
            _serviceProvider = serviceProvider;
        }
        public void OnActionExecuting(ActionExecutingContext context)
        {
        }
        public void OnActionExecuted(ActionExecutedContext context)
        {
            OnActionExecuted(context.HttpContext);
        }
        public void OnException(ExceptionContext context)
        {
            //Log Exception
            OnException(context.Exception, context.HttpContext);
        }
        /// <summary>
        /// Nothing is written when the exception is null. Service worker URLs are skipped so
        /// requests to that path do not fill the error log.
        /// </summary>
        public void OnException(Exception exception, HttpContext context)
        {
            if (exception != null)
            {
                NameValueString currentUser = GetUser(context);
                string Username = "", UserId = "";
                if (currentUser != null)
                {
                    Username = currentUser.Name;
                    UserId = currentUser.Value;
                }
                var item = new ExceptionLogger
                {
                    ExceptionMessage = exception.Message,
                    ExceptionStackTrace = exception.StackTrace,
                    Url = LoggerHandlerMethod.Url(context.Request),
                    PostParam = LoggerHandlerMethod.PostedParam(context.Request),
                    Username = Username,
                    LogTime = DateTime.Now,
                    IP = LoggerHandlerMethod.GetIp(context.Request),
                    OS = LoggerHandlerMethod.GetOS(context.Request),
                    Browser = LoggerHandlerMethod.GetBrowser(context.Request),
                    UserId = UserId
                };
                // This is an exact suffix test, so a trailing slash or a query string on the URL
                // still gets logged.
                if (!item.Url.EndsWith("/serviceworker"))
                {
                    DataAccess dac = new DataAccess(MessengerContextConnection);
                    dac.ProccessNoneQuery("sp_addLogger", new SqlParameter[]{
                            new SqlParameter("ExceptionMessage",item.ExceptionMessage),
                            new SqlParameter("ExceptionStackTrace",item.ExceptionStackTrace),
                            new SqlParameter("Url",item.Url),
                            new SqlParameter("LogTime",item.LogTime),
                            new SqlParameter("PostedParam",item.PostParam),
                            new SqlParameter("Username",item.Username),
                            new SqlParameter("Ip",item.IP),
                            new SqlParameter("OS",item.OS),
                            new SqlParameter("Browser",item.Browser),
                            new SqlParameter("Userid",item.UserId)
                        }, CommandType.StoredProcedure);
                }
            }
        }
        /// <summary>
        /// Returns the signed-in user's NameIdentifier for both Name and Value. Otherwise it falls
        /// back to a cached mobile login, and returns null when neither applies.
        /// </summary>
        private NameValueString GetUser(HttpContext httpContext)
        {
            //Get current login User
            if (httpContext.User.Identity.IsAuthenticated)
            {
                return new NameValueString { Name = httpContext.User.FindFirstValue(ClaimTypes.NameIdentifier), Value = httpContext.User.FindFirstValue(ClaimTypes.NameIdentifier) };
            }
            else
            {
                // Both the Token and UserName headers must be present before the cache is
                // consulted.
                StringValues Token = httpContext.Request.Headers["Token"];
                StringValues UserName = httpContext.Request.Headers["UserName"];
                string cachedLoginInput = "";
                MessLogginInput input = null;
                //check token cache in server memmory for web , ios , android connection
                if (!string.IsNullOrEmpty(Token) && !string.IsNullOrEmpty(UserName))
                {
                    IMemoryCache _cache = _serviceProvider.GetService<IMemoryCache>();
                    // The cache is keyed by the raw token, and its value is expected to be a
                    // serialized MessLogginInput string.
                    if (_cache.TryGetValue(Token.ToString(), out cachedLoginInput))
                    {
                        if (!string.IsNullOrEmpty(cachedLoginInput))
                        {
                            input = JsonConvert.DeserializeObject<MessLogginInput>(cachedLoginInput);
                            // The cached login counts only when its user name matches the UserName
                            // header, ignoring case. This stops one user's token from being logged
                            // under another name.
                            if (input != null && input.UserName != null && UserName.ToString().ToLower() == input.UserName.ToLower())
                            {
                                // The "mob:" prefix marks users identified through the token cache
                                // rather than cookie sign-in.
                                return new NameValueString
                                {
                                    Name = "mob:" + input.UserName,
                                    Value = input.UserId
                                };
                            }
                        }
                    }
                }
                return null;
            }
        }

        /// <summary>
        /// Writes one row for every executed action, whether or not it succeeded. Anonymous
        /// requests are logged with empty Username and UserId.
        /// </summary>
        public void OnActionExecuted(HttpContext context)
        {

            NameValueString currentUser = GetUser(context);
            string Username = "", UserId = "";
            if (currentUser != null)
            {
                Username = currentUser.Name;
                UserId = currentUser.Value;
            }
            var item = new ExceptionLogger
            {
                Url = LoggerHandlerMethod.Url(context.Request),
                PostParam = LoggerHandlerMethod.PostedParam(context.Request),
                Username = Username,
                LogTime = DateTime.Now,
                IP = LoggerHandlerMethod.GetIp(context.Request),
                OS = LoggerHandlerMethod.GetOS(context.Request),
                Browser = LoggerHandlerMethod.GetBrowser(context.Request),
                UserId = UserId
            };
            DataAccess dac = new DataAccess(MessengerContextConnection);
            dac.ProccessNoneQuery("sp_addLogger", new SqlParameter[]{
                        new SqlParameter("ExceptionMessage",DBNull.Value),
                        new SqlParameter("ExceptionStackTrace",DBNull.Value),
                        new SqlParameter("Url",item.Url),
                        new SqlParameter("LogTime",item.LogTime),
                        new SqlParameter("PostedParam",item.PostParam),
                        new SqlParameter("Username",item.Username),
                        new SqlParameter("Ip",item.IP),
                        new SqlParameter("OS",item.OS),
                        new SqlParameter("Browser",item.Browser),
                        new SqlParameter("UserId",item.UserId)
                    }, CommandType.StoredProcedure);
        }
    }
}
