/*
 * Flattened view of a message relative to another user; its own Id and CreatedDate hide the base
 * ones, and this CreatedDate is non-nullable.
 */
using System.ComponentModel.DataAnnotations.Schema;

namespace Messenger.Data;

[NotMapped]
public class MessageDto : BaseEntity
{
    public int Id { get; set; }
    public DateTime CreatedDate { get; set; }
    public string OtherUserId { get; set; }
    public string? Body { get; set; }
    public bool IsFile { get; set; }
    public int? ReplyId { get; set; }
    public bool IsForward { get; set; }
    public bool IsSeen { get; set; }
    public bool IsDevilerd { get; set; }
    public bool IsReciver { get; set; }
}
