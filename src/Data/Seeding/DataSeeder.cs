using Messenger.Areas.Identity.Data;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Messenger.Data.Seeding;

/// <summary>
/// Creates what the code expects to find, when it is missing: the roles it names, and the setup
/// admin account that DapperRepository.Insert(firstTime: true) looks up and whose Id
/// AnnouncementsController writes as the sender. Running it again changes nothing.
/// </summary>
public static class DataSeeder
{
    public const string SetupAdminId = "00000000-0000-0000-0000-111111111111";
    public const string SetupAdminEmail = "setup.admin@mail.example";

    /// <summary>
    /// Role names in the order the user form lists them.
    /// </summary>
    private static readonly string[] Roles = { "Administrator", "Guards", "Family" };

    /// <summary>
    /// The admin's password comes from SetupAdmin:Password.
    /// </summary>
    public static async Task SeedAsync(IServiceProvider serviceProvider)
    {
        var roleManager = serviceProvider.GetRequiredService<RoleManager<MessengerRole>>();
        var userManager = serviceProvider.GetRequiredService<UserManager<MessengerUser>>();
        var configuration = serviceProvider.GetRequiredService<IConfiguration>();

        for (int i = 0; i < Roles.Length; i++)
        {
            if (!await roleManager.RoleExistsAsync(Roles[i]))
            {
                await roleManager.CreateAsync(new MessengerRole { Name = Roles[i], Order = i + 1 });
            }
        }

        var admin = await userManager.FindByIdAsync(SetupAdminId);
        if (admin == null)
        {
            admin = new MessengerUser
            {
                Id = SetupAdminId,
                UserName = SetupAdminEmail,
                Email = SetupAdminEmail,
                EmailConfirmed = true,
                FirstName = "Setup",
                LastName = "Admin",
                IsActive = true
            };
            var result = await userManager.CreateAsync(admin, configuration["SetupAdmin:Password"]);
            if (!result.Succeeded)
            {
                throw new InvalidOperationException("The setup admin could not be created: " + string.Join(" ", result.Errors.Select(r => r.Description)));
            }
        }
        if (!await userManager.IsInRoleAsync(admin, "Administrator"))
        {
            await userManager.AddToRoleAsync(admin, "Administrator");
        }
    }
}
