/*
 * Guards controller actions for two kinds of callers. A request with a signed-in identity passes
 * only when the named policy is empty or satisfied. Any other request must carry Token and
 * UserName headers. These are checked first against a memory-cache entry keyed by the token and,
 * on a miss, against the stored mobile session and its owning user, after which the session is
 * cached. Failures redirect to the Identity login or access-denied pages.
 */
using System;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Messenger.Controllers;
using Messenger.Data;
using Messenger.Models;
using Newtonsoft.Json;

namespace Messenger.Services
{
    /// <summary>
    /// Used as an attribute with a policy name. TypeFilterAttribute has the filter below built
    /// through dependency injection, with policyName passed as the extra constructor argument
    /// through Arguments.
    /// </summary>
    public class NativeAuthorizeAttribute : TypeFilterAttribute
    {
        public NativeAuthorizeAttribute(string policyName)
            : base(typeof(NativeAuthorizeAsyncActionFilterAttribute))
        {

            Arguments = new object[] {
                
		        policyName
            };
        }
    }

    public class NativeAuthorizeAsyncActionFilterAttribute : Attribute, IAsyncActionFilter
    {
        private readonly IAuthorizationService _authorizationService;
        private readonly string _policyName;
        /// <summary>
        /// Holds JSON of MessLogginInput keyed by the Token header text, shared across requests.
        /// </summary>
        private IMemoryCache _memoryCache;

        MessengerContext _messengerContext;

        public NativeAuthorizeAsyncActionFilterAttribute(IAuthorizationService authorizationService, MessengerContext messengerContext, IMemoryCache memoryCache, string policyName)
        {
            _messengerContext = messengerContext;

            _authorizationService = authorizationService;
            _policyName = policyName;
            _memoryCache = memoryCache;
        }

        /// <summary>
        /// A null result from the header check means allowed. "redirecttologin" (missing headers)
        /// and "Unauthorized" map to the login and access-denied pages, and setting context.Result
        /// without calling next stops the action.
        /// </summary>
        public async Task OnActionExecutionAsync(ActionExecutingContext context, ActionExecutionDelegate next)
        {
            if (context.HttpContext.User.Identity.IsAuthenticated == false)
            {
                var result =await CheckAuthValidateAsync(context);
                if (result == null)
                {
                    await next();
                }
                else if (result == "redirecttologin")
                {
                    context.Result = new RedirectResult("/Identity/Account/Login");
                }
                else if (result == "Unauthorized")
                {
                    context.Result = new RedirectResult("/Identity/Account/AccessDenied");
                }

            }
            else if (string.IsNullOrEmpty(_policyName) || (await _authorizationService.AuthorizeAsync(context.HttpContext.User, _policyName)).Succeeded)
            {
                // Reached when the policy name is empty or the policy succeeds, so an empty name
                // admits any signed-in user.
                await next();
            }
            else
            {
                context.Result = new RedirectResult("/Identity/Account/AccessDenied");
            }
        }


        /// <summary>
        /// Returns null when the header token names a live session for the header user, otherwise
        /// "redirecttologin" or "Unauthorized".
        /// </summary>
        private async Task<string> CheckAuthValidateAsync(ActionExecutingContext context)
        {

            var res = new QRCodeResult();
            var headerToken = context.HttpContext.Request.Headers["Token"];
            string headerUserName = context.HttpContext.Request.Headers["UserName"];
            MessLogginInput messLogginInput = null;

            string cachedLoginInput = "";
            if (string.IsNullOrEmpty(headerToken) || string.IsNullOrEmpty(headerUserName))
            {
                res.ResultCode = 401;
                res.Data = null;
                res.Message = "Please Send \"Token\" & \"UserName\" in header!";
                return "redirecttologin";

            }
            // A cache miss leaves cachedLoginInput null, and any failure in parsing it is caught
            // below, so both cases fall through as no valid session.
            _memoryCache.TryGetValue(headerToken.ToString(), out cachedLoginInput);
            bool isSessionValidAndUser = false;
            try
            {
                messLogginInput = JsonConvert.DeserializeObject<MessLogginInput>(cachedLoginInput);
                // User names compare case-insensitively. A session due to expire within the next
                // 24 hours is moved to 30 hours from now, so an active client keeps sliding
                // forward: one expiring in 10 hours is reset to now plus 30 hours, while one with
                // 28 hours left is left alone.
                if (messLogginInput != null && messLogginInput.UserName != null && headerUserName.ToString().ToLower() == messLogginInput.UserName.ToLower())
                {
                    isSessionValidAndUser = true;
                    if (messLogginInput.ExpDate <= DateTime.Now.AddHours(24))
                    {
                        messLogginInput.ExpDate = DateTime.Now.AddHours(30);
                        _memoryCache.Set(headerToken.ToString(), JsonConvert.SerializeObject(messLogginInput), messLogginInput.ExpDate);
                    }
                }
            }
            catch (Exception)
            {

            }
            if (!isSessionValidAndUser)
            {
                // The database is consulted only when the cache had no entry; a cached entry for
                // this token under a different user name is rejected at once.
                if (string.IsNullOrEmpty(cachedLoginInput))
                {
                    try
                    {
                        string uid = null;
                        // A token that is not a GUID throws here and ends, through the catch, as
                        // "Unauthorized".
                        Guid guid = Guid.Parse(headerToken);
                        var mobileSessions = await _messengerContext.MobileSessionDatas.GetQuery<MobileSessionData>("sp_getMobileSessionByUidOrToken",new
                        {
                            userid = uid,
                            tokendata=guid,
                        }, CommandType.StoredProcedure);

                        if (mobileSessions != null && mobileSessions.Count>0)
                        {
                            var mobileData = mobileSessions.First();
                            // The UserName header must name the session's owner, by user name or e-mail.
                            var owner = await _messengerContext.Users.Where(r => r.Id == mobileData.UserId && (r.UserName == headerUserName || r.Email == headerUserName)).FirstOrDefaultAsync();
                            if (owner == null)
                            {
                                return "Unauthorized";
                            }
                            MessLogginInput messLogginInput2 = new MessLogginInput();
                            messLogginInput2.ExpDate = mobileData.ExpDate;
                            messLogginInput2.UserId = mobileData.UserId;
                            messLogginInput2.UserName = headerUserName;
                            // The new cache entry expires at the session's stored expiry; later
                            // requests are served from it and renewed by the sliding rule above.
                            _memoryCache.Set(headerToken.ToString(), JsonConvert.SerializeObject(messLogginInput2), messLogginInput2.ExpDate);
                            return null;
                        }
                    }
                    catch (Exception)
                    {
                            
                    }
                }
                res.ResultCode = 401;
                res.Data = null;
                res.Message = "This token is not valid, please refresh token or obtain valid token!";
                return "Unauthorized";
            }
            return null;
        }


    }
}
