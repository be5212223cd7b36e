/*
 * Runs a SignalR hub that keeps two shared in-memory lists: one entry per live connection of a
 * user, and call conferences made of two-sided links between connections. A connection's identity
 * comes from the authenticated principal, or from a Token and UserName header pair checked against
 * a cached login record. checkUserJoiner registers the connection, joins it to its database
 * groups, trims old entries and broadcasts the user list; most hub methods call it first. The call
 * methods create, extend, mark and prune conference links, and SendSignal uses those links to
 * relay opaque signal strings. All access to the shared lists goes through the static lock, while
 * sends to clients happen outside it.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Messenger.Controllers;
using Messenger.Data;
using Messenger.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Microsoft.EntityFrameworkCore;

namespace Messenger.Hubs
{
    /// <summary>
    /// Strongly typed hub: every Clients.* call invokes a method declared on IConnectionHub on the
    /// receiving clients.
    /// </summary>
    public class ConnectionHub : Hub<IConnectionHub>
    {
        /// <summary>
        /// Used only to open a scope for resolving IMemoryCache when a connection authenticates by
        /// header token.
        /// </summary>
        private readonly IServiceScopeFactory _serviceProvider;
        /// <summary>
        /// Connection registry: one UserDto per connection, so a user with several tabs or devices
        /// has several entries under the same UserId. Every read and change in this file goes
        /// through the obj lock.
        /// </summary>
        readonly List<UserDto> _Users;
        /// <summary>
        /// Call conferences. Each has its own CallId and a Parties list of TwoParty links, each
        /// joining a first and a second connection and user under a party CallId.
        /// </summary>
        readonly List<CallConference> _CallConference;
        readonly ILogger<ConnectionHub> _logger;
        readonly MessengerContext _messengerContext;
        readonly IHttpContextAccessor _accessor;
        /// <summary>
        /// When true, SendMessage skips registering the caller and touching its LastUsed.
        /// </summary>
        readonly bool _fromCode;

        /// <summary>
        /// Lock object shared by every hub instance, since it is static.
        /// </summary>
        static object _obj = new object();
        /// <summary>
        /// Returns the shared lock object, recreating it only if _obj has been set to null.
        /// </summary>
        static object obj
        {
            get
            {
                if (_obj == null) _obj = new object();
                return _obj;
            }
        }
        /// <summary>Reads the shared user and call lists under the lock that guards their changes.</summary>
        static T locked<T>(Func<T> read)
        {
            // Callers finish their query inside the lambda with ToList, First or Count, so the
            // list is enumerated while the lock is still held.
            lock (obj) return read();
        }
        /// <summary>
        /// Makes sure the current connection is registered under the caller's user id, then
        /// broadcasts the user list. Nearly every public method awaits this first.
        /// </summary>
        private async Task checkUserJoiner()
        {
            var userid = "";
            string username = "";
            // Any exception from the identity lookup is swallowed, leaving userid and username as
            // the empty strings set above, and registration goes ahead with them.
            try
            {
                // getUserId may return a combined "id,;,name" string. getUserName must run second
                // because it splits that string and writes the bare id back through the ref
                // parameter, e.g. "42,;,alice" leaves userid "42" and username "alice".
                userid = getUserId();
                username = getUserName(ref userid);
            }catch(Exception ex)
            {

            }
            // True when no entry has this connection id together with the same user id, compared
            // case-insensitively; only then is the connection registered and joined to its groups.
            if (locked(() => _Users.Count <= 0 || !_Users.Any(r => r.UserId.ToLower() == userid.ToLower() && r.ConnectionId == Context.ConnectionId)))
            {
                await JoinGuest(Guid.NewGuid().ToString(), username, userid);
                var mygroups = await myGroupIds(userid);
                foreach (var gr in mygroups)
                {
                    await Groups.AddToGroupAsync(Context.ConnectionId, gr.ToLower());
                }
            }

            // Keeps at most six entries per user id by dropping those with the oldest LastUsed.
            // For example, eight entries lose their two oldest. The dropped entry can be the
            // current connection's own.
            lock (obj)
            {
                if (_Users.Count(r => r.UserId.ToLower() == userid.ToLower()) > 6)
                {
                    while (_Users.Count(r => r.UserId.ToLower() == userid.ToLower()) > 6)
                    {
                        var oldestcnn = _Users.Where(r => r.UserId.ToLower() == userid.ToLower()).OrderBy(r => r.LastUsed).First();
                        _Users.Remove(oldestcnn);
                    }
                }
            }

            await SendUserListUpdate();
        }
        /// <summary>
        /// For an authenticated principal, returns Identity.Name and leaves userid unchanged.
        /// Otherwise it expects the combined form made by getUserId and returns "" when the ",;,"
        /// separator is absent.
        /// </summary>
        private string getUserName(ref string userid)
        {
            if (_accessor.HttpContext.User.Identity.IsAuthenticated)
                return _accessor.HttpContext.User.Identity.Name;
            if(userid.IndexOf(",;,")>=0)
            {
                // Only the parts before and after the first separator are used; anything after a
                // second separator is ignored.
                var username= userid.Split(",;,")[1];
                userid= userid.Split(",;,")[0];
                return username;
            }
            return "";
        }
        /// <summary>
        /// An authenticated caller yields its NameIdentifier claim. Otherwise the Token and
        /// UserName request headers are matched against a login record cached under the token, and
        /// a match yields "UserId,;,UserName".
        /// </summary>
        private string getUserId()
        {
            if (_accessor.HttpContext.User.Identity.IsAuthenticated)
            {
                return _accessor.HttpContext.User.FindFirstValue(ClaimTypes.NameIdentifier);
            }
            else
            {
                // Missing headers give empty StringValues, which fail the IsNullOrEmpty check
                // below, so the method returns "".
                var Token=_accessor.HttpContext.Request.Headers["Token"];
                var UserName= _accessor.HttpContext.Request.Headers["UserName"];
                var data = "";
                MessLogginInput messmodel = null;
                if (!string.IsNullOrEmpty(Token) && !string.IsNullOrEmpty(UserName))
                {
                    using (var scope = _serviceProvider.CreateScope())
                    {
                        var cache = scope.ServiceProvider.GetService<IMemoryCache>();
                        // The cache entry is a JSON string keyed by the raw token text. A missing
                        // or empty entry falls through to the empty result.
                        if (cache.TryGetValue(Token.ToString(), out data) && !string.IsNullOrEmpty(data))
                        {
                            messmodel = JsonConvert.DeserializeObject<MessLogginInput>(data);
                            // The header user name must equal the cached record's UserName,
                            // ignoring case, before the cached UserId is trusted for this
                            // connection.
                            if (messmodel!=null && messmodel.UserName != null && UserName.ToString().ToLower() == messmodel.UserName.ToLower())
                            {
                                return messmodel.UserId+",;,"+messmodel.UserName;
                            }

                        }
                    }
                }
                return "";
            }
        }
        /// <summary>
        /// fromCode defaults to false, which is the hub-invocation path. Passing true marks
        /// server-side use where SendMessage must not register a connection.
        /// </summary>
        public ConnectionHub(List<UserDto> users, List<CallConference> callConference, ILogger<ConnectionHub> logger,MessengerContext messengerContext,IHttpContextAccessor accessor,IServiceScopeFactory serviceProvider,bool fromCode=false)
        {
            _accessor = accessor;
            _logger = logger;
            _Users = users;
            _CallConference = callConference;
            _messengerContext = messengerContext;
            _serviceProvider = serviceProvider;
            _fromCode = fromCode;

        }

        /// <summary>
        /// Runs action on a thread-pool thread after millis milliseconds, unless the returned
        /// source is cancelled first. Cancelling before Task.Run starts means the delegate never
        /// runs. Cancelling during the sleep is seen only when the sleep ends.
        /// </summary>
        public CancellationTokenSource SetTimeout(Action action, int millis)
        {
            var cts = new CancellationTokenSource();
            var ct = cts.Token;

            Task.Run(() => {
                // Thread.Sleep blocks the pool thread for the whole delay instead of awaiting.
                Thread.Sleep(millis);
                if (!ct.IsCancellationRequested)
                {
                    action();
                }
            }, ct);
            return cts;
        }
        /// <summary>
        /// Cancels a pending SetTimeout so that its action is skipped.
        /// </summary>
        public void ClearTimeout(CancellationTokenSource cts)
        {
            cts.Cancel();
        }
        /// <summary>
        /// Broadcasts a survey choice to a group, but only if the caller's user belongs to that
        /// group by the database. The sender id sent out is the registered caller's UserId, not the
        /// senderid argument.
        /// </summary>
        public async Task SelectSurveyAnswer(string guid, int surveyId,int choiceIndex, string senderid, string groupId)
        {
            lastChangeUserAccess();
            var callingUser = locked(() => _Users.FirstOrDefault(r => r.ConnectionId == Context.ConnectionId));
            if (!await isGroupMember(callingUser, groupId)) return;
            // Group names are lowercased because connections are joined to groups under lowercased
            // ids.
            await Clients.Group(groupId.ToLower()).OnSelectSurveyAnswer(guid, surveyId,choiceIndex,callingUser.UserId,groupId.ToLower());
        }

        /// <summary>
        /// Loads the survey by primary key and pushes it, with camel-cased top-level keys, to every
        /// connection in the group. An unknown surveyId sends nothing.
        /// </summary>
        public async Task SendForNewSurvey(string guid, int surveyId, string groupId)
        {
            lastChangeUserAccess();
            if (!await isGroupMember(locked(() => _Users.FirstOrDefault(r => r.ConnectionId == Context.ConnectionId)), groupId)) return;
            var survey = await _messengerContext.Survey.FindAsync(surveyId);
            if(survey!=null)
            {
                // Serializing and re-parsing turns the entity into a JToken that ToNormalJson can
                // rename.
                JToken parsedContent = JToken.Parse(JsonConvert.SerializeObject(survey));
                var json = ToNormalJson(parsedContent);
                await Clients.Group(groupId.ToLower()).OnGetNewSurvey(guid,groupId.ToLower(),json);
            }
        }

        /// <summary>
        /// usersAndCallsId must be a JSON array of objects with "userid" and "callid". Each listed
        /// user's connections are told the screen share stopped, then every party carrying that
        /// callid is removed. A non-object element throws on the JObject cast.
        /// </summary>
        public async Task ShareScreenStoped(string guid,string usersAndCallsId)
        {
            JArray jArray = JArray.Parse(usersAndCallsId);
            foreach (JObject item in jArray)
            {
                var targettUsers = locked(() => _Users.Where(r=>r.UserId==item["userid"].ToString()).ToList());
                foreach(var targetUser in targettUsers)
                {
                    await Clients.Client(targetUser.ConnectionId).ShareScreenStoped(guid, item["callid"].ToString());
                }

                lock (obj)
                {
                    var currentCalls = _CallConference.Where(r => r.Parties.Any(t => t.CallId == item["callid"].ToString())).ToList();
                    foreach (var currentCall in currentCalls)
                    {
                        // Walking the list backwards keeps indices valid while parties are
                        // removed.
                        for (int i = currentCall.Parties.Count - 1; i >= 0; i--)
                        {
                            var party = currentCall.Parties[i];
                            if (party.CallId == item["callid"].ToString())
                            {
                                currentCall.Parties.Remove(party);
                            }
                        }
                    }
                }
            }
            
        }
        /// <summary>
        /// Registers the calling connection; guid is not used.
        /// </summary>
        public async Task JoinUser(string guid)
        {
            await checkUserJoiner();
        }

        /// <summary>
        /// Registers the connection under userid unless that exact pair is already present; in that
        /// case it only rebroadcasts the list. It then joins the connection to the user's groups
        /// and broadcasts.
        /// </summary>
        private async Task JoinGuest(string guid, string username, string userid)
        {
            if (locked(() => _Users.Count > 0 && _Users.Any(r => r.UserId.ToLower() == userid.ToLower() && r.ConnectionId == Context.ConnectionId)))
            {
                await SendUserListUpdate();
                return;
            }

            lock (obj)
            {
                // LastUsed starts at the registration time and is what the trimming below and in
                // checkUserJoiner sorts on.
                _Users.Add(new UserDto()
                {
                    Username = username,
                    UserId=userid,
                    ConnectionId = Context.ConnectionId,
                    LastUsed=DateTime.Now
                });

                // Caps a user at three entries, oldest LastUsed first. For example, a fourth
                // connection for the same user removes the longest-unused one, which may be an
                // older tab still open.
                if (_Users.Count(r => r.UserId.ToLower() == userid.ToLower()) > 3)
                {
                    while (_Users.Count(r => r.UserId.ToLower() == userid.ToLower()) > 3)
                    {
                        var oldestcnn = _Users.Where(r => r.UserId.ToLower() == userid.ToLower()).OrderBy(r => r.LastUsed).First();
                        _Users.Remove(oldestcnn);
                    }
                }
            }
            // Each group id is lowercased so it matches the names used by Clients.Group broadcasts
            // elsewhere.
            var mygroups = await myGroupIds(userid);
            foreach(var gr in mygroups)
            {
                await Groups.AddToGroupAsync(Context.ConnectionId, gr.ToLower());
            }

            

            await SendUserListUpdate();
        }
        /// <summary>The GroupUniqueeIds of the groups the user is a member of.</summary>
        private async Task<List<string>> myGroupIds(string userId)
        {
            var p = new { userId };
            // Returns distinct group unique ids from non-deleted groups in which the user has a
            // non-deleted membership, with @userId bound from p. NOLOCK reads in SQL Server take
            // no shared locks and can see uncommitted rows.
            return await _messengerContext.Groups.GetQuery<string>("select distinct cast(GroupUniqueeId as varchar(36)) from [Group] g with(nolock) join GroupUser gu with(nolock) on  g.id=gu.GroupId and g.IsDeleted=0 and gu.IsDeleted=0 and gu.GroupUserId=@userId ", p, CommandType.Text);
        }
        /// <summary>Whether the user is a member of the group, among the groups the hub joins it to.</summary>
        private async Task<bool> isGroupMember(UserDto user, string groupId)
        {
            // An unregistered caller is never a member. Otherwise the user's group ids are queried
            // from the database on every check and compared case-insensitively.
            if (user == null) return false;
            return (await myGroupIds(user.UserId)).Any(gr => gr.ToLower() == groupId.ToLower());
        }
        /// <summary>
        /// Refreshes LastUsed of the current connection's entry, which protects it from the
        /// oldest-first trimming. Unregistered connections are ignored.
        /// </summary>
        private void lastChangeUserAccess()
        {
            var me = locked(() => _Users.FirstOrDefault(r => r.ConnectionId == Context.ConnectionId));
            if (me != null)
                me.LastUsed = DateTime.Now;
        }
        /// <summary>
        /// Drops every registry entry for the closing connection and broadcasts the shrunken list.
        /// Conference links that refer to the connection are not touched here.
        /// </summary>
        public override async Task OnDisconnectedAsync(Exception exception)
        {
            lastChangeUserAccess();
            lock (obj) _Users.RemoveAll(u => u.ConnectionId == Context.ConnectionId);

            await SendUserListUpdate();
            await base.OnDisconnectedAsync(exception);
        }
        /// <summary>
        /// Rebinds every party under callid to the current connection on the side whose user id
        /// equals myUserId, so later lookups by connection id find this connection. guid and
        /// iscaller are not used.
        /// </summary>
        public void SendNewCallInfo(string guid,string callid,bool iscaller, string myUserId)
        {
            var currentConference=  locked(() => _CallConference.SelectMany(r => r.Parties).Where(r => r.CallId == callid).ToList());
            if (currentConference != null && currentConference.Count > 0)
            {
                foreach(var p in currentConference)
                {
                    if(p.FirstUserId== myUserId)
                    {
                        p.FirstConnectionId = Context.ConnectionId;
                    }else if(p.SecondUserId== myUserId)
                    {
                        p.SecondConnectionId = Context.ConnectionId;
                    }
                }
 
            }
        }
        /// <summary>
        /// Adds targetConnectionId, which must be registered as UserId, to the conference for guid
        /// or callid. It then sends the target the caller's data and a list of the other members
        /// already in that conference.
        /// </summary>
        public async Task AddMember(string guid,string callid,string UserId, string targetConnectionId)
        {
            var callingUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == Context.ConnectionId));
            // The target must match both the user id (ignoring case) and the exact connection id,
            // so at most the one connection named by the client is considered.
            var targetUsers = locked(() => _Users.OrderByDescending(r => r.LastUsed).Where(u => u.UserId.ToLower() == UserId.ToLower() && u.ConnectionId==targetConnectionId).ToList());

            // If the target connection is gone, the caller is declined with a minimal JSON user
            // built from the requested ids.
            if (targetUsers == null || targetUsers.Count==0)
            {
                UserDto user = new UserDto()
                {
                    UserId = UserId,
                    ConnectionId= targetConnectionId
                };
                JToken parsedContent = JToken.Parse(JsonConvert.SerializeObject(user));
                var json = ToNormalJson(parsedContent);

                await Clients.Caller.CallDeclined(guid,callid, json,  $"The user you called has left.");
                return;
            }

            var targetUser = targetUsers[0];
            // A non-null result means the target connection is already one side of the first party
            // found under guid or callid, so it is not added again.
            var currentUserInCall = GetOtherUserInCall(targetUser.ConnectionId,null,guid,callid);

            if (currentUserInCall != null)
            {
                JToken parsedContent2 = JToken.Parse(JsonConvert.SerializeObject(targetUser));
                var json2 = ToNormalJson(parsedContent2);
                // The caller gets a decline only when every one of the target's entries is marked
                // InCall; otherwise it returns silently.
                if (targetUsers.Where(r => !r.InCall).Count() == 0)
                {
                    await Clients.Caller.CallDeclined(guid, callid, json2, $"{targetUser.Username} is already in a call.");
                }

                return;
            }

            // A conference matches if its own CallId or any of its parties' CallIds equals guid or
            // callid.
            var CurrentCall = locked(() => _CallConference.FirstOrDefault(r=>(r.CallId==guid || r.CallId==callid) || r.Parties.Any(rr=>rr.CallId==callid || rr.CallId==guid)));
            if (CurrentCall == null)
            {
                // No conference yet: start one keyed by guid with a single caller-to-target link.
                CurrentCall = new CallConference()
                {
                    CallId = guid,
                    StartDate=DateTime.Now,
                    Parties = new List<TwoParty>() {
                        new TwoParty()
                        {
                            FirstConnectionId = callingUser.ConnectionId,
                            FirstUserId=callingUser.UserId,
                            SecondConnectionId = targetUser.ConnectionId,
                            SecondUserId = targetUser.UserId,
                            StartDate=DateTime.Now,
                            CallId=guid

                        }
                    }
                };
                lock (obj) _CallConference.Add(CurrentCall);
            }
            else
            {
                // Looks for a conference keyed by guid or callid that already has an answered,
                // not-ended link between these two users in either direction. Only when none
                // exists is a new link added, so an accepted pair is not linked twice.
                var data = locked(() => _CallConference.Where(r => (r.CallId == guid || r.CallId == callid) &&
                    r.Parties.Any(rr=> !rr.IsEnd && rr.IsAnswer &&
                        ((rr.FirstUserId == UserId && rr.SecondUserId == callingUser.UserId) ||
                        (rr.FirstUserId == callingUser.UserId && rr.SecondUserId == UserId))
                     )
                ).OrderByDescending(r => r.Parties.Max(rr => rr.StartDate)).FirstOrDefault());

                if (data == null)
                {
                    lock (obj) CurrentCall.Parties.Add(new TwoParty
                    {
                        FirstConnectionId = callingUser.ConnectionId,
                        FirstUserId = callingUser.UserId,
                        SecondConnectionId = targetUser.ConnectionId,
                        SecondUserId = targetUser.UserId,
                        StartDate = DateTime.Now,
                        CallId = guid
                    });
                }

            }

            JToken parsedContent1 = JToken.Parse(JsonConvert.SerializeObject(callingUser));
            var json1 = ToNormalJson(parsedContent1);


            // Gathers both sides of every link in the conference as UserDto values, giving the
            // candidates for the member list.
            var otherConfUsers = locked(() => _CallConference.First(r=>r.CallId==CurrentCall.CallId).Parties.Select(r => new UserDto() { UserId = r.FirstUserId,ConnectionId=r.FirstConnectionId }).ToList());
            otherConfUsers = otherConfUsers.Union(locked(() => _CallConference.First(r => r.CallId == CurrentCall.CallId).Parties.Select(r => new UserDto() { UserId = r.SecondUserId,ConnectionId=r.SecondConnectionId }).ToList())).ToList();
            var userlist = JsonConvert.SerializeObject(otherConfUsers);
            // Serializing a list yields at least "[]", so this branch runs whenever the list
            // exists.
            if (!string.IsNullOrEmpty(userlist))
            {

                // Distinct user ids appearing on either side of any link in the conference.
                var otherCallIds = locked(() => _CallConference.Where(r => r.CallId == CurrentCall.CallId).SelectMany(r => r.Parties).Select(r => r.FirstUserId).Union(_CallConference.Where(r => r.CallId == CurrentCall.CallId).SelectMany(r => r.Parties).Select(r => r.SecondUserId)).Select(r => r).GroupBy(r => r).Select(r => r.Key).ToList());

                List<userForJavascript> otherMembers = new List<userForJavascript>();
                otherCallIds.ForEach((r) =>
                {
                    if (r != callingUser.UserId && r != targetUser.UserId && r!= callingUser.UserId && r != targetUser.UserId)
                    {
                        if (!otherMembers.Select(b => b.userid).Contains(r))
                        {
                            var otherMember = new userForJavascript();
                            otherMember.userid = r;
                            // For each other member, the newest link where it is the first side is
                            // preferred over one where it is the second side. That link supplies
                            // the connection id and start time sent to the target.
                            var currentConn=locked(() => _CallConference.Where(s => s.CallId == CurrentCall.CallId).SelectMany(x => x.Parties).OrderByDescending(t=>t.StartDate).FirstOrDefault(t => t.FirstUserId == r));
                            var secondConn = locked(() => _CallConference.Where(y => y.CallId == CurrentCall.CallId).SelectMany(x => x.Parties).OrderByDescending(t => t.StartDate).FirstOrDefault(t => t.SecondUserId == r));
                            if (currentConn != null)
                            {
                                otherMember.connectionid = currentConn.FirstConnectionId;
                                otherMember.st = currentConn.StartDate;
                            }
                            else if (secondConn != null)
                            {
                                otherMember.connectionid = secondConn.SecondConnectionId;
                                otherMember.st = secondConn.StartDate;
                            }
                            otherMembers.Add(otherMember);
                        }
                    }
                });

                // Members go out as a camel-cased array of objects with userid, connectionid and
                // st.
                JToken parsedContent2 = JToken.Parse(JsonConvert.SerializeObject(otherMembers));
                userlist = ToNormalJson(parsedContent2);

            }
            await Clients.Client(targetUser.ConnectionId).IncomingCallAddMember(guid,callid, json1,userlist);
        }

        /// <summary>
        /// Rings every registered connection of UserId, most recently used first, and records a
        /// caller-to-target link under guid for each ring. It stops at the first target connection
        /// that is already a side of the guid or callid party.
        /// </summary>
        public async Task CallUser(string guid,string callid, string UserId,bool isVideo)
        {
            await checkUserJoiner();
            lastChangeUserAccess();

            var callingUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == Context.ConnectionId));
            var targetUsers = locked(() => _Users.OrderByDescending(r => r.LastUsed).Where(u =>u.UserId.ToLower()==UserId.ToLower()).ToList());
            var currentCallConnection= GetLatestCallConnection(callingUser.UserId, UserId);

            if (callingUser == null)
            {
                await Clients.Caller.CallDeclined(guid,callid, "", $"Your connection is lost in server."); 
                return;
            }

            // No registered connection for the user: decline with a JSON object that carries only
            // the requested id.
            if (targetUsers == null || targetUsers.Count == 0)
            {
                UserDto user = new UserDto()
                {
                    UserId = UserId
                };
                JToken parsedContent = JToken.Parse(JsonConvert.SerializeObject(user));
                var json = ToNormalJson(parsedContent);
                await Clients.Caller.CallDeclined(guid,callid, json, $"The user you called has left.");
                return;
            }
            // Example: the target has connections A and B. A is rung and a link caller–A is
            // recorded under guid. On the next pass GetOtherUserInCall finds that first link,
            // where B is not a side, so B is rung too and caller–B is added.
            foreach (var targetUser in targetUsers) { 
                var currentUserInCall = GetOtherUserInCall(targetUser.ConnectionId, null,guid,callid);

                if (currentUserInCall != null)
                {
                    JToken parsedContent2 = JToken.Parse(JsonConvert.SerializeObject(targetUser));
                    var json2 = ToNormalJson(parsedContent2);
                    // As in AddMember, an explicit decline goes out only when all of the target's
                    // entries are InCall.
                    if (targetUsers.Where(r => !r.InCall).Count() == 0)
                    {
                        await Clients.Caller.CallDeclined(guid,callid, json2,$"{targetUser.Username} is already in a call.");
                    }

                    return;
                }

                JToken parsedContent = JToken.Parse(JsonConvert.SerializeObject(callingUser));
                var json = ToNormalJson(parsedContent);

                // The ring is sent before the link is stored, so the target can answer before its
                // link exists.
                await Clients.Client(targetUser.ConnectionId).IncomingCall(guid,callid, json,isVideo);
                var CurrentCall = locked(() => _CallConference.FirstOrDefault(r => r.CallId == guid || r.CallId == callid || r.Parties.Any(rr => rr.CallId == guid || rr.CallId == callid)));
                if (CurrentCall == null)
                {
                    lock (obj) _CallConference.Add(new CallConference()
                    {
                        CallId = guid,
                        StartDate = DateTime.Now,
                        Parties = new List<TwoParty>() {
                        new TwoParty()
                        {
                            FirstConnectionId = callingUser.ConnectionId,
                            FirstUserId=callingUser.UserId,
                            SecondConnectionId = targetUser.ConnectionId,
                            SecondUserId = targetUser.UserId,
                            StartDate=DateTime.Now,
                            CallId=guid

                        }
                    }
                    });
                }
                else
                {
                    
                    // Unlike AddMember, an existing answered link is only looked for in the
                    // conference whose own CallId equals guid.
                    var data = locked(() => _CallConference.Where(r => r.CallId == guid && r.Parties.Any(rr => !rr.IsEnd && rr.IsAnswer && ((rr.FirstUserId == UserId && rr.SecondUserId == callingUser.UserId) || (rr.FirstUserId == callingUser.UserId && rr.SecondUserId == UserId)))).OrderByDescending(r => r.Parties.Max(rr => rr.StartDate)).FirstOrDefault());
                    if (data == null)
                    {
                        lock (obj) CurrentCall.Parties.Add(new TwoParty
                        {
                            FirstConnectionId = callingUser.ConnectionId,
                            FirstUserId = callingUser.UserId,
                            SecondConnectionId = targetUser.ConnectionId,
                            SecondUserId = targetUser.UserId,
                            StartDate = DateTime.Now,
                            CallId = guid
                        });
                    }
                }
            }
            
        }



        /// <summary>
        /// Takes the first party in conference order whose CallId is callid or guid. It returns the
        /// registry entry on the other side from connectionId, or null when no such party exists or
        /// connectionId is on neither side. iscaller is not used.
        /// </summary>
        private UserDto GetOtherUserInCall(string connectionId,bool? iscaller,string guid,string callid)
        {
            TwoParty CurrentCall = locked(() => _CallConference.SelectMany(r => r.Parties).FirstOrDefault(r => r.CallId == callid || r.CallId == guid));
            if (CurrentCall != null)
            {



                if (CurrentCall.FirstConnectionId == connectionId)
                {
                    return locked(() => _Users.FirstOrDefault(r => r.ConnectionId == CurrentCall.SecondConnectionId));
                    
                }
                else if (CurrentCall.SecondConnectionId == connectionId)
                {
                    return locked(() => _Users.FirstOrDefault(r => r.ConnectionId == CurrentCall.FirstConnectionId));
                }
            }



            return null;
        }
        CallConference GetLatestCallConnection(string FromU,string ToU)
        {
            return null;
        }
        private bool IsCurrentCall(UserDto callingUser,UserDto targetUser)
        {
            return false;
        }

        /// <summary>
        /// Lowercases the first letter of each top-level property name of an object, or of each
        /// object in an array, and returns the text on one line. Nested values keep their casing,
        /// non-object array items are dropped, and any other token yields "".
        /// </summary>
        string ToNormalJson(JToken self)
        {
            string data = "";

            if (self is JObject)
            {

                JObject jo = new JObject();
                JObject ajo = self as JObject;
                foreach (KeyValuePair<String, JToken> a in ajo)
                    jo.Add(ToCamelCase(a.Key), a.Value);
                // JToken.ToString indents the output; only the newlines are removed below, so
                // indentation spaces remain, e.g. {"UserId":"7"} becomes {  "userId": "7"}.
                data = jo.ToString();
            }
            else if (self is JArray)
            {

                JArray jArray = new JArray();
                JArray ajo = self as JArray;
                foreach (JToken item in ajo)
                {
                    if (item is JObject)
                    {
                        JObject item_jo = new JObject();
                        var item_ajo = (JObject)item;
                        foreach (KeyValuePair<String, JToken> item_a in item_ajo)
                        {
                            item_jo.Add(ToCamelCase(item_a.Key), item_a.Value);
                        }
                        jArray.Add(item_jo);
                    }
                }

                data = jArray.ToString();
            }
            return data.Replace("\n", "").Replace("\r", "");
        }

        /// <summary>
        /// Lowercases only the first character: "UserId" becomes "userId" and "URL" becomes "uRL".
        /// Names that are blank or already start lowercase come back unchanged.
        /// </summary>
        string ToCamelCase(string data)
        {
            if (string.IsNullOrWhiteSpace(data) || char.IsLower(data[0]))
                return data;
            return char.ToLower(data[0]) + data.Substring(1);
        }


        /// <summary>
        /// targetConnectionIdStr is a JSON UserDto. Its ConnectionId is resolved to a registered
        /// entry, and that entry's user id, or "" if none, is passed to AddMember, whose lookup
        /// then fails and declines the caller.
        /// </summary>
        public async Task NewMemberAndCaller(string guid,string targetConnectionIdStr,string callid)
        {
            await checkUserJoiner();
            var targetConnection= JsonConvert.DeserializeObject<UserDto>(targetConnectionIdStr);
            lastChangeUserAccess();
            var callingUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == Context.ConnectionId));
            var targetUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == targetConnection.ConnectionId));
            await AddMember(guid,callid,targetUser?.UserId ?? "",targetConnection.ConnectionId);
        }

        /// <summary>
        /// Here targetConnectionIdStr is a bare connection id, not JSON. The method links the
        /// caller's connection to that connection in the conference for guid or callid, then tells
        /// both sides the link exists.
        /// </summary>
        public async Task OtherMemberSendRequirement(string guid, string targetConnectionIdStr,string callid)
        {
            _logger.LogInformation("=================================================================== OtherMemberSendRequirement ==============");
            await checkUserJoiner();
            var targetConnection = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == targetConnectionIdStr));
            lastChangeUserAccess();
            var callingUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == Context.ConnectionId));
            var targetUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == targetConnection?.ConnectionId));

            // An unregistered caller has its links under callid, and every link touching this
            // connection, removed.
            if (callingUser == null)
            {
                removeThisContextIdFromCallOffer(callid);
                return;
            }

            // The target connection is gone. If the caller is in no link at all, it is told the
            // call ended and cleaned up; otherwise it returns without a message.
            if (targetUser == null)
            {
                var  callerCallCount = locked(() => _CallConference.Count(c => c.Parties.Any(r => r.FirstConnectionId == callingUser.ConnectionId || r.SecondConnectionId == callingUser.ConnectionId)));
                if (callerCallCount == 0)
                {
                    // targetConnection is null here when the id was never registered. It
                    // serializes to "null", which parses to a non-object token, so ToNormalJson
                    // sends "".
                    JToken parsedContent = JToken.Parse(JsonConvert.SerializeObject(targetConnection));
                    var json = ToNormalJson(parsedContent);
                    await Clients.Caller.CallEnded(guid, callid, json, $"The other user in your call has left.");
                    removeThisContextIdFromCallOffer(callid);
                    return;
                }
                return;
            }
            // The create-or-extend step matches the one in CallUser: a new conference keyed by
            // guid, or a new link unless an answered one already joins these users.
            var CurrentCall = locked(() => _CallConference.FirstOrDefault(r => r.CallId==guid || r.CallId == callid || r.Parties.Any(rr => rr.CallId == guid || rr.CallId == callid)));
            if (CurrentCall == null)
            {
                lock (obj) _CallConference.Add(new CallConference()
                {
                    CallId = guid,
                    StartDate = DateTime.Now,
                    Parties = new List<TwoParty>() {
                        new TwoParty()
                        {
                            FirstConnectionId = callingUser.ConnectionId,
                            FirstUserId=callingUser.UserId,
                            SecondConnectionId = targetUser.ConnectionId,
                            SecondUserId = targetUser.UserId,
                            StartDate=DateTime.Now,
                            CallId=guid

                        }
                    }
                });
            }
            else
            {
                var data = locked(() => _CallConference.Where(r => r.CallId == guid && r.Parties.Any(rr => !rr.IsEnd && rr.IsAnswer && ((rr.FirstUserId == targetUser.UserId && rr.SecondUserId == callingUser.UserId) || (rr.FirstUserId == callingUser.UserId && rr.SecondUserId == targetUser.UserId)))).OrderByDescending(r => r.Parties.Max(rr => rr.StartDate)).FirstOrDefault());
                if (data == null)
                {
                    lock (obj) CurrentCall.Parties.Add(new TwoParty
                    {
                        FirstConnectionId = callingUser.ConnectionId,
                        FirstUserId = callingUser.UserId,
                        SecondConnectionId = targetUser.ConnectionId,
                        SecondUserId = targetUser.UserId,
                        StartDate = DateTime.Now,
                        CallId = guid
                    });
                }
                _logger.LogInformation("OtherMemberSendRequirement parties:"+ locked(() => JsonConvert.SerializeObject(CurrentCall.Parties)));
            }


            _logger.LogInformation("OtherMemberSendRequirement  before call OtherMemberAddCallId");

            // The target learns the caller's connection and user id under guid; then the caller is
            // told the call id was added.
            await Clients.Client(targetConnection.ConnectionId).OtherMemberAddCallId(guid, callingUser.ConnectionId, callingUser.UserId);
            _logger.LogInformation("OtherMemberSendRequirement  after call OtherMemberAddCallId targetConnectionId.UserId:"+
                targetConnection.UserId+", targetConnectionId.ConnectionId:" + targetConnection.ConnectionId);

            await Clients.Client(callingUser.ConnectionId).OtherMemberCallIdAdded(guid, callid);
            _logger.LogInformation("OtherMemberSendRequirement  after call OtherMemberCallIdAdded callingUser.UserId:"+callingUser.UserId+ ", callingUser.ConnectionId:"+ callingUser.ConnectionId+", guid:"+guid+",callid:"+callid);
        }



        /// <summary>
        /// Records a new member's answer on the link between this connection and the target
        /// connection under callid. Acceptance or rejection is then forwarded to the target
        /// connection.
        /// </summary>
        public async Task AnswerCallNewMember(string guid, bool acceptCall,string targetConnectionIdStr,string callid)
        {
                await checkUserJoiner();
                var targetConnection = JsonConvert.DeserializeObject<UserDto>(targetConnectionIdStr);
                lastChangeUserAccess();
                var callingUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == Context.ConnectionId));
                var targetUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == targetConnection.ConnectionId));

                if (callingUser == null)
                {
                    removeThisContextIdFromCallOffer(callid);
                    return;
                }

                // If the target is gone but the caller still has links, the method carries on and
                // sends to the target's last known connection id.
                if (targetUser == null)
                {
                    var callerCallCount = locked(() => _CallConference.Count(c => c.Parties.Any(r => r.FirstConnectionId == callingUser.ConnectionId || r.SecondConnectionId == callingUser.ConnectionId)));
                    if (callerCallCount == 0)
                    {
                        JToken parsedContent = JToken.Parse(JsonConvert.SerializeObject(targetConnection));
                        var json = ToNormalJson(parsedContent);
                        await Clients.Caller.CallEnded(guid, callid, json, $"The other user in your call has left.");
                        removeThisContextIdFromCallOffer(callid);
                        return;
                    }
                }

                JToken parsedContent1 = JToken.Parse(JsonConvert.SerializeObject(callingUser));
                var json1 = ToNormalJson(parsedContent1);

                // && binds tighter than ||, so this matches the link in either direction between
                // the current connection and the target connection.
                var data = locked(() => _CallConference.Where(r => r.CallId == callid).SelectMany(r => r.Parties).FirstOrDefault(r => (r.FirstConnectionId == Context.ConnectionId && targetConnection.ConnectionId == r.SecondConnectionId) || r.SecondConnectionId == Context.ConnectionId && targetConnection.ConnectionId == r.FirstConnectionId));
                if (data!=null)
                {
                    // A year of 1 or less means StartDate still holds its default value, so the
                    // answer time is stored as the start.
                    if (data.StartDate.Year <= 1)
                        data.StartDate = DateTime.Now;
                    data.IsAnswer = acceptCall;
                }

                // Accepting sends the caller's data to the target; rejecting ends the target's
                // attempt with a message.
                if (acceptCall)
                {
                    await Clients.Client(targetConnection.ConnectionId).CallAcceptedNewMember(guid,callid, json1);
                }
                else
                {
                    JToken parsedContent = JToken.Parse(JsonConvert.SerializeObject(callingUser));
                    var json = ToNormalJson(parsedContent);
                    await Clients.Client(targetConnection.ConnectionId).CallEnded(guid, callid, json, $"The user reject your call.");
                }
        }
        /// <summary>
        /// Handles the callee's answer to a ring. Missing parties or a refusal end and clean up the
        /// offer; otherwise the link is marked answered, the caller is told, and the user list is
        /// rebroadcast so InCall flags update.
        /// </summary>
        public async Task AnswerCall(string guid, bool acceptCall,string targetConnectionIdStr,string callid)
        {
                await checkUserJoiner();
                var targetConnection = JsonConvert.DeserializeObject<UserDto>(targetConnectionIdStr);
                lastChangeUserAccess();
                var callingUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == Context.ConnectionId));
                var targetUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == targetConnection.ConnectionId));

                if (callingUser == null)
                {
                    removeThisContextIdFromCallOffer(callid);
                    return;
                }

                // The caller may have disconnected since ringing; the answering side is told and
                // its offer links are dropped.
                if (targetUser == null)
                {
                    
                    JToken parsedContent2 = JToken.Parse(JsonConvert.SerializeObject(targetConnection));
                    var json2 = ToNormalJson(parsedContent2);
                    await Clients.Caller.CallEnded(guid, callid, json2, $"The other user in your call has left.");
                    removeThisContextIdFromCallOffer(callid);
                    return;
                
                }

                // A refusal tells the ringing connection who declined and removes this
                // connection's links.
                if (!acceptCall)
                {
                    JToken parsedContent = JToken.Parse(JsonConvert.SerializeObject(callingUser));
                    var json = ToNormalJson(parsedContent);
                    await Clients.Client(targetConnection.ConnectionId).CallDeclined(guid,callid, json, $"{callingUser.Username} did not accept your call.");
                    removeThisContextIdFromCallOffer(callid);
                    return;
                }

                var isCurrentCall = IsCurrentCall(callingUser, targetUser);

                if (!isCurrentCall)
                {
                    // The answering user must still be a side of some link under callid; if not,
                    // the caller's offer is already gone.
                    var callerPartyCount = locked(() => _CallConference.Where(r => r.CallId == callid).SelectMany(r => r.Parties).Where(r => (r.FirstUserId == callingUser.UserId || r.SecondUserId == callingUser.UserId)).Count());
                    if (callerPartyCount < 1)
                    {
                        JToken parsedContent = JToken.Parse(JsonConvert.SerializeObject(targetConnection));
                        var json = ToNormalJson(parsedContent);
                        removeThisContextIdFromCallOffer(callid);
                        await Clients.Caller.CallEnded(guid, callid, json, $"{targetUser.Username} has already hung up.");
                        return;
                    }

                    // The target connection is already paired under guid or callid. If the
                    // answering user has no link anywhere, it is declined.
                    var currentUserInCall = GetOtherUserInCall(targetUser.ConnectionId,null,guid,callid);

                    if (currentUserInCall != null)
                    {
                        var callerCallCount = locked(() => _CallConference.Where(c => c.Parties.Any(r => r.FirstUserId.ToLower() == callingUser.UserId.ToLower() || r.SecondUserId.ToLower() == callingUser.UserId.ToLower())).Count());
                        if (callerCallCount == 0)
                        {
                            JToken parsedContent = JToken.Parse(JsonConvert.SerializeObject(targetConnection));
                            var json = ToNormalJson(parsedContent);
                            await Clients.Caller.CallDeclined(guid,callid, json, $"{targetUser.Username} choose to accept someone elses call instead of yours :(");
                            return;
                        }

                    }
                }

                JToken parsedContent1 = JToken.Parse(JsonConvert.SerializeObject(callingUser));
                var json1 = ToNormalJson(parsedContent1);



                // Only the link joining exactly these two connections under callid is marked
                // answered; InCall is computed from IsAnswer and IsEnd.
                var data = locked(() => _CallConference.Where(r => r.CallId == callid).SelectMany(r => r.Parties).FirstOrDefault(r => (r.FirstConnectionId == Context.ConnectionId && r.SecondConnectionId == targetConnection.ConnectionId) || (r.FirstConnectionId == targetConnection.ConnectionId && r.SecondConnectionId == Context.ConnectionId)));
                if (data != null)
                {
                    if (data.StartDate.Year <= 1)
                        data.StartDate = DateTime.Now;
                    data.IsAnswer = true;
                }
                await Clients.Client(targetConnection.ConnectionId).CallAccepted(guid, callid, json1);
                await SendUserListUpdate();
        }
        /// <summary>
        /// Removes every link whose CallId is callid or that has the current connection on either
        /// side, then drops conferences left with no links. For example, a connection in links L1
        /// (callid X) and L2 (callid Y), called with X, loses both.
        /// </summary>
        private void removeThisContextIdFromCallOffer(string callid)
        {
            lock (obj)
            {
                var conferences = _CallConference.Where(r => r.Parties.Any(rr => rr.CallId==callid || rr.FirstConnectionId == Context.ConnectionId || rr.SecondConnectionId== Context.ConnectionId)).ToList();
                // Both loops run backwards so removing items does not skip the next one.
                for (int i = conferences.Count - 1; i >= 0; i--)
                {
                    var conference = conferences[i];

                    for (int j = conference.Parties.Count - 1; j >= 0; j--)
                    {
                        var party = conference.Parties[j];
                        if (party.CallId == callid || party.FirstConnectionId == Context.ConnectionId || party.SecondConnectionId==Context.ConnectionId)
                        {
                            conference.Parties.Remove(party);
                        }
                    }
                
                }
                var voidConferences = _CallConference.Where(r => r.Parties.Count == 0).ToList();
                for (int i = voidConferences.Count - 1; i >= 0; i--)
                {
                    var conference = voidConferences[i];
                    _CallConference.Remove(conference);
                }
            }
        }
        private void removeAllCallOfferByConnectionId(string connectionId)
        {
            lock (obj)
            {
                var callOfferChanges = _CallConference.SelectMany(r => r.Parties).Where(rr => rr.FirstConnectionId == connectionId || rr.SecondConnectionId == connectionId).ToList();
                if (callOfferChanges != null && callOfferChanges.Count > 0)
                {
                    if (callOfferChanges.Count > 0)
                        callOfferChanges.RemoveRange(0, callOfferChanges.Count());
                    var data = _CallConference.Where(r => r.Parties.Count == 0).ToList();
                    if (data.Count > 0)
                        data.RemoveRange(0, data.Count());
                }
            }
        }
        
        /// <summary>
        /// Tells the other side of every link that involves the caller's user id that the call
        /// ended, using each link's own CallId, then clears the caller's links and rebroadcasts.
        /// </summary>
        public async Task HangUp(string guid,string callid,bool iscaller)
        {
            await checkUserJoiner();
            lastChangeUserAccess();

            var callingUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == Context.ConnectionId));
            var iscallingNull = false;
            if (callingUser == null)
            {
                 iscallingNull = true;
            }
            
            var callerParties = locked(() => _CallConference.SelectMany(e => e.Parties).Where(e => e.FirstUserId == callingUser.UserId || e.SecondUserId == callingUser.UserId).OrderByDescending(r => r.StartDate).ToList());
            foreach(var CurrentCall in callerParties)
            {
                if (!string.IsNullOrEmpty(CurrentCall.FirstConnectionId) && !string.IsNullOrEmpty(CurrentCall.SecondConnectionId))
                {
                    // The side to notify is picked by comparing user ids, so links from the user's
                    // other connections notify their partners too.
                    var otherId = CurrentCall.FirstUserId == callingUser.UserId ? CurrentCall.SecondConnectionId : CurrentCall.FirstConnectionId;

                    JToken parsedContent1 = JToken.Parse(JsonConvert.SerializeObject(callingUser));
                    var json1 = ToNormalJson(parsedContent1);



                    await Clients.Client(otherId).CallEnded(guid,CurrentCall.CallId, json1, $"{callingUser.Username} has hung up.");
                }
            }
            
            removeAllCallOfferByConnectionId(callingUser.ConnectionId);
            removeThisContextIdFromCallOffer(callid);
            await SendUserListUpdate();
        }

        private void removeAllCallOfferByCallId(string callid)
        {
            if (string.IsNullOrEmpty(callid))
                return;

            var callOfferChanges = locked(() => _CallConference.SelectMany(r => r.Parties).Where(c => c.CallId == callid).ToList());
            if (callOfferChanges != null && callOfferChanges.Count > 0)
                callOfferChanges.RemoveRange(0, callOfferChanges.Count());

            var data2 = locked(() => _CallConference.Where(c => c.CallId == callid || c.Parties.Count == 0).ToList());
            if (data2!=null && data2.Count > 0)
                data2.RemoveRange(0, data2.Count());
        }

        /// <summary>
        /// conferencejsonShare is a JSON array of objects with connectionId, userid and callid.
        /// Each complete item adds a ShareScreen link from this connection to the named connection
        /// in the first conference this connection belongs to.
        /// </summary>
        public async Task SendOtherCallIdForShareScreen(string guid,string conferencejsonShare)
        {
            try
            {
                JArray jArray = JArray.Parse(conferencejsonShare);
                var currentConference=locked(() => this._CallConference.FirstOrDefault(r => r.Parties.Any(rr => rr.FirstConnectionId == Context.ConnectionId || rr.SecondConnectionId == Context.ConnectionId)));
                if (currentConference != null)
                {
                    foreach (JObject item in jArray)
                    {
                        var thisUser = locked(() => _Users.FirstOrDefault(r => r.ConnectionId == Context.ConnectionId));

                        // Items missing any of the three keys are skipped without error.
                        if (item.ContainsKey("connectionId") && item.ContainsKey("userid") && item.ContainsKey("callid"))
                        {
                            lock (obj) currentConference.Parties.Add(new TwoParty()
                            {
                                FirstConnectionId = thisUser.ConnectionId,
                                FirstUserId = thisUser.UserId,
                                SecondConnectionId = item["connectionId"].ToString(),
                                SecondUserId = item["userid"].ToString(),
                                StartDate = DateTime.Now,
                                CallId = item["callid"].ToString(),
                                ShareScreen=true
                            });
                        }

                    }
                }
                // The confirmation is sent even when no conference was found and nothing was
                // added; any exception, including bad JSON or an unregistered caller, skips it
                // silently.
                await Clients.Client(Context.ConnectionId).SendOtherCallIdForShareScreenAllAdded(guid);
            }
            catch (Exception ex)
            {

            }

        }

        /// <summary>
        /// Relays an opaque signal string to the connection paired with this one under callid, or
        /// under beforecallid, which is renamed to callid. It sends only when the caller is
        /// registered, a target is found and GetOtherUserInCall confirms a link; otherwise it logs
        /// the conference state.
        /// </summary>
        public async Task SendSignal(string guid,string signal,string callid,bool iscaller,string beforecallid)
        {
            _logger.LogInformation("SendSignal start");
            lastChangeUserAccess();
            var callingUser = locked(() => _Users.OrderByDescending(r => r.LastUsed).FirstOrDefault(u => u.ConnectionId == Context.ConnectionId));
            var targetConnectionId = getTargetUserFromCallOffer(Context.ConnectionId, callid, iscaller,beforecallid);
            _logger.LogInformation("SendSignal UserId:" + callingUser?.UserId + ", username:" + callingUser?.Username + " ,targetConnectionId:" + targetConnectionId);


            if (callingUser == null || string.IsNullOrEmpty(targetConnectionId)) return;

            var currentUser = GetOtherUserInCall(callingUser.ConnectionId, iscaller, guid,callid);

            if (currentUser != null)
            {

                JToken parsedContent = JToken.Parse(JsonConvert.SerializeObject(callingUser));
                var json = ToNormalJson(parsedContent);

                _logger.LogInformation("SendSignal userCall found:" + json);
                await Clients.Client(targetConnectionId).ReceiveSignal(guid,callid, json, signal,beforecallid);
            }
            else
            {
                _logger.LogInformation("=================================================================== null target==============");
                _logger.LogInformation("SendSignal userCall not found. ConnectionId:"+ callingUser.ConnectionId+", iscaller:"+ iscaller+", guid:"+guid+", callid:"+callid);
                _logger.LogInformation("conference data:" + locked(() => JsonConvert.SerializeObject(this._CallConference)));
                _logger.LogInformation("=================================================================== null target==============");
            }
        }

        /// <summary>
        /// Finds links under callid, or under beforecallid or callid when beforecallid is given,
        /// and returns one side of the oldest link. connectionId is used only in log text.
        /// </summary>
        private string getTargetUserFromCallOffer(string connectionId,string callid,bool iscaller,string beforecallid="")
         {
            
            List<TwoParty> callOffers;
            if (!string.IsNullOrEmpty(beforecallid))
            {
                _logger.LogInformation("getTargetUserFromCallOffer beforecallid:"+beforecallid+", callid:"+ callid + " ,iscaller:" + iscaller+ " ,connectionId:" + connectionId);
                callOffers = locked(() => _CallConference.SelectMany(e => e.Parties).Where(e => e.CallId == beforecallid || e.CallId == callid).OrderByDescending(r => r.StartDate).ToList());
                if (callOffers != null && callOffers.Count > 0)
                {
                    // Renames the found links to the new callid so later lookups that use only
                    // callid still find them.
                    callOffers.ForEach((callOffer) => { callOffer.CallId = callid; });
                    _logger.LogInformation("getTargetUserFromCallOffer beforecallid count:" + callOffers.Count);
                }
                else
                {
                    _logger.LogInformation("getTargetUserFromCallOffer beforecallid: not found");
                }
            }
            else
            {
                callOffers = locked(() => _CallConference.SelectMany(e => e.Parties).Where(e => e.CallId == callid).OrderByDescending(r => r.StartDate).ToList());
                _logger.LogInformation("getTargetUserFromCallOffer callid:" + callid + " ,iscaller:" + iscaller + " ,connectionId:" + connectionId + ", callOffers count:" + callOffers.Count);
            }
            
            if (callOffers == null || callOffers.Count == 0)
            {

                return null;
            }

            // Links are sorted newest first, so the last item is the oldest. Example: P1 started
            // at 10:00 and P2 at 10:05 gives [P2, P1] and P1 is used. The caller side gets
            // SecondConnectionId and the callee side gets FirstConnectionId.
            return iscaller ? callOffers[callOffers.Count-1].SecondConnectionId : callOffers[callOffers.Count - 1].FirstConnectionId;
        }

        /// <summary>
        /// Recomputes each entry's InCall flag, true when its connection is on either side of an
        /// answered, not-ended link, then broadcasts the whole registry camel-cased to every
        /// client.
        /// </summary>
        private async Task SendUserListUpdate()
        {
            lock (obj) _Users.ForEach((u) => {
                u.InCall = _CallConference.Exists(r => r.Parties.Any(b => b.SecondConnectionId == u.ConnectionId && b.IsAnswer && !b.IsEnd)) ||
                _CallConference.Exists(r => r.Parties.Any(b => b.FirstConnectionId == u.ConnectionId && b.IsAnswer && !b.IsEnd));
            });
            JToken parsedContent1 = JToken.Parse(locked(() => JsonConvert.SerializeObject(this._Users)));
            var json = ToNormalJson(parsedContent1);
            await Clients.All.UpdateUserList(json);
        }

        public async Task SendMessageToAll(string guid,string message)
        {
            await checkUserJoiner();
            lastChangeUserAccess();

            // The text is HTML-encoded before delivery and reaches every connected client, whether
            // or not it is registered.
            await Clients.All.ReceiveMessage(guid,HttpUtility.HtmlEncode(message));
        }

        /// <summary>
        /// Broadcasts to a group only if the caller is a member. Each message carries the sender's
        /// display name and picture as "First Last;picture".
        /// </summary>
        public async Task SendMessageToGroup(string guid,string groupname, string message)
        {
            await checkUserJoiner();
            lastChangeUserAccess();
            var callingUser = locked(() => _Users.FirstOrDefault(r => r.ConnectionId == Context.ConnectionId));
            if (!await isGroupMember(callingUser, groupname)) return;
            var contactAndImage = await getContactName(callingUser);
            await Clients.Group(groupname.ToLower()).ReceiveMessageFromGroup(guid,groupname.ToLower(),HttpUtility.HtmlEncode(message), contactAndImage);
        }

        /// <summary>
        /// Matches on user name. SingleOrDefaultAsync throws when more than one user matches. With
        /// no match the null parts become empty, giving " ;". For example, names "A" and "B" with
        /// picture "p.png" give "A B;p.png".
        /// </summary>
        private async Task<string> getContactName(UserDto whoSendThisMess)
        {
            var contact = await _messengerContext.Users.SingleOrDefaultAsync(r =>r.UserName==whoSendThisMess.Username);
            return contact?.FirstName + " " + contact?.LastName+";"+contact?.ProfilePic;
        }

        /// <summary>
        /// Delivers to every registered connection of toUserId and returns whether at least one was
        /// found. When created with fromCode set, it neither registers nor touches the caller, for
        /// use outside a hub invocation.
        /// </summary>
        public async Task<bool> SendMessage(string guid,string toUserId, string message)
        {
            var isUserOnline = false;
            
            if (!_fromCode)
            {
                await checkUserJoiner();
                lastChangeUserAccess();
            }

                var toUsers = locked(() => _Users.Where(r => r.UserId.ToLower() == toUserId.ToLower()).ToList());

                foreach (var toUser in toUsers)
                {
                    if (toUser != null)
                    {
                        isUserOnline = true;
                        await Clients.Client(toUser.ConnectionId).ReceiveMessage(guid, HttpUtility.HtmlEncode(message));
                    }
                }
            return isUserOnline;
        }

        /// <summary>
        /// Forwards an emoji change either to every connection of contactId or, when isgroup is set
        /// and the caller is a member, to that group. senderId is "" for an unregistered caller,
        /// and the emoji arguments are not HTML-encoded.
        /// </summary>
        public async Task sendEmoji(string guid, string ids,string addremup,string emj,string contactId,bool isgroup,string beforeEmj)
        {
            await checkUserJoiner();
            lastChangeUserAccess();
            var callingUser = locked(() => _Users.FirstOrDefault(r => r.ConnectionId == Context.ConnectionId));

            string senderId = "";
            if (callingUser != null)
            {
                senderId = callingUser.UserId;
            }

            

            if (!isgroup)
            {
                var toUsers = locked(() => _Users.Where(r => r.UserId.ToLower() == contactId.ToLower()).ToList());

                foreach (var toUser in toUsers)
                {
                    if (toUser != null)
                    {
                        await Clients.Client(toUser.ConnectionId).ReceiveEmoji(guid, ids, addremup, emj, isgroup, contactId,senderId, beforeEmj);
                    }
                }
            }
            else if (await isGroupMember(callingUser, contactId))
            {
                await Clients.Group(contactId.ToLower()).ReceiveEmoji(guid, ids, addremup, emj, isgroup, contactId,senderId, beforeEmj);
            }
        }

        /// <summary>
        /// Marks messages between the caller and senderid as seen through the sp_seen_mess
        /// procedure, then notifies all of the sender's connections. The procedure is skipped for
        /// an unregistered caller, but the notice is still sent.
        /// </summary>
        public async Task SeenMessege(string guid,string messId,string senderid)
        {
            await checkUserJoiner();
            var callingUser = locked(() => _Users.FirstOrDefault(r => r.ConnectionId == Context.ConnectionId));
            if (callingUser != null)
            {
                var pars = new { userId = callingUser.UserId, contactId = senderid };
                await _messengerContext.Messeges.SelectQuery("sp_seen_mess", pars, CommandType.StoredProcedure);
            }

            var toUsers = locked(() => _Users.Where(r => r.UserId.ToLower() == senderid.ToLower()).ToList());

            foreach (var toUser in toUsers)
            {
                if (toUser != null)
                {
                    await Clients.Client(toUser.ConnectionId).OnSeenMess(guid, HttpUtility.HtmlEncode(messId));
                }
            }
        }

        /// <summary>
        /// messId "all" calls sp_seenInGroup without a MessegeAccessId; any other value must parse
        /// as an int or int.Parse throws FormatException. senderid "all" notifies the whole group
        /// if the caller is a member, otherwise only the sender's connections.
        /// </summary>
        public async Task SeenMessegeForGroup(string guid, string messId,string senderid, string groupid)
        {
            await checkUserJoiner();
            var callingUser = locked(() => this._Users.Where(r => r.ConnectionId == Context.ConnectionId).FirstOrDefault());
            if (callingUser != null)
            {
                dynamic pars = null;
                if (messId!="all")
                {
                    pars = new { GroupUserId = callingUser.UserId, MessegeAccessId = int.Parse(messId), groupuid = groupid };
                }else
                {
                    pars = new { GroupUserId = callingUser.UserId, groupuid = groupid };
                }
                await _messengerContext.GroupUserSeens.SelectQuery("sp_seenInGroup", pars, CommandType.StoredProcedure);
                
            }
            if (senderid == "all")
            {
                if (await isGroupMember(callingUser, groupid))
                    await Clients.Group(groupid.ToLower()).OnSeenMessForGroup(guid, groupid,HttpUtility.HtmlEncode(messId));
            }
            else
            {
                var toUsers = locked(() => this._Users.Where(r => r.UserId.ToLower() == senderid.ToLower()).ToList());
                foreach (var toUser in toUsers)
                {
                    if (toUser != null)
                    {
                        await Clients.Client(toUser.ConnectionId).OnSeenMessForGroup(guid, groupid, HttpUtility.HtmlEncode(messId));
                    }
                }
            }
        }

        /// <summary>
        /// Keep-alive: only the exact text "__ping__" gets a "__pong__" reply to this connection.
        /// Nothing is registered and LastUsed is not refreshed.
        /// </summary>
        public async Task Ping(string guid, string message)
        {
            if (message == "__ping__")
                await Clients.Client(Context.ConnectionId).OnPong(guid,HttpUtility.HtmlEncode("__pong__"));
        }

    }
}
