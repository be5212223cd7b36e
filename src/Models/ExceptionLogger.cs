/*
 * One logged exception record: its message and stack trace, the request URL and posted parameters,
 * the username and user id, the client IP, OS and browser, and the time it was logged. Its Id is a
 * long.
 */
using System;

namespace Messenger.Models
{
    public class ExceptionLogger
    {
        public long Id { get; set; }
        public string ExceptionMessage { get; set; }
        public string Url { get; set; }
        public string PostParam { get; set; }
        public string Username { get; set; }
        public string ExceptionStackTrace { get; set; }
        public DateTime LogTime { get; set; }
        public string IP { get; set; }
        public string OS { get; set; }
        public string Browser { get; set; }
        public string UserId { get; set; }
    }
}
