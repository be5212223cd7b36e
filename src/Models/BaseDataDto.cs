/*
 * Groups lookup lists for forms: integer-valued pairs for companies, titles, departments,
 * relations and work locations, string-valued pairs for account types, and an error text.
 */
using System.Collections.Generic;

namespace Messenger.Models
{
    public class BaseDataDto
    {
        public List<NameValue> Companies { get; set; }
        public List<NameValue> Titles { get; set; }
        public List<NameValue> Departments { get; set; }
        public List<NameValue> Relations { get; set; }
        public List<NameValue> WorkLocations { get; set; }
        public List<NameValueString> AccountTypes { get; set; }
        public string Errors { get; set; }
    }
}
