/*
 * Holds messenger-wide options: open joining or a private join password, whether users may edit or
 * delete messages, the admin, a LoginFailedLock value and unseen-message email.
 */
using System.ComponentModel.DataAnnotations;

namespace Messenger.Data;

public class MessengerSetting : BaseEntity
{
    public bool AnyoneCanJoin { get; set; }

    [StringLength(100)]
    public string? PrivatePassForJoin { get; set; }

    public bool UserCanDeleteMessege { get; set; }
    public bool UserCanEditMessege { get; set; }
    public string? Admin { get; set; }

    [StringLength(36)]
    public string? AdminUserId { get; set; }


    [StringLength(36)]
    public string? LoginFailedLock { get; set; }

    public bool SendEmailIfNotSeen { get; set; }
}
