/*
 * Reaction report row: who reacted with which emoji and when, with the time also formatted on the
 * Persian calendar.
 */
using System;
using System.Globalization;

namespace Messenger.Models
{
    public class ReactionReportDto
    {
        public DateTime CreatedDate { get; set; }
        public string CreatedDateShamsi
        {
            get
            {
                string ret = "";
                PersianCalendar pc = new PersianCalendar();
                // DateTime.MinValue has year 1, so an unset time returns an empty string. A set
                // time gives year/month/day without zero padding, then the time as HH:mm:ss, for
                // example ".../3/5 14:07:09".
                if (this.CreatedDate.Year > 1)
                {
                    ret = pc.GetYear(this.CreatedDate).ToString() + "/" + pc.GetMonth(this.CreatedDate).ToString() + "/" + pc.GetDayOfMonth(this.CreatedDate).ToString() + " " + this.CreatedDate.ToString("HH:mm:ss");
                }
                return ret;
            }
        }

        public string EmjName { get; set; }
        public string FullName { get; set; }
        public string ProfilePic { get; set; }
    }
}
