/*
 * Error page model; ShowRequestId is true only when RequestId is neither null nor empty.
 */
namespace Messenger.Models
{
    public class ErrorViewModel
    {
        public string RequestId { get; set; }

        public bool ShowRequestId => !string.IsNullOrEmpty(RequestId);
    }
}
