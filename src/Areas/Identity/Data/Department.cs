/*
 * An entity type built on BaseEntity whose only own field is Title.
 */
using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

public class Department : BaseEntity
{
    public string Title { get; set; }
}
