/*
 * Mobile send request: the message text or a file flag, the target contact, optional reply,
 * forward and edit ids as strings, and the sync cursors minId, lastChangeOfUser and MinIdOfBody.
 */
namespace Messenger.Models
{
    public class SendMessMobileDto
    {
        public string mess { get; set; }
        public string contactId { get; set; }
        public int minId { get; set; }
        public string lastChangeOfUser { get; set; }
        public bool isfile { get; set; }
        public string replyId { get; set; }
        public string forwardId { get; set; }
        public string editId { get; set; }
        public int MinIdOfBody { get; set; }




    }
}
