/*
 * A flat shape that joins an announcement's own fields to one recipient's delivery state and a
 * seen count, so a single object carries both.
 */
using System;

namespace Messenger.Models
{
    public class AnnouncementDto
    {
        public int Id { get; set; }
        public DateTime? CreatedDate { get; set; }
        public bool IsDeleted { get; set; }
        public string UserId { get; set; }
        public string Title { get; set; }
        public string MessegeBody { get; set; }
        public Guid? GuidKey { get; set; }
        /// <summary>
        /// ShowDate and DurationInSecond are not nullable, so when they are unset they hold
        /// DateTime.MinValue or 0 rather than null.
        /// </summary>
        public DateTime ShowDate { get; set; }
        public int DurationInSecond { get; set; }
        public bool IsFile { get; set; }
        public int CountOfSeen { get; set; }

        /// <summary>
        /// The fields from here on describe a recipient and the seen state, not the announcement
        /// itself.
        /// </summary>
        public int CountOfUser { get; set; }
        public string ToUserId { get; set; }
        public int AnnouncementId { get; set; }
        public bool IsSeen { get; set; }
        public DateTime SeenDate { get; set; }
        public string FullName { get; set; }
    }

}
