/*
 * Supplies the key, database-computed creation time, soft-delete flag and owning user id that
 * entity types here inherit.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Messenger.Data;

public class BaseEntity
{
    [Key] public int Id { get; set; }

    [DatabaseGenerated(DatabaseGeneratedOption.Computed)]
    public DateTime? CreatedDate { get; set; }

    public bool IsDeleted { get; set; }

    [StringLength(36)]
    public string? UserId { get; set; }
}
