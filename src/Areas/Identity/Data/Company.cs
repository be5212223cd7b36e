/*
 * An entity type that adds nothing but a Title to BaseEntity.
 */
using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

public class Company : BaseEntity
{
    public string Title { get; set; }
}
