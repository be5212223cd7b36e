/*
 * A reaction emoji from one user on the message access entry given by MessageAccessId, with a
 * sender flag.
 */
namespace Messenger.Models
{
    public class EmojiDto
    {
        public string Emoji { get; set; }
        public string UserId { get; set; }
        public bool IsSender { get; set; }
        public int MessageAccessId { get; set; }
    }
}
