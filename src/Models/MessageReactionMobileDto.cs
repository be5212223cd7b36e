/*
 * Reaction record sent to mobile clients: who reacted, to which message access entry, optionally
 * as a group user, and with what reaction, plus its creation time and deletion flag.
 */
using System;

namespace Messenger.Models
{
    public class MessageReactionMobileDto
    {
        public int Id { get; set; }
        public DateTime? CreatedDate { get; set; }
        public bool IsDeleted { get; set; }
        public string UserId { get; set; }
        public int MessegeAccessId { get; set; }
        public string GroupUserId { get; set; }
        public string Reaction { get; set; }
    }
}
