/*
 * Profile page model that splits messages into pictures, files and voices, with the user data, the
 * current user's id, a last-seen time and a group flag.
 */
using Messenger.Data;
using System;
using System.Collections.Generic;

namespace Messenger.Models
{
    public class ProfileDTO
    {
        public List<Message> Pictures { get; set; }
        public List<Message> Files { get; set; }
        public List<Message> Voices { get; set; }
        public MessengerUserDto UserData { get; set; }
        public string CurrentUserId { get; set; }
        public DateTime LastSeen { get; set; }
        public bool IsGroup { get; set; }
    }
}
