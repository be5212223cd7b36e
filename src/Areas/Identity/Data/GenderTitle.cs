/*
 * An entity type extending BaseEntity with a single Title string.
 */
using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

public class GenderTitle : BaseEntity
{
    public string Title { get; set; }
}
