using Microsoft.AspNetCore.Identity;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// Identity role; Order sorts the roles in the user form.
/// </summary>
public class MessengerRole : IdentityRole
{
    public int Order { get; set; }
}
