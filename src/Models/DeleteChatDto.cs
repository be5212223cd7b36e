/*
 * Request body naming the contact whose chat is to be deleted.
 */
namespace Messenger.Models
{
    public class DeleteChatDto
    {
        public string contactId { get; set; }
    }
}
