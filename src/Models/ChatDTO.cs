/*
 * Payload for the chat screen: messages, SOS users, notifications, the server time, and optional
 * settings, with ShowInChatDto describing a contact or group to display.
 */
using System;
using System.Collections.Generic;
using Messenger.Data;

namespace Messenger.Models
{
    public class ChatDTO
    {
        public List<Message> Messages { get; set; }
        public List<MessengerUserDto> SOSUsers { get; set; }
        public List<NotificationDto> Notifications { get; set; }
        public DateTime ServerDate { get; set; }
        /// <summary>
        /// FirstOpen and ShowInChat are nullable ints, so null means not set, which is distinct
        /// from zero.
        /// </summary>
        public int? FirstOpen { get; set; }
        public int? ShowInChat { get; set; }
        public bool CanCreateGroup { get; set; }
        public ShowInChatDto ShowInChatData { get; set; }
    }

    public class ShowInChatDto
    {
        public string ShowInChatUID { get; set; }
        public string Role { get; set; }
        public string ProfileImage { get; set; }
        /// <summary>
        /// ContactName and IsGroup have internal setters, so only code in this assembly can assign
        /// them, although anyone can read them.
        /// </summary>
        public string ContactName { get; internal set; }
        public bool IsGroup { get; internal set; }
    }
}
