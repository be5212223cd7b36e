/*
 * Password reset request carrying an email and a WSPass value.
 */
namespace Messenger.Models
{
    public class ForgetPasswordDto
    {
        public string email { get; set; }
        public string WSPass { get; set; }
    }
}
