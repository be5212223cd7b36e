/*
 * Turns the messaging app's requests into database calls and shapes the results for callers. Most
 * methods take the acting user's id as a parameter, pass it with request values to a stored
 * procedure or SQL text through the shared MessengerContext, and return the rows directly or
 * mapped into DTOs. File paths are built under the hosting environment's content root.
 * UserManager, the email sender, configuration and the HTTP context accessor are resolved from the
 * service provider inside each call. Some methods build on others: sendMessMobile calls sendMess
 * and then GetDataForOffline, and GpsAndUserData calls SaveAddressData before it reads. The mobile
 * entry points SeenNotif, GetUserNotifData and GpsAndUserData do nothing unless wPass equals a
 * fixed literal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Messenger.Areas.Identity.Data;
using Messenger.Controllers;
using Messenger.Data;
using Messenger.Models;
using Messenger.Services;

namespace Messenger.Repositories
{
    /// <summary>
    /// Keeps no per-request state of its own. Every method receives the acting user id as an
    /// argument, so one instance can serve any caller that shares the injected context.
    /// </summary>
    public class MessengerRepository
    {

        private readonly ILogger<HomeController> _logger;
        private readonly MessengerContext _messengerContext;
        private readonly string _cs;
        /// <summary>
        /// Its ContentRootPath is the base for the uploadData and ProfilePics folders that
        /// VoiceRecorder, UploadFiles and GetFileAsync read or write.
        /// </summary>
        private readonly IHostingEnvironment _hostingEnvironment;
        /// <summary>
        /// Services are fetched from this provider at call time rather than injected, so each
        /// method gets whatever the container resolves at that moment.
        /// </summary>
        private readonly IServiceProvider _serviceProvider;

        public MessengerRepository(ILogger<HomeController> logger, MessengerContext messengerContext, string cs, IHostingEnvironment hostingEnvironment, IServiceProvider serviceProvider)
        {
            _logger = logger;
            _messengerContext = messengerContext;
            _cs = cs;
            _hostingEnvironment = hostingEnvironment;
            _serviceProvider = serviceProvider;
        }
        /// <summary>
        /// Expects the procedure to return two result sets: table 0 with one survey row and table 1
        /// with one row per response. If either set is missing or empty, the matching part of the
        /// result stays at its default: a blank Survey with Id 0, or an empty list. A DBNull in any
        /// of the cast columns throws InvalidCastException.
        /// </summary>
        public static MonitorSurveyResultDto GetMonitorSurveyResult(int surveyId,DataAccess dal,string userid)
        {
            var ds = dal.GetDs("sp_getSurveysResult", new SqlParameter[] {
                        new SqlParameter("uid", userid),
                          new SqlParameter("surveyId", surveyId),

                    }, System.Data.CommandType.StoredProcedure);


            Survey Survay = new Survey();

            List<SurveyMonitorResultDto> surveyResults = new List<SurveyMonitorResultDto>();
            // Only the first row of table 0 is read, and any further rows are ignored.
            if (ds.Tables.Count > 0 && ds.Tables[0].Rows.Count > 0)
            {

                Survay.Id = (int)ds.Tables[0].Rows[0]["Id"];
                Survay.IsActive = (bool)ds.Tables[0].Rows[0]["IsActive"];
                Survay.ShowResultToUser = (bool)ds.Tables[0].Rows[0]["ShowResultToUser"];
                Survay.Question = ds.Tables[0].Rows[0]["Question"].ToString();
                Survay.Title = ds.Tables[0].Rows[0]["Title"].ToString();
                Survay.UserId = ds.Tables[0].Rows[0]["UserId"].ToString();
                Survay.Answer1 = ds.Tables[0].Rows[0]["Answer1"].ToString();
                Survay.Answer2 = ds.Tables[0].Rows[0]["Answer2"].ToString();
                Survay.Answer3 = ds.Tables[0].Rows[0]["Answer3"].ToString();
                Survay.Answer4 = ds.Tables[0].Rows[0]["Answer4"].ToString();
                Survay.Answer5 = ds.Tables[0].Rows[0]["Answer5"].ToString();
                Survay.Answer6 = ds.Tables[0].Rows[0]["Answer6"].ToString();
                Survay.CountOfAnswer = (int)ds.Tables[0].Rows[0]["CountOfAnswer"];


            }
            // The second table is read even when the first was empty, and in that case every
            // Answer text resolves to null because the Survey fields were never set.
            if (ds.Tables.Count > 1 && ds.Tables[1].Rows.Count > 0)
            {

                for (int i = 0; i < ds.Tables[1].Rows.Count; i++)
                {
                    SurveyMonitorResultDto itemSurveys = new SurveyMonitorResultDto();

                    itemSurveys.AnswerIndex = (int)ds.Tables[1].Rows[i]["AnswerIndex"];
                    // Maps AnswerIndex onto the survey's answer text. Index 3 yields Answer3, and
                    // any value outside 1–5 falls through to Answer6, so 0, 6 and 9 all become
                    // Answer6.
                    itemSurveys.Answer = itemSurveys.AnswerIndex == 1 ? Survay.Answer1 : itemSurveys.AnswerIndex == 2 ? Survay.Answer2 : itemSurveys.AnswerIndex == 3 ? Survay.Answer3 : itemSurveys.AnswerIndex == 4 ? Survay.Answer4 : itemSurveys.AnswerIndex == 5 ? Survay.Answer5 : Survay.Answer6;
                    itemSurveys.PersonnelNo = ds.Tables[1].Rows[i]["PersonnelNo"].ToString();
                    itemSurveys.FullName = ds.Tables[1].Rows[i]["FullName"].ToString();
                    // A direct cast, so a NULL CreatedDate throws here instead of giving a default
                    // date.
                    itemSurveys.CreatedDate = (DateTime)ds.Tables[1].Rows[i]["CreatedDate"];
                    surveyResults.Add(itemSurveys);

                }



            }

            return new MonitorSurveyResultDto
            {
                Survey = Survay,
                SurveyResults = surveyResults

            };
        }

        /// <summary>
        /// Finds the other side of a conversation from a message-access id. With userid "A", access
        /// UserId "A" and ToUser "B", the branch gives uid "B"; when userid equals ToUser it gives
        /// UserId instead. That uid is then looked up as a user, or as a group unique id if no user
        /// matches.
        /// </summary>
        public async Task<ChatDTO> IndexShowInChat(int? showInChat, string userid)
        {
            ChatDTO myData = new ChatDTO();
            myData.ShowInChat = showInChat;
            // A null showInChat becomes 0 through GetValueOrDefault before the lookup.
            var messAccess = await _messengerContext.MessageAccesses.Get(myData.ShowInChat.GetValueOrDefault());
            // Plain string equality, so the comparison is case-sensitive, unlike the lowered
            // comparisons in GetCall and CreateGroup.
            string uid = userid == messAccess.ToUser ? messAccess.UserId : messAccess.ToUser;

             
            // The anonymous property name supplies the @uid parameter in the group query below.
            var par = new { uid };
            myData.ShowInChatData = new ShowInChatDto();


            var user = await _messengerContext.Users
            .FirstOrDefaultAsync(r => r.Id == uid);
            if (user == null)
            {
                // First() throws InvalidOperationException when no group has this unique id, so a
                // uid that is neither a user nor a group fails here.
                var groups =
                    await _messengerContext.Groups.SelectQuery("select * from [group] with(nolock) where GroupUniqueeId=@uid", par, CommandType.Text);
                myData.ShowInChatData.ContactName = groups.First().Title;
                myData.ShowInChatData.ProfileImage = groups.First().GroupIcon;
                myData.ShowInChatData.Role = groups.First().GroupBIO;
                myData.ShowInChatData.IsGroup = true;

            }
            else
            {
                myData.ShowInChatData.ContactName = user.FirstName + " " + user.LastName;
                myData.ShowInChatData.ProfileImage = user.ProfilePic;
                myData.ShowInChatData.Role = user.Position;
                myData.ShowInChatData.IsGroup = false;
            }
            // Set on both branches, so callers always get the resolved counterpart id, whether it
            // is a user or a group.
            myData.ShowInChatData.ShowInChatUID = uid;
            return myData;
        }
        public async Task<List<Message>> SetFCMToken(string token, string uid)
        {
            var par = new { userId = uid, token };
            // The procedure runs through the Messeges set, so whatever it returns is materialised
            // as Message rows and passed back unchanged.
            var res = await _messengerContext.Messeges.SelectQuery("sp_setFCMToken", par, CommandType.StoredProcedure);
            return res;
        }
        public async Task<List<Message>> SeenMessege(string contactId, string uid)
        {
            var par = new { userId = uid, contactId };
            var res = await _messengerContext.Messeges.SelectQuery("sp_seen_mess", par, CommandType.StoredProcedure);
            return res;
        }
        public async Task<List<Message>> GetSearchContent(string searchKey, string uid)
        {
            var par = new { userId = uid, searchKey };
            var res = await _messengerContext.Messeges.SelectQuery("sp_searchContent", par, CommandType.StoredProcedure);
            return res;
        }
        /// <summary>
        /// Status 1 starts a call by inserting a CallLog with only ToUserId and IsVideo, and
        /// returns the new id as { data = id }. Any other status updates the log through a
        /// procedure and wraps the returned rows the same way.
        /// </summary>
        public async Task<object> CallLogUpdate(int Status, string ToUser, bool IsVideo, double? duration, string uid)
        {
            if (Status == 1)
            {

                var id = await _messengerContext.CallLogs.Insert(new CallLog
                {
                    ToUserId = ToUser,
                    IsVideo = IsVideo
                });
                var res = new { data = id };
                return res;
            }
            else
            {
                // isAnswer is derived from Status: 2 or more means answered, while 0 or any
                // negative value means not answered. A null duration is passed through as-is.
                var par = new { userid = uid, touserid = ToUser, isAnswer = (Status > 1), duration = duration };
                var data = await _messengerContext.CallLogs.SelectQuery("sp_updateCallLog", par, CommandType.StoredProcedure);
                var res = new { data };
                return res;
            }
        }
        /// <summary>
        /// Flags each call's direction relative to uid.
        /// </summary>
        public async Task<List<CallLogDto>> GetCall(string uid)
        {
            var par = new { uid };
            var res = await _messengerContext.CallLogs.GetQuery<CallLogDto>("sp_getCall", par, CommandType.StoredProcedure);
            res.ForEach(item =>
            {
                // Compares ids case-insensitively: UserId "Ab" with uid "aB" counts as outgoing. A
                // null UserId throws NullReferenceException here.
                if (item.UserId.ToLower() == uid.ToLower())
                {
                    item.Outcall = true;
                }
                else
                {
                    // An incoming call is flagged only if it was answered, so an unanswered
                    // incoming call leaves both Outcall and Incall false.
                    if (item.IsAnswer)
                    {
                        item.Incall = true;
                    }
                }
            });
            return res;
        }
        /// <summary>
        /// Stores a message through sp_addMess. Both text and file messages go through this path,
        /// and VoiceRecorder and sendMessMobile reuse the same procedure.
        /// </summary>
        public async Task<List<Message>> sendMess(string mess, string contactId, bool isfile, string replyId, string forwardId, string editId, string uid, string caption = "")
        {
            // Empty id strings become null so the procedure receives SQL NULL instead of ''. A
            // null argument stays null.
            replyId = replyId == "" ? null : replyId;
            forwardId = forwardId == "" ? null : forwardId;
            editId = editId == "" ? null : editId;
            if (!string.IsNullOrEmpty(caption))
            {
                // The caption is packed into the body after a "||" separator. For example, "a.jpg"
                // with caption "hi" is stored as "a.jpg||hi", and GetFileAsync cuts at that
                // separator to recover the file name.
                mess = mess + "||" + caption;
            }
            var par = new { userId = uid, toUserId = contactId, mess, isfile, replyId, forwardId, editId };
            var res = await _messengerContext.Messeges.SelectQuery("sp_addMess", par, CommandType.StoredProcedure);
            return res;
        }
        /// <summary>
        /// Returns "" both when wPass does not match and when the update succeeds. Only an
        /// exception produces a non-empty string, which is the exception message.
        /// </summary>
        public async Task<string> SeenNotif(string uid, int notifId, string wPass)
        {

            if (wPass != null && wPass == "CHANGE_ME_MOBILE_PASSWORD")
            {
                try
                {
                    var par = new { userId = uid, notifId };
                    var res = await _messengerContext.Messeges.SelectQuery("sp_seen_notif", par, CommandType.StoredProcedure);
                    return "";
                }
                catch (Exception ex)
                {
                    return ex.Message;
                }
                  

            }
            return "";
        }
        /// <summary>
        /// Returns null unless wPass matches, user is non-null and the procedure returns at least
        /// one row. Tuple elements are filled by position: the first row's Id goes into
        /// showInboxNotif, the joined bodies into lastSeen, the joined links into isLocationStatus
        /// and the joined ids into status.
        /// </summary>
        public async Task<(int showInboxNotif, string lastSeen, string isLocationStatus, string status)?> GetUserNotifData(MessengerUser user,string wPass)
        {
            if (wPass != null && wPass == "CHANGE_ME_MOBILE_PASSWORD" && user!=null)
            {
              
                var par = new { userId = user.Id };

                var notification = await _messengerContext.Notifications.SelectQuery("sp_getMaxNotifId", par, CommandType.StoredProcedure);
                if (notification.Count>0)
                {
                    string links = "";
                    string messageBodies = "";
                    string notificationIds = "";
                    // Null values become "" before joining with ";;;". For example, links null and
                    // "x" join to ";;;x", keeping each value's position aligned with the other
                    // lists.
                    links = string.Join(";;;", notification.Select(r => r.LinkUrl??""));
                    // When every entry was empty, the join is only separators, such as ";;;;;;"
                    // for three rows. This check collapses that to "".
                    if (links.Replace(";;;", "").Length == 0)
                        links = "";

                    messageBodies  = string.Join(";;;", notification.Select(r => r.MessageBody??""));
                    if (messageBodies.Replace(";;;", "").Length == 0)
                        messageBodies = "";

                    // The same ";;;" join is applied to ids, so the three strings can be split in
                    // parallel on the receiving side.
                    notificationIds = string.Join(";;;", notification.Select(r => r.NotificationId.ToString()));
                    if (notificationIds.Replace(";;;", "").Length == 0)
                        notificationIds = "";

                    return (notification[0].Id,messageBodies,links,notificationIds);
                }

            }
            return null;



        }

        public async Task<List<Message>> GetAccounts(string searchKey, string userid)
        {
            var par = new { userid, searchKey };
            var accounts = await _messengerContext.Messeges.SelectQuery("sp_getAccounts", par, CommandType.StoredProcedure);
            return accounts;

        }



        /// <summary>
        /// Maps a status word to its stored byte: online 0, away 1, busy 2, offline 3. Any other
        /// string, including a different casing such as "Online", also maps to 0.
        /// </summary>
        public async Task SetStatus(string status, string uid)
        {
            // FindAsync returns null for an unknown id, and the next line would then throw
            // NullReferenceException.
            var user = await _messengerContext.Users.FindAsync(uid);
            user.Status = status == "online" ? (byte)0 : status == "away" ? (byte)1 : status == "busy" ? (byte)2 : status == "offline" ? (byte)3 : 0;

            // Update marks the whole entity as modified, so SaveChangesAsync writes every column
            // of the user, not just Status.
            _messengerContext.Update<MessengerUser>(user);
            await _messengerContext.SaveChangesAsync();
        }
        /// <summary>
        /// Saves the uploaded audio under uploadData through FileService.GetFiles. It then posts
        /// the returned file name to the contact as a file message with the same procedure that
        /// sendMess uses, but with no reply, forward or edit ids.
        /// </summary>
        public async Task<List<Message>> VoiceRecorder(string uid, IFormFileCollection audio_data, string user)
        {
            string folderName = Path.Combine(_hostingEnvironment.ContentRootPath, "uploadData");
            var possibleFileName = FileService.GetFiles(audio_data.ToList(), folderName);
            var par = new
            {
                userId = uid,
                toUserId = user,
                mess = possibleFileName,
                isfile = true
            };

            var messages = await _messengerContext.Messeges.SelectQuery("sp_addMess", par, CommandType.StoredProcedure);


            await _messengerContext.Users.FindAsync(user);
            return messages;

        }
        /// <summary>
        /// Writes the files into uploadData and returns the name string from FileService.GetFiles.
        /// No message is created here, so the caller must post that name itself.
        /// </summary>
        public string UploadFiles(IFormFileCollection files)
        {
            string possibleFileName = "";
            string folderName = Path.Combine(_hostingEnvironment.ContentRootPath, "uploadData");

            possibleFileName += FileService.GetFiles(files.ToList(), folderName);
            return possibleFileName;
        }
        /// <summary>
        /// Appends one location record for uid, stamped with the server's local DateTime.Now rather
        /// than UTC.
        /// </summary>
        public async Task SaveAddressData(double Latitude, double Longitude, string Address, string uid)
        {
            LogAddress logAddress = new LogAddress();
            logAddress.Latitude = Latitude;
            logAddress.Longitude = Longitude;
            logAddress.Address = Address;
            logAddress.UserId = uid;
            logAddress.CreatedDate = DateTime.Now;
            await _messengerContext.LogAddresses.Insert(logAddress, false, true);
        }
        /// <summary>
        /// Because &amp;&amp; short-circuits, the user lookup runs only after wPass matches. The
        /// type pattern fails on null, so an unknown userId also returns null. For a known user,
        /// the address is logged first and the first Id returned by sp_getMaxNotifId is sent back.
        /// </summary>
        public async Task< int?> GpsAndUserData(double latD, double longD, string gpsData, string userId, string wPass)
        {
            if (wPass != null && wPass== "CHANGE_ME_MOBILE_PASSWORD" && await _messengerContext.Users.FindAsync(userId) is MessengerUser user)
            {
                await SaveAddressData(latD, longD, gpsData, userId);
                var par = new
                {
                    userId
                };

                // This is read through the Messeges set, so rows are materialised as Message and
                // only their Id is used.
                var messAccess = await _messengerContext.Messeges.SelectQuery("sp_getMaxNotifId", par, CommandType.StoredProcedure);
                if (messAccess.Count > 0)
                {
                    return messAccess[0].Id;
                }

            }
            return null;

           
        }
        public async Task <List<ReactionReportDto>> ReactionReport(string messid,string uid)
        {
            var par = new
            {
                uid,
                messid
            };

            var list = await _messengerContext.Messeges.GetQuery<ReactionReportDto>("[sp_getReactionReport]", par, System.Data.CommandType.StoredProcedure);
            return list;
        }
        /// <summary>
        /// Returns the first string from the procedure, or null when it returns no rows.
        /// </summary>
        public async Task <string>SendEmoji(string messid, string emj, string uid)
        {
            var par = new
            {
                uid,
                messid,
                emj,
            };

            var list = await _messengerContext.Messeges.GetQuery<string>("[sp_sendEmoji]",par, System.Data.CommandType.StoredProcedure);
            return list.FirstOrDefault();
        }
        /// <summary>
        /// The first argument is passed to the procedure as uid, and the second keeps its own name.
        /// </summary>
        public async Task <List<EmojiDto>>GetEmoji(string originaluserId, string selecteduserid)
        {
            var par = new
            {
                uid = originaluserId,
                selecteduserid
            };

            var emoj = await _messengerContext.Messeges.GetQuery<EmojiDto>("[dbo].[sp_getContactEmoji]", par, System.Data.CommandType.StoredProcedure);
            return emoj;
        }

        public async Task<List<Message>> DelMess(string messid, string uid)
        {
            var par = new
            {
                userId = uid,
                messid
            };

            var messages = await _messengerContext.Messeges.SelectQuery("[sp_delMessage]", par, System.Data.CommandType.StoredProcedure);
            return messages;
        }
        /// <summary>
        /// Looks up access with sp_getFileAccess and returns null unless the first row grants
        /// permission. On success, it returns a read-only stream that allows other readers. The
        /// caller owns this stream and must dispose of it.
        /// </summary>
        public async Task<FileStream> GetFileAsync(string userId, string fileName, string fileType,bool th)
        {

            var filePermissionDto = await _messengerContext.Messeges.GetQuery<FilePermissionDto>("sp_getFileAccess", new { userId, fileName, fileType }, CommandType.StoredProcedure);
            if (filePermissionDto != null && filePermissionDto.Count > 0 && filePermissionDto.First().HasPermission)
            {
                string fullName = filePermissionDto.First().Body.ToLower();
                var messageBody = filePermissionDto.First().Body;
                // Strips a caption stored after "||", so "doc.pdf||notes" becomes "doc.pdf". A
                // body that starts with "||" has index 0 and is left untouched because the test is
                // > 0.
                if (messageBody.IndexOf("||") > 0)
                {
                    messageBody = messageBody.Substring(0, messageBody.IndexOf("||"));
                }
                var messageBody_lower = messageBody.ToLower();
                // Any fileType other than "pro" or "up" keeps fullName as the lowercased raw Body,
                // caption included, and File.Open then resolves it against the process's current
                // directory.
                switch (fileType)
                {
                    case "pro":
                        fullName = Path.Combine(_hostingEnvironment.ContentRootPath, "ProfilePics", messageBody);
                        break;

                    case "up":
                        if (th)
                        {

                            // Documents have no image of their own, so a thumbnail request for
                            // pdf, doc or docx is redirected to a generated .jpg in the thumbnails
                            // folder.
                            if (messageBody_lower.EndsWith(".pdf") || messageBody_lower.EndsWith(".doc") || messageBody_lower.EndsWith(".docx"))
                            {
                                // Replace order matters. ".docx" is replaced before ".doc", so
                                // "a.docx" becomes "a.jpg"; the reverse order would yield
                                // "a.jpgx".
                                fullName = Path.Combine(_hostingEnvironment.ContentRootPath, "uploadData", th ? "thumbnails" : "", messageBody.Replace(".pdf", ".jpg").Replace(".docx", ".jpg").Replace(".doc", ".jpg"));
                                break;

                            }
                           
                        }

                        // When th is false, the empty segment is ignored by Path.Combine, giving
                        // uploadData/<name>.
                        fullName = Path.Combine(_hostingEnvironment.ContentRootPath, "uploadData", th ? "thumbnails" : "", messageBody);

                        break;
                }
                // Throws FileNotFoundException if the stored name has no file on disk, for example
                // a missing thumbnail.
                FileStream fileStream = System.IO.File.Open(fullName, FileMode.Open, FileAccess.Read, FileShare.Read);
                return fileStream;
            }
            return null;
        }

        /// <summary>
        /// Fetches one page of 20 messages. minId "0" starts at row 0, and any other value is
        /// parsed, so "153" sends minimumId 153 with topCount 20.
        /// </summary>
        public async Task<List<Message>> GetContactMessage(string minId, string contactId, int? messAccId, bool IsGroup, string uid)
        {
            int startRow, Count;

            if (minId == "0")
            {
                startRow = 0;
                Count = 20;
            }
            else
            {
                // int.Parse throws FormatException for non-numeric minId and ArgumentNullException
                // for null.
                startRow = int.Parse(minId);
                Count = 20;
            }
            var par = new
            {
                userId = uid,
               
                minimumId = startRow,
               

                topCount = Count,
                
                contactId,
                messAccId,
                IsGroup

            };

            var messages = await _messengerContext.Messeges.SelectQuery("[sp_getContactMessage]",par ,System.Data.CommandType.StoredProcedure);
            return messages;


        }
        /// <summary>
        /// Does nothing when the creator's CanCreateGroup flag is false or the user row is missing.
        /// Otherwise, it inserts the group with a fresh Guid as its unique id, then adds one
        /// GroupUser row per member id.
        /// </summary>
        public async Task CreateGroup(Group DataInput, string userid)
        {
            try
            {
                var par = new { uid = userid };
               var cancreate= await _messengerContext.Groups
                                  .GetQuery<bool>("select CanCreateGroup from [aspnetusers] with(nolock) where id=@uid", par, CommandType.Text);
                
                    if (cancreate!=null && cancreate.Count>0&& cancreate.First())
                    {
                    

                        Group group = new Group
                        {
                            Title = DataInput.Title,
                            GroupBIO = DataInput.GroupBIO,
                            GroupUniqueeId = Guid.NewGuid()
                        };
                        int groupId = await _messengerContext.Groups.Insert(group);
                        // Mutates the caller's DataInput, so after the call its GroupUserIds list
                        // also contains the creator.
                        DataInput.GroupUserIds = DataInput.GroupUserIds ?? new List<string>();
                        // The creator is added only if absent, compared case-insensitively. Other
                        // entries, including repeats, each get their own GroupUser row.
                        if (!DataInput.GroupUserIds.Select(r => r.ToLower()).Contains(userid.ToLower()))
                        {
                            DataInput.GroupUserIds.Add(userid);
                        }

                        foreach (var item in DataInput.GroupUserIds)
                        {
                            await _messengerContext.GroupUsers.Insert(new GroupUser
                            {
                                GroupId = groupId,
                                GroupUserId = item,

                            });

                        }

                    }
                

            }
            catch (Exception)
            {
                throw;
            }
        }
        public async Task<List<SeenMessDto>> GetSeenListMess(int messId, string userid)
        {
            var par = new { userid, messId };
            

            var seenList = await _messengerContext.Messeges.GetQuery<SeenMessDto>("sp_getSeenListMess", par, System.Data.CommandType.StoredProcedure);
            return seenList;
        }
        /// <summary>
        /// Every contact gets a thumbnail URL: "p.png" becomes "/ProfilePics/thumbnails/p.png", and
        /// a null or empty picture becomes the default user-profile.png.
        /// </summary>
        public async Task<List<MessengerUserDto>> AllContact(string userid)
        {
            var par = new { userid };

            var contacts = await _messengerContext.Messeges.GetQuery<MessengerUserDto>("sp_getAllValidUsers", par, CommandType.StoredProcedure);
            contacts.ForEach(r =>
            {
                r.ProfilePic = "/ProfilePics/thumbnails/" + (string.IsNullOrEmpty(r.ProfilePic) ? "user-profile.png" : r.ProfilePic);
            });
            return contacts;

        }
        /// <summary>
        /// The result is inverted from the query's meaning: true means the user is missing,
        /// inactive or deleted.
        /// </summary>
        public async Task<bool> CheckUserIsInvalid(string userid)
        {
            var par = new { uid = userid };
            var isValid = await _messengerContext.Groups
                .GetQuery<bool>("select cast(1 as bit) from [aspnetusers] with(nolock) where id=@uid and isActive=1 and isDeleted=0", par, CommandType.Text);
            if (isValid == null || isValid.Count == 0 || !isValid.First())
            {
                return true;
            }
            return false;
        }
        public async Task DeleteChat(string contactId, string userId)
        {
            var par = new { userId, contactId };
            await _messengerContext.Messeges.SelectQuery("sp_deleteChat", par, CommandType.StoredProcedure);
        }
        /// <summary>
        /// Takes the contact's newest tblLogger row by LoggerId, and returns null when the contact
        /// has no logger rows.
        /// </summary>
        public async Task<DateTime?> UserLastSeen(string contactId, string userid)
        {
            var par = new { contactId };
            var lastSeen = await _messengerContext.Messeges
                .GetQuery<DateTime>("select top 1 DateAdded from tblLogger with(nolock)where UserId = @contactId order by LoggerId desc", par, CommandType.Text);
            if (lastSeen != null && lastSeen.Count > 0)
            {
                return lastSeen.First();
            }
            return null;
        }
        /// <summary>
        /// uid is the contact or group being viewed, and userid is the viewer. The profile
        /// procedure returns message rows, which are split into pictures, voices and files by
        /// extension below.
        /// </summary>
        public async Task<ProfileDTO> Profile(string uid, int? minimumId, bool IsGroup, string userid)
        {
            var values = new { userId = userid, contactId = uid, minimumId, IsGroup };
            var res = await _messengerContext.Messeges.SelectQuery("[sp_getProfileData]", values, CommandType.StoredProcedure);
            List<DateTime> lastSeen = null;
            if (!IsGroup)
            {
                lastSeen = await _messengerContext.Messeges
                    .GetQuery<DateTime>("select top 1 DateAdded from tblLogger with(nolock)where UserId = @contactId order by LoggerId desc", values, CommandType.Text);
            }
            ProfileDTO myData = new ProfileDTO();
            // This query runs for groups too, but its result is used only in the non-group branch.
            // Deleted or inactive users produce no UserData.
            var user = await _messengerContext.Users.Include(r => r.CurrentCompany)
                .Where(r => r.IsDeleted == false && r.IsActive)
                .FirstOrDefaultAsync(r => r.Id == uid);
            if (!IsGroup)
            {
                if (user != null)
                {
                    myData.UserData = new MessengerUserDto
                    {
                        ProfilePic = user.ProfilePic,
                        Id = user.Id,
                        CompanyName = user.CurrentCompany?.Title,
                        Position = user.Position,
                        Name = user.FirstName + " " + user.LastName,
                        BIO = user.BIO,
                        PersonnelNo = user.PersonnelNo
                    };
                }
            }
            else
            {
                var par = new { uid };
                // First() throws when the group unique id does not exist.
                var groups =
                    await _messengerContext.Groups.SelectQuery("select * from [group] with(nolock) where GroupUniqueeId=@uid", par, CommandType.Text);
                myData.UserData = new MessengerUserDto
                {
                    ProfilePic = groups.First().GroupIcon,
                    Id = groups.First().GroupUniqueeId.ToString(),
                    CompanyName = "",
                    Position = "",
                    Name = groups.First().Title ?? "",
                    BIO = groups.First().GroupBIO,
                    PersonnelNo = ""
                };
            }
            myData.IsGroup = IsGroup;
            // The extension is taken from the last '.', so "a.b.png" counts as ".png". A body with
            // no '.' is excluded from all three lists.
            myData.Pictures = res.Where(r => r.LowerBody.LastIndexOf('.') >= 0 && FileService.ImgExtention.Contains(r.LowerBody.Substring(r.LowerBody.LastIndexOf('.')))).ToList();
            myData.Voices = res.Where(r => r.LowerBody.LastIndexOf('.') >= 0 && FileService.AudioExtention.Contains(r.LowerBody.Substring(r.LowerBody.LastIndexOf('.')))).ToList();
            // Files holds everything with an extension that is neither image nor audio. The three
            // lists therefore never overlap.
            myData.Files = res.Where(r => r.LowerBody.LastIndexOf('.') >= 0
                && !FileService.ImgExtention.Contains(r.LowerBody.Substring(r.LowerBody.LastIndexOf('.')))
                && !FileService.AudioExtention.Contains(r.LowerBody.Substring(r.LowerBody.LastIndexOf('.')))).ToList();
            myData.CurrentUserId = userid;
            if (lastSeen != null && lastSeen.Count > 0)
            {
                myData.LastSeen = lastSeen.FirstOrDefault();
            }
            return myData;
        }
        /// <summary>
        /// Builds the main chat screen: contacts with their last messages, SOS users, whether the
        /// viewer may create groups, and window notifications.
        /// </summary>
        public async Task<ChatDTO> IndexNormalData(string userid, int? id)
        {
            var par = new { uid = userid };
            var accessor = _serviceProvider.GetService<IHttpContextAccessor>();
            // Seeds three session defaults when IsCameraPermission is missing or empty, so later
            // reads of these keys find a value.
            if (string.IsNullOrEmpty(accessor.HttpContext.Session.GetString("IsCameraPermission")) || string.IsNullOrEmpty(accessor.HttpContext.Session.GetString("IsCameraPermission")))
            {
                accessor.HttpContext.Session.SetString("IsCameraPermission", true.ToString());
                accessor.HttpContext.Session.SetString("IsMicrophonePermission", true.ToString());
                accessor.HttpContext.Session.SetString("IsAndroid", false.ToString());
            }
            var userPar = new { userId = userid };
            var messages = await _messengerContext.Messeges.SelectQuery("sp_getContactsWithLastMessegeCount", userPar, CommandType.StoredProcedure);
            var companies = await _messengerContext.Companies.GetAll();
            var sosUsers = await _messengerContext.Users
                .Where(r => r.SOS && r.IsDeleted == false && r.IsActive)
                .OrderBy(r => r.OrderIdInChatList)
                .ToListAsync();
            var sosDto = new List<MessengerUserDto>();
            // Each SOS user becomes a DTO with a thumbnail path. A null picture gets the default,
            // but an empty string does not, unlike AllContact.
            sosUsers.ForEach(r =>
            {
                var dto = new MessengerUserDto();
                dto.ProfilePic = "/ProfilePics/thumbnails/" + (r.ProfilePic ?? "user-profile.png");
                dto.CompanyName = r.CurrentCompany?.Title;
                dto.Position = r.Position;
                dto.Id = r.Id;
                dto.Name = r.FirstName + " " + r.LastName;
                dto.PersonnelNo = r.PersonnelNo;
                if (r.CompanyId.HasValue)
                {
                    // When CompanyId is set, the title from the preloaded company list replaces
                    // the one from CurrentCompany. SingleOrDefault throws if two companies share
                    // that Id.
                    dto.CompanyName = companies.SingleOrDefault(rr => rr.Id == r.CompanyId)?.Title;
                }
                sosDto.Add(dto);
            });
            ChatDTO myData = new ChatDTO();
            myData.Messages = messages;
            // Uses server local time, the same clock as SaveAddressData.
            myData.ServerDate = DateTime.Now;
            myData.FirstOpen = id;
            myData.SOSUsers = sosDto;
            var cancreate = await _messengerContext.Groups
                .GetQuery<bool>("select CanCreateGroup from [aspnetusers] with(nolock) where id=@uid", par, CommandType.Text);
            if (cancreate != null && cancreate.Count > 0 && cancreate.First())
            {
                myData.CanCreateGroup = true;
            }
            myData.Notifications = await _messengerContext.Notifications.GetQuery<NotificationDto>("sp_getWindowNotification", userPar, CommandType.StoredProcedure);
            return myData;
        }

        /// <summary>
        /// Returns false when the user is not found, when the update fails, or when anything
        /// throws.
        /// </summary>
        internal async Task<bool> SetBio(string bio, string userid)
        {
            try
            {
                var userManager = _serviceProvider.GetService<UserManager<MessengerUser>>();
                var user = await userManager.FindByIdAsync(userid);
                if(user is not null)
                {
                    user.BIO = bio;
                    return (await userManager.UpdateAsync(user)).Succeeded;
                }
                return false;
            }
            catch (Exception ex)
            {
                return false;
               
            }
        }
        /// <summary>
        /// Returns true once the email is sent, and false on any exception. An unknown email gives
        /// a null user, which GeneratePasswordResetTokenAsync rejects by throwing, so that case
        /// also returns false.
        /// </summary>
        internal async Task<bool> ForgetPassword(string email)
        {
            try
            {
                var userManager = _serviceProvider.GetService<UserManager<MessengerUser>>();
                var emailSender = _serviceProvider.GetService<IEmailSender>();
                var user = await userManager.FindByEmailAsync(email);
                var code = await userManager.GeneratePasswordResetTokenAsync(user);
                // The raw token is Base64Url-encoded, which uses only '-' and '_' with no padding,
                // so it can sit in the query string unescaped. The reset page must reverse this
                // with WebEncoders.Base64UrlDecode.
                code = WebEncoders.Base64UrlEncode(Encoding.UTF8.GetBytes(code));
                var emailTo = user.Email;
                // The link starts with the configured AppUrl, else the app's own address, never
                // with the request's Host header.
                string baseUrl = _serviceProvider.GetService<IConfiguration>()["AppUrl"] ?? Messenger.Hubs.SchaduleAnnouncement._appurl;
                var callbackUrl =  baseUrl  + "/Identity/Account/ResetPassword?code=" + code;
                // The callback URL is HTML-encoded because it is placed inside an href attribute
                // of the mail body.
                await emailSender.SendEmailAsync(email, "Reset Password",
                            $"Please reset your password by <a href='{HtmlEncoder.Default.Encode(callbackUrl)}'>clicking here</a>.");
               
                return true;
            }
            catch (Exception ex)
            {
                return false;

            }
        }

        /// <summary>
        /// Sends without a caption, then returns the offline delta for the sender. editId is passed
        /// on, so an edited message can be included in the returned bodies.
        /// </summary>
        internal async Task<OfflineDto> sendMessMobile(string mess, string contactId, int minId, DateTime lastChangeOfUser, bool isfile, string replyId, string forwardId, string editId, string uid,int minIdOfBody)
        {
            await sendMess(mess, contactId, isfile, replyId, forwardId, editId, uid);
            var res=await GetDataForOffline(uid, minId, lastChangeOfUser, minIdOfBody, editId);
            return res;
        }

        internal async Task<List<Survey>> GetUserSurvay(string uid)
        {
            var par = new { uid };
              
           var surveys= await _messengerContext.Surveys.GetQuery<Survey>("[sp_getUserSurveys]", par,CommandType.StoredProcedure);


            return surveys;

        }

        /// <summary>
        /// An Id of 0 creates a survey with StartTime set to now, and any other Id sends a null
        /// StartTime. Null text fields are sent as "". Returns the first int from the procedure,
        /// and res[0] throws ArgumentOutOfRangeException if it returns no rows.
        /// </summary>
        public async Task<int> AddEditSurvayData(Areas.Identity.Data.Survey item, string uid)
        {
            if (item.Id == 0)
            {
                item.StartTime = DateTime.Now;
            }
            else
            {
                item.StartTime = null;
            }
            var par = new
            {
                Answer1 = item.Answer1 ?? "",
                Answer2 = item.Answer2 ?? "",
                Answer3 = item.Answer3 ?? "",
                Answer4 = item.Answer4 ?? "",
                Answer5 = item.Answer5 ?? "",
                Answer6 = item.Answer6 ?? "",
                item.CountOfAnswer,
                item.EndTime,
                item.StartTime,
                Title = item.Title ?? "",
                ToGroups = item.ToGroups ?? "",
                uid = uid ?? "",
                item.ShowResultToUser,
                Question = item.Question ?? "",
                item.Id,
                item.IsActive,
            };
            var res=await _messengerContext.Surveys.GetQuery<int>("sp_addEditSurvay", par,CommandType.StoredProcedure);
            return res[0];
        }


        /// <summary>
        /// Collects everything a mobile client needs to sync since lastChangeOfUser. The queries
        /// run one after another and are packed into a single OfflineDto. Message bodies are paged
        /// by minIdOfBody, while message accesses are paged by minId.
        /// </summary>
        public async Task<Models.OfflineDto> GetDataForOffline(string uid, int? minId, DateTime lastChangeOfUser, int minIdOfBody, string? editId = null, bool calllogupdate = false)
        {
            var bodyPar = new
            {
                uid,
                minId = minIdOfBody,
                lastChangeOfUser,
                editId

            };
            var par = new
            {
                uid,
                minId,
                lastChangeOfUser

            };
            var messages = await _messengerContext.Messeges.GetQuery<OfflineMessegeDto>("[sp_getOfflineMessege]", bodyPar, CommandType.StoredProcedure);
            var messageAccesses = await _messengerContext.MessageAccesses.SelectQuery("[sp_getOfflineMessegeAccess]", par, CommandType.StoredProcedure);
            var contactAndGroups = await _messengerContext.MessageAccesses.GetQuery<ContactAndGroupDto>("[sp_getOfflineContactAndGroups]", new { uid, lastChangeOfUser }, CommandType.StoredProcedure);
            // lastcalllogUpdate is always sent as true.
            var callLogs = await _messengerContext.MessageAccesses.GetQuery<OfflineCallLogDto>("[sp_getOfflineCallLog]", new { uid, lastChangeOfUser, lastcalllogUpdate = true }, CommandType.StoredProcedure);
            // SingleOrDefault throws if more than one row carries the caller's id. If the caller's
            // own row is present, it is enriched with email and phone from Users, and SingleAsync
            // throws when no such user exists.
            var contact = contactAndGroups.SingleOrDefault(r => r.Id == uid);
            if (contact != null)
            {
                var me = await _messengerContext.Users.SingleAsync(r => r.Id == uid);
                contact.Email = me.Email;
                contact.Phonenumber = me.PhoneNumber;

            }
            var parChanges = new { uid, lastChangeOfUser };
            var notif = await _messengerContext.Notifications.GetQuery<NotificationMobileDto>("sp_getOfflineNotification", parChanges, CommandType.StoredProcedure);
            var messReact = await _messengerContext.Notifications.GetQuery<MessageReactionMobileDto>("sp_getOfflineMessageReactions", parChanges, CommandType.StoredProcedure);
            var surv = await _messengerContext.Notifications.GetQuery<Survey>("sp_getOfflineSurveys", parChanges, CommandType.StoredProcedure);
            var survResult = await _messengerContext.Notifications.GetQuery<SurveyResultDto>("sp_getOfflineSurveyResults", parChanges, CommandType.StoredProcedure);
         
           
            var offlineDto = new Models.OfflineDto()
            {
                Messeges = messages,
                MessegeAccesses = messageAccesses,
                ContactAndGroups = contactAndGroups,
                CallLogs = callLogs,
                Notifications = notif,
                MessageReactions = messReact,
                Surveys = surv,
                SurveyResults = survResult
            };
           
            return offlineDto;
        }
        public async Task<List<ContactAndGroupDto>> GetAllContactAndGroupsOffline(string uid)
        {
            // Passes a fixed early cutoff as lastChangeOfUser, so the procedure returns the full
            // contact and group list instead of a delta.
            var res = await _messengerContext.MessageAccesses.GetQuery<ContactAndGroupDto>("[sp_getOfflineContactAndGroups]", new { uid, lastChangeOfUser = "2023-01-01" }, CommandType.StoredProcedure);
            return res;
        }
        public async Task<int> GetMessegeidByMessegeAccessId(int messaccid)
        {
            // First() throws InvalidOperationException when the message-access id has no joined
            // message.
            var res = await _messengerContext.Messeges.GetQuery<int>("select m.id from message m join messageaccess ma on ma.messageid=m.id where ma.id=@messaccid", new { messaccid }, CommandType.Text);
            return res.First();
        }
        public async Task<UserSimpleData> GetUserSimpleByUid(string userid)
        {
            // The display name is built in SQL as first and last name with a space. First() throws
            // for an unknown id.
            var res = await _messengerContext.Groups
                .GetQuery<UserSimpleData>("select FirstName+N' '+LastName Name,ProfilePic from [aspnetusers] with(nolock) where id=@userid", new { userid }, CommandType.Text);
            return res.First();
        }
    }
}
