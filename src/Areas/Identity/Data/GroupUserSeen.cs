using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// A group member (GroupUserId) has seen the group message MessegeAccessId; written by
/// sp_seenInGroup.
/// </summary>
public class GroupUserSeen : BaseEntity
{
    public int MessegeAccessId { get; set; }
    public string GroupUserId { get; set; }
    public bool IsSeen { get; set; }
}
