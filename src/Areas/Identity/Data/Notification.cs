using System.ComponentModel.DataAnnotations.Schema;
using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// An admin notification; IsWindow ones show in the chat page, the others are pushed through the
/// hub.
/// </summary>
public class Notification : BaseEntity
{
    public string MessageBody { get; set; }
    public string LinkUrl { get; set; }
    public bool IsWindow { get; set; }

    /// <summary>
    /// List-typed, so Insert skips it.
    /// </summary>
    public List<NotificationAccess> NotificationAccesses { get; set; }

    [NotMapped]
    public int NotificationId { get; set; }

    /// <summary>
    /// Recipient counts filled by sp_monitorNotification.
    /// </summary>
    [NotMapped]
    public int cntAll { get; set; }

    [NotMapped]
    public int cntSeen { get; set; }
}
