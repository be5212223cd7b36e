/*
 * Mobile file upload request: the target contact, an optional reply id and caption, and the same
 * sync cursors used when sending messages.
 */
namespace Messenger.Models
{
    public class UploadFileMobileDto
    {
        public string contactId { get; set; }

        public int minId { get; set; }
        public string lastChangeOfUser { get; set; }


        public string replyId { get; set; }
        public string fileCaption { get; set; }
        public int MinIdOfBody { get; set; }


    }
}
