/*
 * One recorded location of a user: coordinates, a free-form All text, the nullable time it was
 * added, the username and an Id.
 */
using System;

namespace Messenger.Models
{
    public class LogAddressDto
    {
        public double Lat { get; set; }
        public double Lon { get; set; }
        public string All { get; set; }
        public DateTime? DateAdded { get; set; }
        public string Username { get; set; }

        public int Id { get; set; }
    }
}
