/*
 * Compact message row for offline sync: the body or a file flag, creation time, deletion flag,
 * author, and whether the message belongs to a group.
 */
namespace Messenger.Models
{
    public class OfflineMessegeDto
    {
        public int Id { get; set; }
        public string Body { get; set; }
        public bool IsFile { get; set; }
        public System.DateTime CreatedDate { get; set; }
        public bool IsDeleted { get; set; }
        public string UserId { get; set; }
        public bool IsGroup { get; set; }
    }
}
