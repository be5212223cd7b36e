/*
 * Links one message to one recipient user, with optional reply and forward targets and
 * per-recipient seen and delivered flags; MessageId is the foreign key to CurrentMessage.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Messenger.Data;

public class MessageAccess : BaseEntity
{
    [ForeignKey("CurrentMessage")] public int MessageId { get; set; }

    [StringLength(36)]
    public string? ToUser { get; set; }

    public int? ReplyId { get; set; }

    public int? ForwardId { get; set; }

    public Message CurrentMessage { get; set; }

    public bool IsSeen { get; set; }

    public bool IsDevilerd { get; set; }


    [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
    public DateTime LastChangeDate { get; set; }
}
