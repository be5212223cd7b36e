/*
 * Call log row for offline sync: the other party, the duration, the answered and video flags, when
 * the call was created and by which user.
 */
using System;

namespace Messenger.Models
{
    public class OfflineCallLogDto
    {
        public int Id { get; set; }
        public string ToUserId { get; set; }
        public double Duration { get; set; }
        public bool IsAnswer { get; set; }
        public DateTime CreatedDate { get; set; }
        public string UserId { get; set; }
        public bool IsVideo { get; set; }
    }
}
