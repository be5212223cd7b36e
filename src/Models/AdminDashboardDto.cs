/*
 * Holds the data for an admin dashboard as lists of name/value pairs: integer counts by user type,
 * work location and last location, plus a string-valued form of the last-location data.
 */
using System.Collections.Generic;

namespace Messenger.Models
{
    public class AdminDashboardDto
    {
        public List<NameValue> UserByTypeChart { get; set; }
        public List<NameValue> UserByWorkLocationChart { get; set; }
        public List<NameValueString> UserByLastLocationStr { get; set; }
        public List<NameValue> UserByLastLocationChart { get; set; }
    }

    public class NameValue
    {
        public string Name { get; set; }
        public int Value { get; set; }
    }
    public class NameValueString
    {
        public string Name { get; set; }
        public string Value { get; set; }
    }
}
