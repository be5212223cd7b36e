using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// A reaction (an emoji name) put by UserId on the message MessegeAccessId; a removed one is
/// kept with IsDeleted set, so the mobile sync sees the removal.
/// </summary>
public class MessageReaction : BaseEntity
{
    public int MessegeAccessId { get; set; }
    public string Reaction { get; set; }
    public DateTime? LastChange { get; set; }
}
