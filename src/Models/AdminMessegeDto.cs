/*
 * Adds the list of messages that match the filters to the message filter parameters it inherits.
 */
using Messenger.Data;
using System.Collections.Generic;

namespace Messenger.Models
{
    public class AdminMessegeDto: AdminMessegeParameterDto
    {
        public List<Message> MessegeList { get; set; }
    }
}
