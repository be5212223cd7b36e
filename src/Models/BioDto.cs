/*
 * Carries a biography text together with the Uid it belongs to.
 */
namespace Messenger.Models
{
    public class BioDto
    {
        public string Bio { get; set; }
        public string Uid { get; set; }
    }
}
