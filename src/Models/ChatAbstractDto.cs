/*
 * Summary row for one chat in a chat list: the total and unread message counts, the contact's
 * identity, company, position and picture, the minimum and maximum message ids, and whether the
 * chat is a group.
 */
namespace Messenger.Models
{
    public class ChatAbstractDto
    {
        public int cntAllMess { get; set; }
        public int cntNewMess { get; set; }
        public string userId { get; set; }
        public string CompanyTitle { get; set; }
        public string Position { get; set; }
        public string UserName { get; set; }
        public string ContactName { get; set; }
        public string ProfilePic { get; set; }
        public int minid { get; set; }
        public int maxid { get; set; }
        public bool IsGroup { get; set; }
    }
}
