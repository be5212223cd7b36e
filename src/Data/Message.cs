/*
 * Holds a chat message: its stored columns (body, file and group flags, change time) plus many
 * NotMapped values that query results fill for display, such as sender name, counts, delivery and
 * seen state.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Messenger.Data;

public class Message : BaseEntity
{
    [StringLength(4000)]
    public string? Body { get; set; }

    /// <summary>
    /// NotMapped keeps this and the other marked properties out of the column list the Dapper
    /// repository builds for Insert and Update.
    /// </summary>
    [NotMapped]
    public string LowerBody { get; set; }

    public bool IsFile { get; set; }
    public bool IsGroup { get; set; }

    [NotMapped]
    public string? UserName { get; set; }

    [NotMapped]
    public string? grpContactName { get; set; }

    [NotMapped]
    public int minid { get; set; }

    [NotMapped]
    public int maxid { get; set; }

    [NotMapped]
    public string? ContactName { get; set; }

    [NotMapped]
    public string? ProfilePic { get; set; }

    [NotMapped]
    public string? Position { get; set; }

    [NotMapped]
    public string? CompanyTitle { get; set; }

    [NotMapped]
    public byte Status { get; set; }

    [NotMapped]
    public int cntNewMess { get; set; }


    [NotMapped]
    public int cntAllMess { get; set; }

    [NotMapped]
    public bool IsReciver { get; set; }

    [NotMapped]
    public bool? IsDevilerd { get; set; }

    [NotMapped]
    public int? ReplyId { get; set; }

    [NotMapped]
    public bool IsForward { get; set; }

    [NotMapped]
    public bool? IsSeen { get; set; }

    /// <summary>
    /// Left out of the repository's column list because its type name contains List.
    /// </summary>
    public List<MessageAccess> MessageAccesses { get; set; }

    [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
    public DateTime LastChangeDate { get; set; }
}
