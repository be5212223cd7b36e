using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// A message shown in the chat from ShowDate for DurationInSecond seconds.
/// </summary>
public class Announcement : BaseEntity
{
    public string Title { get; set; }
    public string MessegeBody { get; set; }
    public DateTime ShowDate { get; set; }
    public int DurationInSecond { get; set; }
    public bool IsFile { get; set; }
}
