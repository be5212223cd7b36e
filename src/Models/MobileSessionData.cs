/*
 * Mobile session token with its expiry date, stored as an entity through BaseEntity.
 */
using Messenger.Data;
using System;
using System.ComponentModel.DataAnnotations.Schema;

namespace Messenger.Models
{
    public class MobileSessionData : BaseEntity
    {
        public Guid Token { get; set; }
        public DateTime ExpDate { get; set; }
    }
}
