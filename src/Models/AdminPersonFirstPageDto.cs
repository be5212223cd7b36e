/*
 * Adds the resulting message list to the single-sender filter parameters it inherits.
 */
using Messenger.Data;
using System.Collections.Generic;

namespace Messenger.Models
{
    public class AdminPersonFirstPageDto: AdminPersonFirstPageParameterDto
    {
        public List<Message> MessegeList { get; set; }
    }
}
