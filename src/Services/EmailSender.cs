using System.IO;
using System.Net.Mail;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.Extensions.Configuration;

namespace Messenger.Services
{
    /// <summary>
    /// Sends the Identity e-mails (the password reset link) through SmtpClient, configured by the
    /// Smtp section: Host, Port, From and PickupDirectory. When PickupDirectory is set (relative to
    /// the content root), each message is written there as an .eml file and no mail server is used.
    /// </summary>
    public class EmailSender : IEmailSender
    {
        private readonly IConfigurationSection _smtp;
        private readonly string _pickupDirectory;

        public EmailSender(IConfiguration iConfiguration, IWebHostEnvironment environment)
        {
            _smtp = iConfiguration.GetSection("Smtp");
            if (!string.IsNullOrEmpty(_smtp["PickupDirectory"]))
            {
                _pickupDirectory = Path.Combine(environment.ContentRootPath, _smtp["PickupDirectory"]);
                Directory.CreateDirectory(_pickupDirectory);
            }
        }

        public async Task SendEmailAsync(string email, string subject, string htmlMessage)
        {
            using var client = new SmtpClient(_smtp["Host"], int.Parse(_smtp["Port"] ?? "25"));
            if (_pickupDirectory != null)
            {
                client.DeliveryMethod = SmtpDeliveryMethod.SpecifiedPickupDirectory;
                client.PickupDirectoryLocation = _pickupDirectory;
            }
            using var message = new MailMessage(_smtp["From"], email, subject, htmlMessage) { IsBodyHtml = true };
            await client.SendMailAsync(message);
        }
    }
}
