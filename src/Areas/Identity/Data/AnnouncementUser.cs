using System.ComponentModel.DataAnnotations.Schema;
using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// One recipient of an announcement, with when it was seen.
/// </summary>
public class AnnouncementUser : BaseEntity
{
    public int AnnouncementId { get; set; }
    public string ToUserId { get; set; }
    public bool IsSeen { get; set; }
    public DateTime? SeenDate { get; set; }

    /// <summary>
    /// When sp_getNextAnnouncement hands this row out to be pushed, and whether it has.
    /// </summary>
    public DateTime? SendDate { get; set; }
    public bool IsSent { get; set; }

    [NotMapped]
    public string FullName { get; set; }
}
