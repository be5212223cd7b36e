using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Messenger.Areas.Identity.Data;
using Messenger.Controllers;
using Messenger.Data;
using Messenger.Data.Seeding;
using Messenger.Hubs;
using Messenger.Models;
using Messenger.Services;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Identity.UI.Services;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Messenger
{
    public class Startup
    {
        /// <summary>
        /// ConnectionStrings:MessengerContextConnection; every MessengerContext hands it to its
        /// Dapper repositories, so it is set here, before the first context is built.
        /// </summary>
        public static string ConnectionString;

        /// <summary>
        /// The logger table that sp_addLogger writes and the last-seen queries read; it is not in the
        /// EF model, so EnsureCreated does not make it.
        /// </summary>
        private const string CreateLoggerTable = @"
IF OBJECT_ID(N'[dbo].[tblLogger]') IS NULL
CREATE TABLE [dbo].[tblLogger] (
	[LoggerId] bigint IDENTITY(1,1) NOT NULL PRIMARY KEY,
	[ExceptionMessage] nvarchar(4000) NULL,
	[ExceptionStackTrace] nvarchar(max) NULL,
	[Url] nvarchar(4000) NULL,
	[LogTime] datetime NULL,
	[PostedParam] nvarchar(max) NULL,
	[Username] varchar(450) NULL,
	[IP] nvarchar(100) NULL,
	[OS] nvarchar(1000) NULL,
	[Browser] nvarchar(1000) NULL,
	[UserId] nvarchar(36) NULL,
	[DateAdded] datetime NOT NULL DEFAULT getdate()
)";

        public Startup(IConfiguration configuration)
        {
            Configuration = configuration;
            ConnectionString = configuration.GetConnectionString("MessengerContextConnection");
        }

        public IConfiguration Configuration { get; }

        public void ConfigureServices(IServiceCollection services)
        {
            services.AddDbContext<MessengerContext>(options => options.UseSqlServer(ConnectionString));

            // LoggerHandlerMethod.PostedParam reads a JSON body with a synchronous ReadToEnd.
            services.Configure<KestrelServerOptions>(options => options.AllowSynchronousIO = true);

            // The user form asks guards only for a password of 6 characters or more.
            services.AddDefaultIdentity<MessengerUser>(options =>
                {
                    options.Password.RequireDigit = false;
                    options.Password.RequireLowercase = false;
                    options.Password.RequireUppercase = false;
                    options.Password.RequireNonAlphanumeric = false;
                })
                .AddRoles<MessengerRole>()
                .AddEntityFrameworkStores<MessengerContext>();

            services.AddControllersWithViews(options => options.Filters.Add<LoggerHandlerAttribute>());
            services.AddRazorPages();
            services.AddDistributedMemoryCache();
            services.AddSession();
            services.AddMemoryCache();
            services.AddHttpContextAccessor();
            services.AddSignalR();

            // Connected users and running calls, shared by every ConnectionHub instance.
            services.AddSingleton<List<UserDto>>();
            services.AddSingleton<List<CallConference>>();

            services.AddSingleton<IEmailSender, EmailSender>();
        }

        public void Configure(IApplicationBuilder app, IHostApplicationLifetime lifetime, ILogger<Startup> logger)
        {
            app.UseExceptionHandler("/Home/Error");
            app.UseStaticFiles();
            app.UseRouting();
            app.UseSession();
            app.UseAuthentication();
            app.UseAuthorization();
            app.UseMiddleware<CustomMiddleware>();

            app.UseEndpoints(endpoints =>
            {
                endpoints.MapHub<ConnectionHub>("/ConnectionHub");
                endpoints.MapHub<ChatHub>("/ChatHub");
                endpoints.MapControllerRoute("areas", "{area:exists}/{controller=Admin}/{action=Index}/{id?}");
                endpoints.MapControllerRoute("default", "{controller=Home}/{action=Index}/{id?}");
                endpoints.MapRazorPages();
            });

            using (var scope = app.ApplicationServices.CreateScope())
            {
                scope.ServiceProvider.GetRequiredService<MessengerContext>().Database.EnsureCreated();
                CreateTableAndProcedures();
                DataSeeder.SeedAsync(scope.ServiceProvider).GetAwaiter().GetResult();
            }

            lifetime.ApplicationStarted.Register(() => StartAnnouncements(app, logger));
        }

        /// <summary>
        /// Runs tblLogger's script, then each procedure of SqlQueries as its drop script (XExist)
        /// followed by its create script (X), then the insert_msh_not_exists batch.
        /// </summary>
        private static void CreateTableAndProcedures()
        {
            var scripts = new List<string> { CreateLoggerTable };
            foreach (var exist in typeof(SqlQueries).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(r => r.Name.EndsWith("Exist")))
            {
                scripts.Add((string)exist.GetValue(null));
                scripts.Add((string)typeof(SqlQueries).GetProperty(exist.Name.Substring(0, exist.Name.Length - "Exist".Length)).GetValue(null));
            }
            scripts.Add(SqlQueries.insert_msh_not_exists);

            using var connection = new SqlConnection(ConnectionString);
            connection.Open();
            foreach (var script in scripts)
            {
                using var command = new SqlCommand(script, connection);
                command.ExecuteNonQuery();
            }
        }

        /// <summary>
        /// Starts the announcement schedule once, with the app's own base URL (the first http
        /// address the server listens on), which HubOnBackend
        /// then connects to. Its context comes from a scope that lives as long as the app, since
        /// the schedule keeps using it. A failure is logged, not thrown.
        /// </summary>
        private static void StartAnnouncements(IApplicationBuilder app, ILogger<Startup> logger)
        {
            try
            {
                var addresses = app.ServerFeatures.Get<IServerAddressesFeature>()?.Addresses ?? new List<string>();
                var appUrl = addresses.FirstOrDefault(r => r.StartsWith("http://")) ?? addresses.FirstOrDefault() ?? "";

                var scope = app.ApplicationServices.CreateScope();
                var schedule = new SchaduleAnnouncement(scope.ServiceProvider.GetRequiredService<MessengerContext>(), app.ApplicationServices.GetRequiredService<IServiceScopeFactory>(), appUrl);
                schedule.ScheduleNextJobAsync().ContinueWith(r => logger.LogWarning(r.Exception, "The announcement schedule did not start."), TaskContinuationOptions.OnlyOnFaulted);
            }
            catch (Exception ex)
            {
                logger.LogWarning(ex, "The announcement schedule did not start.");
            }
        }
    }
}
