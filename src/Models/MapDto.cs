/*
 * Map view model: filters for one or several users, a date range and a row limit, together with
 * the server time, a SelectList of users, the matching LogAddressDto points and a UniqueId string.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;

namespace Messenger.Models
{
    public class MapDto
    {
        public string UserId { get; set; }
        public List<string> UsersIds { get; set; }

        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public DateTime ServerDate { get; set; }
        public int TopCount { get; set; }
        public SelectList Users { get; set; }
        public List<LogAddressDto> Addresses { get; set; }
        public string UniqueId { get; set; }


    }
}
