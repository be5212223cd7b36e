using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// A reaction put on a message.
/// </summary>
public class MessageReaction : BaseEntity
{
    public DateTime? LastChange { get; set; }
}
