using System.ComponentModel.DataAnnotations.Schema;
using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// A poll of up to six answers sent to users (ToUsers) and groups (ToGroups), both
/// comma-separated lists.
/// </summary>
public class Survey : BaseEntity
{
    public string Title { get; set; }
    public string Question { get; set; }
    public string Answer1 { get; set; }
    public string Answer2 { get; set; }
    public string Answer3 { get; set; }
    public string Answer4 { get; set; }
    public string Answer5 { get; set; }
    public string Answer6 { get; set; }
    public int CountOfAnswer { get; set; }
    public bool ShowResultToUser { get; set; }
    public bool IsActive { get; set; }
    public DateTime? StartTime { get; set; }
    public DateTime? EndTime { get; set; }
    public string ToUsers { get; set; }
    public string ToGroups { get; set; }

    /// <summary>
    /// The current user's answer, filled from a query; no column.
    /// </summary>
    [NotMapped]
    public int AnswerIndex { get; set; }

    [NotMapped]
    public bool IsDone { get; set; }
}
