/*
 * Models call state: TwoParty tracks one call between two users, with each side's user and
 * connection ids, answer and end flags, timing and screen sharing. CallConference groups several
 * TwoParty records under one CallId. UserDto records a connected user's connection and call
 * status, and UserCall wraps a list of these users.
 */
using System.Collections.Generic;

namespace Messenger.Models
{
    /// <summary>
    /// برای ارتباط دو نفره ذخیره می شود
    /// </summary>
    public class TwoParty
    {
        public string FirstUserId
        {
            get; set;
        }
        public string FirstConnectionId
        {
            get; set;
        }
        public string SecondUserId
        {
            get; set;
        }
        public string SecondConnectionId
        {
            get; set;
        }
        public string CallId
        {
            get; set;
        }
        /// <summary>
        /// این ارتباط از یک طرف پاسخ داده شده
        /// </summary>
        public bool IsAnswer
        {
            get; set;
        }
        /// <summary>
        /// این ارتباط دو طرفه تمام شده
        /// </summary>
        public bool IsEnd { get; set; }
        public System.DateTime StartDate { get; set; }
        /// <summary>
        /// EndDate is nullable, so a call that has not ended has no end time;
        /// CallConference.EndDate is not nullable and defaults to DateTime.MinValue.
        /// </summary>
        public System.DateTime? EndDate { get; set; }
        public bool ShareScreen { get; set; }
    }
    public class CallConference
    {
        public System.DateTime StartDate { get; set; }
        public System.DateTime EndDate { get; set; }
        public string CallId { get; set; }
        public List<TwoParty> Parties { get; set; }
    }
    public class UserDto
    {
        public string UserId { get; set; }
        public string Username { get; set; }
        public string ConnectionId { get; set; }
        /// <summary>
        /// InCall and CallId are separate fields, and nothing here keeps them consistent, so
        /// setting one does not update the other.
        /// </summary>
        public bool InCall { get; set; }
        public bool IsApp { get; set; }
        public string CallId { get; set; }
        public bool IsTemp { get; set; }
        public System.DateTime LastUsed { get; set; }
    }
    public class UserCall
    {
        public List<UserDto> Users { get; set; }
    }

}
