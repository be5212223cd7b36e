using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.AspNetCore.Identity;

namespace Messenger.Areas.Identity.Data;

/// <summary>
/// Identity user; the extra properties are the profile, organisation and chat columns of
/// AspNetUsers that the app and its procedures read.
/// </summary>
public class MessengerUser : IdentityUser
{
    public string FirstName { get; set; }
    public string LastName { get; set; }
    public string ProfilePic { get; set; }
    public string Position { get; set; }
    public string BIO { get; set; }
    public string PersonnelNo { get; set; }
    public string NationalCode { get; set; }
    public string DrivingLicenseNo { get; set; }
    public string CarPlateNo { get; set; }
    public string EmergencyContactNo { get; set; }
    public string SpouseContactNo { get; set; }
    public string SpouseEMail { get; set; }
    public string SpouseFullName { get; set; }
    public string SpouseJob { get; set; }
    public string IranAddress { get; set; }
    public string RussiaAddress { get; set; }
    public string BloodGroup { get; set; }

    /// <summary>
    /// For family members, the Id of the user they belong to.
    /// </summary>
    public string RelatedToId { get; set; }

    /// <summary>
    /// Appended to the password by the guard and mobile logins before it is checked.
    /// </summary>
    public string Salt { get; set; }

    /// <summary>
    /// Written by sp_setFCMToken.
    /// </summary>
    public string FCMToken { get; set; }

    /// <summary>
    /// Role name read from an imported row; it has no column.
    /// </summary>
    [NotMapped]
    public string SystemRoleId { get; set; }

    [ForeignKey("CurrentCompany")] public int? CompanyId { get; set; }
    public Company CurrentCompany { get; set; }

    public int? DepartmentId { get; set; }
    public int? WorkLocationId { get; set; }
    public int? GenderTitleId { get; set; }

    /// <summary>
    /// Id of the RelationShip row for family members.
    /// </summary>
    public int? RelationShip { get; set; }

    public DateTime? JoiningDate { get; set; }
    public DateTime? DateAdded { get; set; }
    public DateTime? DateEdited { get; set; }

    public bool IsActive { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsMan { get; set; }
    public bool IsMarried { get; set; }
    public bool IsPined { get; set; }
    public bool SOS { get; set; }
    public bool CanCreateGroup { get; set; }

    public int OrderIdInChatList { get; set; }
    public Guid QRCode { get; set; }

    /// <summary>
    /// 0 online, 1 away, 2 busy, 3 offline.
    /// </summary>
    public int Status { get; set; }
}
