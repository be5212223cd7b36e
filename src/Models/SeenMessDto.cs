/*
 * A row describing a person who saw a message: name, company, position and a nullable time.
 */
using System;

namespace Messenger.Models
{
    public class SeenMessDto
    {
        public string Name { get; set; }
        public string CompanyName { get; set; }
        public string Position { get; set; }
        public DateTime? CreatedDate { get; set; }
    }
}
