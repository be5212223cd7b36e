using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// One call from UserId to ToUserId; sp_updateCallLog sets IsAnswer and Duration when it ends.
/// </summary>
public class CallLog : BaseEntity
{
    public string ToUserId { get; set; }
    public bool IsVideo { get; set; }
    public bool IsAnswer { get; set; }
    public double Duration { get; set; }
    public DateTime? LastChange { get; set; }
}
