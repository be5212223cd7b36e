/*
 * Extension that copies property values from one object to another through reflection.
 */
using System.Reflection;

namespace Messenger.Models
{
    public static class ShallowConvertClass
    {
        public static void ShallowConvert<T, U>(this T parent, U child)
        {
            // Properties come from parent's runtime type, so child must be of that type or a
            // subtype, otherwise SetValue throws. Reference-typed values end up shared between the
            // two objects, not cloned.
            foreach (var pi in parent.GetType().GetProperties())
            {
                if (!pi.CanWrite)
                    continue;
                pi.SetValue(child, pi.GetValue(parent, null), null);

            }
        }
    }
}
