/*
 * Bundle of everything a client syncs for offline use, each as its own list: messages and their
 * access entries, contacts and groups, call logs, notifications, reactions, surveys and survey
 * result totals.
 */
using Messenger.Areas.Identity.Data;
using Messenger.Data;
using System.Collections.Generic;

namespace Messenger.Models
{
    public class OfflineDto
    {
        public List<OfflineMessegeDto> Messeges { get; set; }
        public List<MessageAccess> MessegeAccesses { get; set; }
        public List<ContactAndGroupDto> ContactAndGroups { get; set; }
        public List<OfflineCallLogDto> CallLogs { get; set; }
        public List<NotificationMobileDto> Notifications { get; set; }
        public List<MessageReactionMobileDto> MessageReactions { get; set; }
        public List<Survey> Surveys { get; set; }
        public List<SurveyResultDto> SurveyResults { get; set; }
    }
}
