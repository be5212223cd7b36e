using System.ComponentModel.DataAnnotations.Schema;
using Messenger.Data;
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// A chat group; clients and SignalR know it by GroupUniqueeId.
/// </summary>
public class Group : BaseEntity
{
    public string Title { get; set; }
    public string GroupIcon { get; set; }
    public string GroupBIO { get; set; }
    public Guid GroupUniqueeId { get; set; }
    public DateTime? DateEdited { get; set; }

    /// <summary>
    /// Member ids posted by the forms; the members are GroupUser rows.
    /// </summary>
    [NotMapped]
    public List<string> GroupUserIds { get; set; } = new();

    [NotMapped]
    public SelectList Users { get; set; }
}
