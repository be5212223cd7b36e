using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// Membership of the user GroupUserId in the group GroupId.
/// </summary>
public class GroupUser : BaseEntity
{
    public int GroupId { get; set; }
    public string GroupUserId { get; set; }
}
