/*
 * Ties a message id to a stored file's unique id and extension.
 */
namespace Messenger.Data;

public class MessageFileHelper : BaseEntity
{
    public int MessegeId { get; set; }
    public Guid FileUniqueId { get; set; }
    public string Extension { get; set; }
}
