/*
 * Client sync cursor: a minimum message id, a last user change marker and a minimum body id.
 */
namespace Messenger.Models
{
    public class OfflineInputDto
    {
        public int minId { get; set; }
        public string lastChangeOfUser { get; set; }
        public int MinIdOfBody { get; set; }
    }
}
