using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// An entry to or exit from a building by ToUserId, recorded by the guard UserId through
/// sp_getQRCodeData.
/// </summary>
public class EntryExit : BaseEntity
{
    public int BuilingId { get; set; }
    public bool IsEnter { get; set; }
    public string ToUserId { get; set; }
}
