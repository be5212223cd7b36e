/*
 * Filter inputs for an admin message view: a count kept as a string, a sender and a recipient, and
 * a SelectList of users to choose them from.
 */
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Messenger.Models
{
    public class AdminMessegeParameterDto
    {
        public string CountOfMessege { get; set; }
        public SelectList Users { get; set; }
        public string FromUser { get; set; }
        public string ToUser { get; set; }
    }
}
