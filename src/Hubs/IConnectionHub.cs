/*
 * Collects every call the server can push to a connected client into one interface, so each push
 * is a Task-returning method with fixed parameters. Every member except UpdateUserList takes a
 * guid string first. Most then pass call, group or message ids and a JSON payload as plain
 * strings. Together the members cover call set-up and teardown, added call members, screen
 * sharing, signalling, direct and group messages, seen receipts, emoji reactions and surveys.
 */
using System.Threading.Tasks;

namespace Messenger.Hubs
{
    /// <summary>
    /// The methods ConnectionHub calls on its clients.
    /// </summary>
    public interface IConnectionHub
    {
        Task CallAccepted(string guid, string callid, string json);
        Task CallAcceptedNewMember(string guid, string callid, string json);
        Task CallDeclined(string guid, string callid, string json, string message);
        Task CallEnded(string guid, string callid, string json, string message);
        Task IncomingCall(string guid, string callid, string json, bool isVideo);
        Task IncomingCallAddMember(string guid, string callid, string json, string userlist);
        Task OnGetNewSurvey(string guid, string groupId, string json);
        Task OnPong(string guid, string message);
        Task OnSeenMess(string guid, string messId);
        Task OnSeenMessForGroup(string guid, string groupId, string messId);
        Task OnSelectSurveyAnswer(string guid, int surveyId, int choiceIndex, string senderId, string groupId);
        Task OtherMemberAddCallId(string guid, string connectionId, string userId);
        Task OtherMemberCallIdAdded(string guid, string callid);
        Task ReceiveEmoji(string guid, string ids, string addremup, string emj, bool isgroup, string contactId, string senderId, string beforeEmj);
        Task ReceiveMessage(string guid, string message);
        Task ReceiveMessageFromGroup(string guid, string groupname, string message, string contactAndImage);
        Task ReceiveSignal(string guid, string callid, string json, string signal, string beforecallid);
        Task SendOtherCallIdForShareScreenAllAdded(string guid);
        Task ShareScreenStoped(string guid, string callid);
        Task UpdateUserList(string json);
    }
}
