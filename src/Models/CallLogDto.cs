/*
 * One call-history row as shown to a user: the other party's id, name and picture, when the call
 * was created, its duration as a double, whether it was answered or was a video call, and flags
 * for incoming and outgoing calls.
 */
using System;

namespace Messenger.Models
{
    public class CallLogDto
    {
        public string UserId
        {
            get; set;
        }
        public string ToUserId
        {
            get; set;
        }
        public string ContactName
        {
            get; set;
        }
        public string ProfilePic
        {
            get; set;
        }
        public DateTime CreatedDate
        {
            get; set;
        }
        public double Duration
        {
            get; set;
        }
        public bool IsAnswer
        {
            get; set;
        }
        public bool IsVideo
        {
            get; set;
        }
        public bool Incall
        {
            get; set;
        }
        public bool Outcall
        {
            get; set;
        }
    }
}
