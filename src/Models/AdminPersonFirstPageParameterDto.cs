/*
 * Filter input for one sender, with a SelectList of users to pick from.
 */
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Messenger.Models
{
    public class AdminPersonFirstPageParameterDto
    {
        public SelectList Users { get; set; }
        public string FromUser { get; set; }
    }
}
