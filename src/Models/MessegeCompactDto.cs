/*
 * A message list together with a nullable last-seen time, where null means no time is available.
 */
using Messenger.Data;
using System;
using System.Collections.Generic;

namespace Messenger.Models
{
    public class MessegeCompactDto
    {
        public List<Message> res { get; set; }
        public DateTime? UserLastSeen { get; set; }
    }
}
