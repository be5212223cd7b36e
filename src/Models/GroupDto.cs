/*
 * Form model for creating or editing a group: a title, icon and bio with length limits, a Guid,
 * the selected member ids and a SelectList of users.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Messenger.Models
{
    public class GroupDto
    {
        /// <summary>
        /// StringLength takes effect only when validation runs, for example through ModelState in
        /// MVC.
        /// </summary>
        [StringLength(100)]
        public string Title { get; set; }
        [StringLength(200)]
        public string GroupIcon { get; set; }
        [StringLength(2000)]
        public string GroupBIO { get; set; }
        public Guid GroupUniqueeId { get; set; }
        public List<string> GroupUserIds { get; set; }
        public SelectList Users { get; set; }


    }
}
