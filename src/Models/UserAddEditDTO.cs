/*
 * Form model for adding or editing a user. It holds contact, identity, job, spouse, emergency and
 * address fields, and flags such as active, married, SOS and group-creation rights. It also
 * carries SelectLists that feed the form's dropdowns for gender, department, work location,
 * company, system role, relationship and related entries.
 */
using System;
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using System.ComponentModel.DataAnnotations;

namespace Messenger.Models
{
    public class UserAddEditDTO
    {
        /// <summary>
        /// Phone checks the format only when validation runs, and Display sets the label shown for
        /// this field.
        /// </summary>
        [Phone]
        [Display(Name = "Phone number")]
        public string PhoneNumber { get; set; }
        /// <summary>
        /// Holds extra phone numbers beyond PhoneNumber as a list with no length or format
        /// attributes.
        /// </summary>
        public List<string> AnotherPhoneNumber { get; set; }
        [StringLength(1000)]
        public string ProfilePic { get; set; }

        public string UserId { get; set; }

        public string Email { get; set; }
        public string ImageUrl { get; set; }
        /// <summary>
        /// CompanyId is a non-nullable int, so an unselected company binds as 0, unlike the
        /// nullable ids further down.
        /// </summary>
        public int CompanyId { get; set; }
        [StringLength(200)]
        public string Position { get; set; }
        /// <summary>
        /// Three characters are enough for blood group labels such as "AB+".
        /// </summary>
        [StringLength(3)]
        public string BloodGroup { get; set; }
        public string SystemRoleId { get; set; }
        public string ContactName { get; set; }
        [StringLength(150)]
        public string FirstName { get; set; }
        [StringLength(150)]
        public string LastName { get; set; }
        [StringLength(150)]
        public string Password { get; set; }
        /// <summary>
        /// Each nullable id pairs with the SelectList that follows it, and null means nothing was
        /// chosen.
        /// </summary>
        public int? GenderTitleId { get; set; }
        public SelectList GenderTitles { get; set; }

        public int? DepartmentId { get; set; }
        public SelectList Departments { get; set; }

        public int? WorkLocationId { get; set; }
        public SelectList WorkLocations { get; set; }

        public int OrderIdInChatList { get; set; }
        [StringLength(50)]
        public string PersonnelNo { get; set; }
        [StringLength(20)]
        public string NationalCode { get; set; }
        [StringLength(60)]
        public string DrivingLicenseNo { get; set; }
        [StringLength(60)]
        public string CarPlateNo { get; set; }
        [StringLength(200)]
        public string SpouseFullName { get; set; }
        [StringLength(30)]
        public string SpouseContactNo { get; set; }
        [StringLength(200)]
        public string SpouseEMail { get; set; }
        [StringLength(200)]
        public string SpouseJob { get; set; }
        [StringLength(60)]
        public string EmergencyContactNo { get; set; }

        [StringLength(4000)]
        public string IranAddress { get; set; }
        [StringLength(4000)]
        public string RussiaAddress { get; set; }

        public DateTime? JoiningDate { get; set; }
        /// <summary>
        /// System.Boolean is the same type as bool; these flags default to false when they are not
        /// posted.
        /// </summary>
        public System.Boolean IsActive { get; set; }
        public System.Boolean IsMarried { get; set; }
        public System.Boolean IsMan { get; set; }
        public System.Boolean IsPined { get; set; }
        public System.Boolean SOS { get; set; }

        public System.Boolean CanCreateGroup { get; set; }


        public SelectList CompaniesData { get; set; }
        public SelectList SystemRolesData { get; set; }
        /// <summary>
        /// StatusMessage has an internal setter, so only code in this assembly can assign it.
        /// </summary>
        public string StatusMessage { get; internal set; }

        /// <summary>
        /// RelationShipId and RelatedToId are chosen from the RelationShips and RelatedTos lists.
        /// RelatedToId is capped at 36 characters, which is the length of a hyphenated GUID string.
        /// </summary>
        public int? RelationShipId { get; set; }
        public SelectList RelationShips { get; set; }
        public SelectList RelatedTos { get; set; }
        [StringLength(36)]
        public string RelatedToId { get; set; }
    }
}
