/*
 * One entry in a combined list of contacts and groups. IsGroup tells the two apart, and Id holds
 * either kind of id as a string. It also carries profile, department, company, the SOS flag,
 * chat-list order and contact details.
 */
namespace Messenger.Models
{
    public class ContactAndGroupDto
    {
        public string ProfilePic { get; set; }
        public string DepartmentTitle { get; set; }
        public string CompanyName { get; set; }
        public int DepartmentId { get; set; }
        public string Position { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public bool IsGroup { get; set; }
        public bool IsSOS { get; set; }
        public int OrderIdInChatList { get; set; }
        public string Username { get; set; }
        public string Email { get; set; }
        public string Bio { get; set; }
        public string Phonenumber { get; set; }
    }
}
