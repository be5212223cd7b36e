/*
 * Notification shapes for different consumers. NotificationDto is the admin form and list model,
 * with recipient selection, seen and total counts and a nested list. NotificationMobileDto is a
 * slim copy for mobile clients. NotificationMonitorDto lists each user's seen and clicked state
 * through NotificationMonitorUserDto.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace Messenger.Models
{
    public class NotificationDto
    {
        public int Id { get; set; }
        public DateTime DateAdded { get; set; }
        public SelectList Users { get; set; }
        /// <summary>
        /// The 4000-character limit on MessageBody is repeated on each notification shape, so
        /// changing it means editing all three.
        /// </summary>
        [StringLength(4000)]
        public string MessageBody { get; set; }
        public string LinkUrl { get; set; }
        public List<string> UsersIds { get; set; }
        public int cntSeen { get; set; }
        public int cntAll { get; set; }
        public bool IsWindow { get; set; }
        public string mapLink { get; set; }
        /// <summary>
        /// ListData nests further NotificationDto items of the same type, so one instance can carry
        /// both the form fields and a list of rows.
        /// </summary>
        public List<NotificationDto> ListData { get; set; }
    }

    public class NotificationMobileDto
    {
        public int Id { get; set; }
        public DateTime CreatedDate { get; set; }
        [StringLength(4000)]
        public string MessageBody { get; set; }
        public string LinkUrl { get; set; }
        public bool IsWindow { get; set; }
    }

    public class NotificationMonitorDto
    {
        public int Id { get; set; }
        public DateTime CreatedDate { get; set; }
        [StringLength(4000)]
        public string MessageBody { get; set; }
        public string LinkUrl { get; set; }
        public List<NotificationMonitorUserDto> Users { get; set; }

    }

    public class NotificationMonitorUserDto
    {
        public string Username { get; set; }
        public string UserId { get; set; }
        public bool isSeen { get; set; }
        public bool isClicked { get; set; }
    }
}
