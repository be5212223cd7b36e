/*
 * An entity type made of BaseEntity plus a Title string, nothing more.
 */
using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

public class WorkLocation : BaseEntity
{
    public string Title { get; set; }
}
