using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// An emoji of the reaction catalogue seeded in MessengerContext.
/// </summary>
public class Reaction : BaseEntity
{
    public string Title { get; set; }
    public bool IsPopular { get; set; }
}
