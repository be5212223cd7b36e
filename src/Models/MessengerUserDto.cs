/*
 * Profile view of a user or group: identity, personnel number, bio, company, position, picture,
 * department, a QR code Guid, and the last GPS fix with its time and country.
 */
using Messenger.Data;
using Microsoft.AspNetCore.Mvc.Rendering;
using System;

namespace Messenger.Models
{
    public class MessengerUserDto
    {

        public string Id { get; set; }
        public string PersonnelNo { get; set; }
        public string Name { get; set; }
        public string BIO { get; set; }
        public string CompanyName { get; set; }
        public bool IsGroup { get; set; }
        public string Position { get; set; }
        public string ProfilePic { get; set; }
        public string DepartmentTitle { get; set; }
        public Guid QRCode { get; set; }
        /// <summary>
        /// LastLat, LastLon and LastGPSDate are nullable, so a user with no recorded position has
        /// nulls here; LastCountry is a separate text field.
        /// </summary>
        public double? LastLat { get; set; }
        public double? LastLon { get; set; }
        
        public DateTime? LastGPSDate { get; set; }
        public string LastCountry { get; set; }
    }
}
