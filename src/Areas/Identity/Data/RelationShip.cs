/*
 * An entity type that carries just a Title on top of BaseEntity.
 */
using Messenger.Data;

namespace Messenger.Areas.Identity.Data;

public class RelationShip : BaseEntity
{
    public string Title { get; set; }
}
