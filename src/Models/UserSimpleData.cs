/*
 * Holds just a user's name and profile picture value.
 */
namespace Messenger.Models;

public class UserSimpleData
{
    public string Name { get; set; }
    public string ProfilePic { get; set; }
}
