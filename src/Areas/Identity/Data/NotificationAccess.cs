using System.ComponentModel.DataAnnotations.Schema;
using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// One recipient of a notification, with its seen and clicked state.
/// </summary>
public class NotificationAccess : BaseEntity
{
    public int NotificationId { get; set; }
    public Notification CurrentNotification { get; set; }
    public string ToUserId { get; set; }
    public bool IsSeen { get; set; }
    public bool IsClicked { get; set; }

    [NotMapped]
    public string UserName { get; set; }
}
