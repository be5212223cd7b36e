/*
 * Groups what a user listing works with: optional name, identifier and flag filters, three paging
 * integers, and SelectList option sets for dropdowns.
 */
using Microsoft.AspNetCore.Mvc.Rendering;

namespace Messenger.Models;

public class UserIndexParameters
{
    public string Name { get; set; }
    /// <summary>
    /// Nullable ids and flags let each filter stay unset.
    /// </summary>
    public int? DepartmentId { get; set; }
    public int? CompanyId { get; set; }
    public int? WorkLocationId { get; set; }
    public bool? IsActive { get; set; }
    public bool? HasPhoto { get; set; }
    public int? LastCountryId { get; set; }
    public int PageNo { get; set; }
    public int TopCount { get; set; }
    public int ItemCount { get; set; }
    public SelectList Departments { get; set; }
    public SelectList Companies { get; set; }
    public SelectList WorkLocations { get; set; }
    public SelectList Roles { get; set; }
}
