/*
 * An entity type that extends BaseEntity with only a Title string.
 */
using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

public class Building : BaseEntity
{
    public string Title { get; set; }
}
