/*
 * EntryExitParamDto holds the entry/exit report filters and the SelectLists for its pickers.
 * EntryExitIndexDto adds the resulting EntryExitDto rows, and each row records a user, a building,
 * a time and whether it was an entry.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using System;
using System.Collections.Generic;

namespace Messenger.Models
{
    public class EntryExitIndexDto:EntryExitParamDto
    {
        public List<EntryExitDto> EntryExitList { get; set; }
    }
    public class EntryExitParamDto
    {
        public string ToUserId { get; set; }
        public List<string> ToUserIds { get; set; }
        /// <summary>
        /// BuildingId and both dates are nullable, so each of these filters can be left unset.
        /// </summary>
        public int? BuildingId { get; set; }
        public SelectList Users { get; set; }
        public SelectList Buildings { get; set; }
        public DateTime? FromDate { get; set; }
        public DateTime? ToDate { get; set; }
        public int TopCount { get; set; }
    }

    public class EntryExitDto
    {
        public string ToUserName { get; set; }
        public bool IsEnter { get; set; }
        public DateTime? CreatedDate { get; set; }
        public string BuldingName { get; set; }
    }
}
