/*
 * Holds Firebase web client configuration values. The property names are in lower camel case, the
 * same as the keys of a Firebase config object when it is serialized by name.
 */
namespace Messenger.Models
{
    public class FirebaseData
    {
        public string apiKey { get; set; }
        public string authDomain { get; set; }
        public string projectId { get; set; }
        public string storageBucket { get; set; }
        public string messagingSenderId { get; set; }
        public string appId { get; set; }
        public string measurementId { get; set; }

    }
}
