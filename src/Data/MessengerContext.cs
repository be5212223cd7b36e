/*
 * Sets up the application's database context. It inherits ASP.NET Core Identity's EF Core context,
 * so user and role tables are keyed by string. It also carries one repository object for each
 * listed application entity type. The constructor builds every repository from the static
 * Startup.ConnectionString and the injected service provider, not from the EF options it hands to
 * the base class. OnModelCreating shapes the EF model that migrations turn into schema: SQL Server
 * defaults for dates and identifiers, one explicit foreign key, and fixed seed rows for reactions
 * and relationship titles. One ordinary DbSet, Survey, is also exposed for LINQ queries through
 * EF.
 */
using Messenger.Areas.Identity.Data;
using Messenger.Models;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;

namespace Messenger.Data;

/// <summary>
/// The generic arguments name the user class, the role class and string as the key type for both,
/// so Identity tables and any foreign keys to users carry string ids. Two data paths share this
/// class. EF Core works through the inherited Identity sets, the Survey set at the bottom and the
/// model built in OnModelCreating. The repository fields are separate objects, built from a
/// connection string and the service provider, and none of them is handed a reference to this
/// instance.
/// </summary>
public class MessengerContext : IdentityDbContext<MessengerUser, MessengerRole, string>
{
    /// <summary>
    /// These are public, writable fields, not properties. EF Core discovers DbSet properties when
    /// it builds the model, and these are neither DbSets nor properties, so declaring them adds
    /// nothing to the EF model. Entity types reach the model through the builder.Entity calls in
    /// OnModelCreating. The constructor assigns each field exactly once. Because the fields are not
    /// readonly, other code can still replace a repository on a live context.
    /// </summary>
    public IDapperRepository<Survey> Surveys;
    public IDapperRepository<SurveyUserAnswer> SurveyUserAnswers;
    /// <summary>
    /// The field is named Messeges while its type argument is Message; code that uses it refers to
    /// it by that spelling. Message gets three rules in OnModelCreating: getdate() defaults on
    /// CreatedDate and LastChangeDate, and a false default on IsGroup.
    /// </summary>
    public IDapperRepository<Message> Messeges;
    public IDapperRepository<MessageFileHelper> MessageFileHelpers;
    /// <summary>
    /// MessageAccess is configured below with getdate() defaults on both CreatedDate and
    /// LastChangeDate. The second of these only sets the value when the row is created.
    /// </summary>
    public IDapperRepository<MessageAccess> MessageAccesses;
    public IDapperRepository<MessengerSetting> MessengerSettings;
    /// <summary>
    /// MessageDto gets a repository here but has no builder call in OnModelCreating. Nothing in
    /// this class gives it a column type, a default or a key.
    /// </summary>
    public IDapperRepository<MessageDto> MessageDtos;
    public IDapperRepository<LogAddress> LogAddresses;
    /// <summary>
    /// Like MessageDtos, Companies has a repository but no entry in OnModelCreating. No getdate()
    /// or other default for Company comes from this class.
    /// </summary>
    public IDapperRepository<Company> Companies;
    public IDapperRepository<GenderTitle> GenderTitles;
    public IDapperRepository<Department> Departments;
    /// <summary>
    /// CallLog is one of the types with two server-side date defaults below, CreatedDate and
    /// LastChange, both typed as SQL Server datetime.
    /// </summary>
    public IDapperRepository<CallLog> CallLogs;
    public IDapperRepository<WorkLocation> WorkLocations;
    public IDapperRepository<Notification> Notifications;
    /// <summary>
    /// Rows of this type are the dependent side of the one relationship this class configures
    /// explicitly, at the end of OnModelCreating. There each NotificationAccess links to one
    /// Notification through NotificationId.
    /// </summary>
    public IDapperRepository<NotificationAccess> NotificationAccesses;
    public IDapperRepository<RelationShip> RelationShips;
    public IDapperRepository<Building> Buildings;
    public IDapperRepository<EntryExit> EntryExits;
    /// <summary>
    /// Group, GroupUser and GroupUserSeen each get a getdate() default on CreatedDate below. Group
    /// also gets server defaults for DateEdited and GroupUniqueeId.
    /// </summary>
    public IDapperRepository<Group> Groups;
    public IDapperRepository<GroupUser> GroupUsers;
    public IDapperRepository<GroupUserSeen> GroupUserSeens;
    /// <summary>
    /// MobileSessionData gets only a CreatedDate default in OnModelCreating; no other column of it
    /// is configured here.
    /// </summary>
    public IDapperRepository<MobileSessionData> MobileSessionDatas;
    public IDapperRepository<Announcement> Announcements;
    public IDapperRepository<AnnouncementUser> AnnouncementUsers;
    public IDapperRepository<MessageReaction> MessageReactions;
    /// <summary>
    /// Reaction rows are seeded by HasData in OnModelCreating with explicit Ids 1 to 427. After the
    /// migrations that carry that seed are applied, those Ids exist in the table.
    /// </summary>
    public IDapperRepository<Reaction> Reactions;
    /// <summary>
    /// Dependency injection supplies both arguments. base(options) runs before the body, so EF's
    /// provider and connection for the Identity sets and Survey come from options. Every repository
    /// below is instead given the static Startup.ConnectionString, which is read at this moment.
    /// That static must hold its value before the first context is created, or the repositories
    /// receive whatever it holds then. If options and Startup.ConnectionString name different
    /// databases, EF queries and the repositories work against different databases.
    /// </summary>
    public MessengerContext(DbContextOptions<MessengerContext> options, IServiceProvider serviceProvider) : base(options)
    {
        // Each assignment creates a new repository object, so every context instance builds 26 of
        // them whether or not its caller uses any. Each one gets the same connection string and
        // the same service provider instance that was injected here.
        Surveys = new DapperRepository<Survey>(Startup.ConnectionString, serviceProvider);
        SurveyUserAnswers = new DapperRepository<SurveyUserAnswer>(Startup.ConnectionString, serviceProvider);
        // The Message repository lands in the field spelled Messeges, matching its declaration
        // above.
        Messeges = new DapperRepository<Message>(Startup.ConnectionString, serviceProvider);
        MessageFileHelpers = new DapperRepository<MessageFileHelper>(Startup.ConnectionString, serviceProvider);
        MessageAccesses = new DapperRepository<MessageAccess>(Startup.ConnectionString, serviceProvider);
        MessengerSettings = new DapperRepository<MessengerSetting>(Startup.ConnectionString, serviceProvider);
        MessageDtos = new DapperRepository<MessageDto>(Startup.ConnectionString, serviceProvider);
        LogAddresses = new DapperRepository<LogAddress>(Startup.ConnectionString, serviceProvider);
        Companies = new DapperRepository<Company>(Startup.ConnectionString, serviceProvider);
        // These assignments come in a different order from the field declarations. This has no
        // effect, because no assignment reads another field or depends on an earlier repository.
        Notifications = new DapperRepository<Notification>(Startup.ConnectionString, serviceProvider);
        NotificationAccesses = new DapperRepository<NotificationAccess>(Startup.ConnectionString, serviceProvider);
        RelationShips = new DapperRepository<RelationShip>(Startup.ConnectionString, serviceProvider);
        GenderTitles = new DapperRepository<GenderTitle>(Startup.ConnectionString, serviceProvider);
        Departments = new DapperRepository<Department>(Startup.ConnectionString, serviceProvider);
        WorkLocations = new DapperRepository<WorkLocation>(Startup.ConnectionString, serviceProvider);
        Buildings = new DapperRepository<Building>(Startup.ConnectionString, serviceProvider);
        EntryExits = new DapperRepository<EntryExit>(Startup.ConnectionString, serviceProvider);
        CallLogs = new DapperRepository<CallLog>(Startup.ConnectionString, serviceProvider);
        // Groups, GroupUsers and GroupUserSeens are built independently. None of them is given
        // another repository or any link to the others, only the shared connection string and
        // provider.
        Groups = new DapperRepository<Group>(Startup.ConnectionString, serviceProvider);
        GroupUsers = new DapperRepository<GroupUser>(Startup.ConnectionString, serviceProvider);
        GroupUserSeens = new DapperRepository<GroupUserSeen>(Startup.ConnectionString, serviceProvider);
        MobileSessionDatas = new DapperRepository<MobileSessionData>(Startup.ConnectionString, serviceProvider);
        Announcements = new DapperRepository<Announcement>(Startup.ConnectionString, serviceProvider);
        AnnouncementUsers = new DapperRepository<AnnouncementUser>(Startup.ConnectionString, serviceProvider);
        MessageReactions = new DapperRepository<MessageReaction>(Startup.ConnectionString, serviceProvider);
        // After this assignment every repository field is non-null. Nothing else in the class
        // assigns them again.
        Reactions = new DapperRepository<Reaction>(Startup.ConnectionString, serviceProvider);
    }
    /// <summary>
    /// EF Core calls this once per context type, when it first builds the model, and caches the
    /// result. These rules are therefore not re-run for each instance. They feed migrations and the
    /// SQL EF generates, and they reach the database only after a migration is added and applied.
    /// builder.Entity&lt;T&gt;() returns the same builder for a type on every call, so several
    /// calls for one type accumulate, as they do for Reaction, MessageReaction, Message,
    /// MessageAccess, CallLog, Group and MessengerUser.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder builder)
    {
        // This call has to come first. IdentityDbContext maps the Identity tables, keys and
        // indexes here, and without it Identity types such as user logins have no key, so model
        // building fails. Calling it first also lets the MessengerUser rules near the end add to
        // the user mapping Identity has already made.
        base.OnModelCreating(builder);
        // Most lines below follow this pattern. The column is forced to SQL Server datetime
        // instead of the datetime2 that EF Core's SQL Server provider otherwise picks for
        // DateTime, and getdate() becomes the column DEFAULT. datetime rounds to increments of
        // .000, .003 or .007 seconds, so a value with finer ticks that is written and read back no
        // longer compares equal. getdate() returns the server's local time, not UTC.
        builder.Entity<Survey>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // A DEFAULT fires only when an INSERT leaves the column out. When a store default is
        // configured, EF leaves out a property that still holds default(DateTime), so that row
        // gets getdate(). An INSERT that lists the column explicitly overrides the default.
        // Sending default(DateTime) explicitly fails, because that value lies below the datetime
        // type's minimum and SQL Server rejects it as out of range.
        builder.Entity<SurveyUserAnswer>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // This is the first of two configurations for Reaction. The HasData call further down adds
        // seed rows to the same entity through the same builder.
        builder.Entity<Reaction>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<MessageReaction>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // A DEFAULT never fires on UPDATE. LastChange receives getdate() only when the row is
        // created, and later changes have to write it themselves or it keeps the creation time.
        // The same holds for LastChangeDate, DateEdited and the other change columns below.
        builder.Entity<MessageReaction>().Property(x => x.LastChange).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<MobileSessionData>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // Message has two date defaults and a boolean default. CreatedDate and LastChangeDate both
        // start at the insert time, so on a new row they are equal until an update writes
        // LastChangeDate.
        builder.Entity<Message>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<Message>().Property(x => x.LastChangeDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // With a store default of false, EF cannot tell an explicit false from an unset bool,
        // since both are the CLR default. It omits the column and the database writes false, so
        // the stored result is false either way. An explicit true differs from the CLR default and
        // is sent normally. EF Core logs a warning about store defaults on bool properties for
        // this reason.
        builder.Entity<Message>().Property(x => x.IsGroup).HasDefaultValue(false);
        // MessageFileHelper has only the CreatedDate default, with the same datetime precision and
        // local-time behaviour as the other tables.
        builder.Entity<MessageFileHelper>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // MessageAccess pairs CreatedDate with LastChangeDate. Both come from getdate() on insert,
        // and only CreatedDate is meant to stay at that value.
        builder.Entity<MessageAccess>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<MessageAccess>().Property(x => x.LastChangeDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<MessengerSetting>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // LogAddress and Notification take the plain CreatedDate pattern. Notification's other
        // side, NotificationAccess, is configured by relationship instead of defaults at the end
        // of this method.
        builder.Entity<LogAddress>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<Notification>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // GenderTitle, Department, WorkLocation, RelationShip, Building and EntryExit each get
        // only the CreatedDate default. RelationShip also has seed rows below; its CreatedDate on
        // those rows is not set by the seed objects.
        builder.Entity<GenderTitle>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<Department>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<WorkLocation>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<RelationShip>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<Building>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<EntryExit>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // CallLog gets two server dates. On a new call row CreatedDate and LastChange hold the
        // same getdate() value until an update writes LastChange.
        builder.Entity<CallLog>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<CallLog>().Property(x => x.LastChange).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // Group gets three server defaults: CreatedDate, DateEdited and, on the next line but one,
        // GroupUniqueeId. A group inserted with none of them set receives the current time twice
        // and a fresh identifier.
        builder.Entity<Group>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<Group>().Property(x => x.DateEdited).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // newid() generates a new uniqueidentifier for each inserted row that leaves
        // GroupUniqueeId out, so two groups inserted in one statement still get different values.
        // No column type is forced, so the column type follows the property's CLR type.
        builder.Entity<Group>().Property(x => x.GroupUniqueeId).HasDefaultValueSql("newid()");
        // GroupUser, GroupUserSeen, Announcement and AnnouncementUser finish the CreatedDate
        // defaults. MessengerUser is configured after the seed data below.
        builder.Entity<GroupUser>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<GroupUserSeen>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<Announcement>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        builder.Entity<AnnouncementUser>().Property(x => x.CreatedDate).HasColumnType("datetime").HasDefaultValueSql("getdate()");
        // EF compares seed rows by primary key each time a migration is added. Changing Title or
        // IsPopular for an existing Id produces an UPDATE, removing an entry produces a DELETE,
        // and a new Id produces an INSERT. Ids must therefore be explicit, unique and stable;
        // renumbering deletes and reinserts rows, and stored references to an old Id would then
        // point at a different title. The list runs from Id 1 to 427. IsPopular is true for Ids 1,
        // 4, 5, 7, 9, 52, 134, 181, 187, 205 and 223. Title Piñata holds a non-ASCII character, so
        // the column must store Unicode for it to round-trip.
        builder.Entity<Reaction>().HasData(
                        new Reaction { Id = 1, Title = "Smile", IsPopular = true },
                        new Reaction { Id = 2, Title = "Smile-with-big-eyes", IsPopular = false },
                        new Reaction { Id = 3, Title = "Grin", IsPopular = false },

                        new Reaction { Id = 4, Title = "Grinning", IsPopular = true },
                        new Reaction { Id = 5, Title = "Laughing", IsPopular = true },
                        new Reaction { Id = 6, Title = "Grin-sweat", IsPopular = false },

                        new Reaction { Id = 7, Title = "Joy", IsPopular = true },
                        new Reaction { Id = 8, Title = "Rofl", IsPopular = false },
                        new Reaction { Id = 9, Title = "Loudly-crying", IsPopular = true },

                        new Reaction { Id = 10, Title = "Wink", IsPopular = false },
                        new Reaction { Id = 11, Title = "Kissing", IsPopular = false },
                        new Reaction { Id = 12, Title = "Kissing-smiling-eyes", IsPopular = false },

                        new Reaction { Id = 13, Title = "Kissing-closed-eyes", IsPopular = false },
                        new Reaction { Id = 14, Title = "Kissing-heart", IsPopular = false },
                        new Reaction { Id = 15, Title = "Heart-face", IsPopular = false },


                        new Reaction { Id = 16, Title = "Heart-eyes", IsPopular = false },
                        new Reaction { Id = 17, Title = "Star-struck", IsPopular = false },
                        new Reaction { Id = 18, Title = "Partying-face", IsPopular = false },

                        new Reaction { Id = 19, Title = "Melting", IsPopular = false },
                        new Reaction { Id = 20, Title = "Upside-down-face", IsPopular = false },
                        new Reaction { Id = 21, Title = "Slightly-happy", IsPopular = false },

                        new Reaction { Id = 22, Title = "Happy-cry", IsPopular = false },
                        new Reaction { Id = 23, Title = "Holding-back-tears", IsPopular = false },
                        new Reaction { Id = 24, Title = "Blush", IsPopular = false },

                        new Reaction { Id = 25, Title = "Warm-smile", IsPopular = false },
                        new Reaction { Id = 26, Title = "Relieved", IsPopular = false },
                        new Reaction { Id = 27, Title = "Smirk", IsPopular = false },


                        new Reaction { Id = 28, Title = "Drool", IsPopular = false },
                        new Reaction { Id = 29, Title = "Yum", IsPopular = false },
                        new Reaction { Id = 30, Title = "Stuck-out-tongue", IsPopular = false },

                        new Reaction { Id = 31, Title = "Squinting-tongue", IsPopular = false },
                        new Reaction { Id = 32, Title = "Winky-tongue", IsPopular = false },
                        new Reaction { Id = 33, Title = "Zany-face", IsPopular = false },


                        new Reaction { Id = 34, Title = "Woozy", IsPopular = false },
                        new Reaction { Id = 35, Title = "Pensive", IsPopular = false },
                        new Reaction { Id = 36, Title = "Pleading", IsPopular = false },


                        new Reaction { Id = 37, Title = "Grimacing", IsPopular = false },
                        new Reaction { Id = 38, Title = "Expressionless", IsPopular = false },
                        new Reaction { Id = 39, Title = "Neutral-face", IsPopular = false },

                        new Reaction { Id = 40, Title = "Mouth-none", IsPopular = false },
                        new Reaction { Id = 41, Title = "Face-in-clouds", IsPopular = false },
                        new Reaction { Id = 42, Title = "Dotted-line-face", IsPopular = false },


                        new Reaction { Id = 43, Title = "Zipper-face", IsPopular = false },
                        new Reaction { Id = 44, Title = "Salute", IsPopular = false },
                        new Reaction { Id = 45, Title = "Thinking-face", IsPopular = false },

                        new Reaction { Id = 46, Title = "Shushing-face", IsPopular = false },
                        new Reaction { Id = 47, Title = "Hand-over-mouth", IsPopular = false },
                        new Reaction { Id = 48, Title = "Smiling-eyes-with-hand-over-mouth", IsPopular = false },

                        new Reaction { Id = 49, Title = "Yawn", IsPopular = false },
                        new Reaction { Id = 50, Title = "Hug-face", IsPopular = false },
                        new Reaction { Id = 51, Title = "Peeking", IsPopular = false },

                        new Reaction { Id = 52, Title = "Screaming", IsPopular = true },
                        new Reaction { Id = 53, Title = "Raised-eyebrow", IsPopular = false },
                        new Reaction { Id = 54, Title = "Monocle", IsPopular = false },

                        new Reaction { Id = 55, Title = "Unamused", IsPopular = false },
                        new Reaction { Id = 56, Title = "Rolling-eyes", IsPopular = false },
                        new Reaction { Id = 57, Title = "Exhale", IsPopular = false },

                        new Reaction { Id = 58, Title = "Triumph", IsPopular = false },
                        new Reaction { Id = 59, Title = "Angry", IsPopular = false },
                        new Reaction { Id = 60, Title = "Rage", IsPopular = false },

                        new Reaction { Id = 61, Title = "Cursing", IsPopular = false },
                        new Reaction { Id = 62, Title = "Sad", IsPopular = false },
                        new Reaction { Id = 63, Title = "Sweat", IsPopular = false },

                        new Reaction { Id = 64, Title = "Worried", IsPopular = false },
                        new Reaction { Id = 65, Title = "Concerned", IsPopular = false },
                        new Reaction { Id = 66, Title = "Cry", IsPopular = false },

                        new Reaction { Id = 67, Title = "Big-frown", IsPopular = false },
                        new Reaction { Id = 68, Title = "Frown", IsPopular = false },
                        new Reaction { Id = 69, Title = "Diagonal-mouth", IsPopular = false },

                        new Reaction { Id = 70, Title = "Slightly-frowning", IsPopular = false },
                        new Reaction { Id = 71, Title = "Anxious-with-sweat", IsPopular = false },
                        new Reaction { Id = 72, Title = "Scared", IsPopular = false },

                        new Reaction { Id = 73, Title = "Anguished", IsPopular = false },
                        new Reaction { Id = 74, Title = "Gasp", IsPopular = false },
                        new Reaction { Id = 75, Title = "Mouth-open", IsPopular = false },

                        new Reaction { Id = 76, Title = "Surprised", IsPopular = false },
                        new Reaction { Id = 77, Title = "Astonished", IsPopular = false },
                        new Reaction { Id = 78, Title = "Flushed", IsPopular = false },

                        new Reaction { Id = 79, Title = "Mind-blown", IsPopular = false },
                        new Reaction { Id = 80, Title = "Scrunched-mouth", IsPopular = false },
                        new Reaction { Id = 81, Title = "Scrunched-eyes", IsPopular = false },

                        new Reaction { Id = 82, Title = "Weary", IsPopular = false },
                        new Reaction { Id = 83, Title = "Distraught", IsPopular = false },
                        new Reaction { Id = 84, Title = "X-eyes", IsPopular = false },


                        new Reaction { Id = 85, Title = "Dizzy-face", IsPopular = false },
                        new Reaction { Id = 86, Title = "Shaking-face", IsPopular = false },
                        new Reaction { Id = 87, Title = "Cold-face", IsPopular = false },

                        new Reaction { Id = 88, Title = "Hot-face", IsPopular = false },
                        new Reaction { Id = 89, Title = "Sick", IsPopular = false },
                        new Reaction { Id = 90, Title = "Vomit", IsPopular = false },

                        new Reaction { Id = 91, Title = "Sleep", IsPopular = false },
                        new Reaction { Id = 92, Title = "Sleepy", IsPopular = false },
                        new Reaction { Id = 93, Title = "Sneeze", IsPopular = false },

                        new Reaction { Id = 94, Title = "Thermometer-face", IsPopular = false },
                        new Reaction { Id = 95, Title = "Bandage-face", IsPopular = false },
                        new Reaction { Id = 96, Title = "Mask", IsPopular = false },

                        new Reaction { Id = 97, Title = "Liar", IsPopular = false },
                        new Reaction { Id = 98, Title = "Halo", IsPopular = false },
                        new Reaction { Id = 99, Title = "Cowboy", IsPopular = false },

                        new Reaction { Id = 100, Title = "Money-face", IsPopular = false },
                        new Reaction { Id = 101, Title = "Nerd-face", IsPopular = false },
                        new Reaction { Id = 102, Title = "Sunglasses-face", IsPopular = false },

                        new Reaction { Id = 103, Title = "Disguise", IsPopular = false },
                        new Reaction { Id = 104, Title = "Clown", IsPopular = false },
                        new Reaction { Id = 105, Title = "Imp-smile", IsPopular = false },

                        new Reaction { Id = 106, Title = "Imp-frown", IsPopular = false },
                        new Reaction { Id = 107, Title = "Ghost", IsPopular = false },
                        new Reaction { Id = 108, Title = "Skull", IsPopular = false },

                        new Reaction { Id = 109, Title = "Jack-o-lantern", IsPopular = false },
                        new Reaction { Id = 110, Title = "Poop", IsPopular = false },
                        new Reaction { Id = 111, Title = "Robot", IsPopular = false },

                        new Reaction { Id = 112, Title = "Alien", IsPopular = false },
                        new Reaction { Id = 113, Title = "Sun-with-face", IsPopular = false },
                        new Reaction { Id = 114, Title = "Moon-face-first-quarter", IsPopular = false },

                        new Reaction { Id = 115, Title = "Moon-face-last-quarter", IsPopular = false },
                        new Reaction { Id = 116, Title = "See-no-evil-monkey", IsPopular = false },
                        new Reaction { Id = 117, Title = "Hear-no-evil-monkey", IsPopular = false },

                        new Reaction { Id = 118, Title = "Speak-no-evil-monkey", IsPopular = false },
                        new Reaction { Id = 119, Title = "Smiley-cat", IsPopular = false },
                        new Reaction { Id = 120, Title = "Smile-cat", IsPopular = false },

                        new Reaction { Id = 121, Title = "Joy-cat", IsPopular = false },
                        new Reaction { Id = 122, Title = "Heart-eyes-cat", IsPopular = false },
                        new Reaction { Id = 123, Title = "Smirk-cat", IsPopular = false },

                        new Reaction { Id = 124, Title = "Kissing-cat", IsPopular = false },
                        new Reaction { Id = 125, Title = "Scream-cat", IsPopular = false },
                        new Reaction { Id = 126, Title = "Crying-cat-face", IsPopular = false },

                        new Reaction { Id = 127, Title = "Pouting-cat", IsPopular = false },
                        new Reaction { Id = 128, Title = "Glowing-star", IsPopular = false },
                        new Reaction { Id = 129, Title = "Sparkles", IsPopular = false },

                        new Reaction { Id = 130, Title = "Collision", IsPopular = false },
                        new Reaction { Id = 131, Title = "Fire", IsPopular = false },
                        new Reaction { Id = 132, Title = "100", IsPopular = false },

                        new Reaction { Id = 133, Title = "Party-popper", IsPopular = false },
                        new Reaction { Id = 134, Title = "Red-heart", IsPopular = true },
                        new Reaction { Id = 135, Title = "Orange-heart", IsPopular = false },

                        new Reaction { Id = 136, Title = "Yellow-heart", IsPopular = false },
                        new Reaction { Id = 137, Title = "Green-heart", IsPopular = false },
                        new Reaction { Id = 138, Title = "Light-blue-heart", IsPopular = false },

                        new Reaction { Id = 139, Title = "Blue-heart", IsPopular = false },
                        new Reaction { Id = 140, Title = "Purple-heart", IsPopular = false },
                        new Reaction { Id = 141, Title = "Brown-heart", IsPopular = false },

                        new Reaction { Id = 142, Title = "Black-heart", IsPopular = false },
                        new Reaction { Id = 143, Title = "Grey-heart", IsPopular = false },
                        new Reaction { Id = 144, Title = "White-heart", IsPopular = false },

                        new Reaction { Id = 145, Title = "Pink-heart", IsPopular = false },
                        new Reaction { Id = 146, Title = "Cupid", IsPopular = false },
                        new Reaction { Id = 147, Title = "Gift-heart", IsPopular = false },

                        new Reaction { Id = 148, Title = "Sparkling-heart", IsPopular = false },
                        new Reaction { Id = 149, Title = "Heart-grow", IsPopular = false },
                        new Reaction { Id = 150, Title = "Beating-heart", IsPopular = false },

                        new Reaction { Id = 151, Title = "Revolving-hearts", IsPopular = false },
                        new Reaction { Id = 152, Title = "Two-hearts", IsPopular = false },
                        new Reaction { Id = 153, Title = "Love-letter", IsPopular = false },

                        new Reaction { Id = 154, Title = "Heart-box", IsPopular = false },
                        new Reaction { Id = 155, Title = "Heart-exclamation-point", IsPopular = false },
                        new Reaction { Id = 156, Title = "Bandaged-heart", IsPopular = false },

                        new Reaction { Id = 157, Title = "Broken-heart", IsPopular = false },
                        new Reaction { Id = 158, Title = "Fire-heart", IsPopular = false },
                        new Reaction { Id = 159, Title = "Kiss", IsPopular = false },

                        new Reaction { Id = 160, Title = "Footprints", IsPopular = false },
                        new Reaction { Id = 161, Title = "Anatomical-heart", IsPopular = false },
                        new Reaction { Id = 162, Title = "Blood", IsPopular = false },

                        new Reaction { Id = 163, Title = "Microbe", IsPopular = false },
                        new Reaction { Id = 164, Title = "Eyes", IsPopular = false },
                        new Reaction { Id = 165, Title = "Eye", IsPopular = false },




                        new Reaction { Id = 166, Title = "Biting-lip", IsPopular = false },
                        new Reaction { Id = 167, Title = "Leg-mechanical", IsPopular = false },
                        new Reaction { Id = 168, Title = "Arm-mechanical", IsPopular = false },

                        new Reaction { Id = 169, Title = "Muscle", IsPopular = false },
                        new Reaction { Id = 170, Title = "Muscle2", IsPopular = false },
                        new Reaction { Id = 171, Title = "Muscle3", IsPopular = false },

                        new Reaction { Id = 172, Title = "Muscle4", IsPopular = false },
                        new Reaction { Id = 173, Title = "Muscle5", IsPopular = false },
                        new Reaction { Id = 174, Title = "Muscle6", IsPopular = false },


                        new Reaction { Id = 175, Title = "Clap", IsPopular = false },
                        new Reaction { Id = 176, Title = "Clap2", IsPopular = false },
                        new Reaction { Id = 177, Title = "Clap3", IsPopular = false },

                        new Reaction { Id = 178, Title = "Clap4", IsPopular = false },
                        new Reaction { Id = 179, Title = "Clap5", IsPopular = false },
                        new Reaction { Id = 180, Title = "Clap6", IsPopular = false },


                        new Reaction { Id = 181, Title = "Thumbs-up", IsPopular = true },
                        new Reaction { Id = 182, Title = "Thumbs-up2", IsPopular = false },
                        new Reaction { Id = 183, Title = "Thumbs-up3", IsPopular = false },

                        new Reaction { Id = 184, Title = "Thumbs-up4", IsPopular = false },
                        new Reaction { Id = 185, Title = "Thumbs-up5", IsPopular = false },
                        new Reaction { Id = 186, Title = "Thumbs-up6", IsPopular = false },


                        new Reaction { Id = 187, Title = "Thumbs-down", IsPopular = true },
                        new Reaction { Id = 188, Title = "Thumbs-down2", IsPopular = false },
                        new Reaction { Id = 189, Title = "Thumbs-down3", IsPopular = false },

                        new Reaction { Id = 190, Title = "Thumbs-down4", IsPopular = false },
                        new Reaction { Id = 191, Title = "Thumbs-down5", IsPopular = false },
                        new Reaction { Id = 192, Title = "Thumbs-down6", IsPopular = false },


                        new Reaction { Id = 193, Title = "Raising-hands", IsPopular = false },
                        new Reaction { Id = 194, Title = "Raising-hands2", IsPopular = false },
                        new Reaction { Id = 195, Title = "Raising-hands3", IsPopular = false },

                        new Reaction { Id = 196, Title = "Raising-hands4", IsPopular = false },
                        new Reaction { Id = 197, Title = "Raising-hands5", IsPopular = false },
                        new Reaction { Id = 198, Title = "Raising-hands6", IsPopular = false },


                        new Reaction { Id = 199, Title = "Wave", IsPopular = false },
                        new Reaction { Id = 200, Title = "Wave2", IsPopular = false },
                        new Reaction { Id = 201, Title = "Wave3", IsPopular = false },

                        new Reaction { Id = 202, Title = "Wave4", IsPopular = false },
                        new Reaction { Id = 203, Title = "Wave5", IsPopular = false },
                        new Reaction { Id = 204, Title = "Wave6", IsPopular = false },


                        new Reaction { Id = 205, Title = "Victory", IsPopular = true },
                        new Reaction { Id = 206, Title = "Victory2", IsPopular = false },
                        new Reaction { Id = 207, Title = "Victory3", IsPopular = false },

                        new Reaction { Id = 208, Title = "Victory4", IsPopular = false },
                        new Reaction { Id = 209, Title = "Victory5", IsPopular = false },
                        new Reaction { Id = 210, Title = "Victory6", IsPopular = false },


                        new Reaction { Id = 211, Title = "Crossed-fingers", IsPopular = false },
                        new Reaction { Id = 212, Title = "Crossed-fingers2", IsPopular = false },
                        new Reaction { Id = 213, Title = "Crossed-fingers3", IsPopular = false },

                        new Reaction { Id = 214, Title = "Crossed-fingers4", IsPopular = false },
                        new Reaction { Id = 215, Title = "Crossed-fingers5", IsPopular = false },
                        new Reaction { Id = 216, Title = "Crossed-fingers6", IsPopular = false },


                        new Reaction { Id = 217, Title = "Index-finger", IsPopular = false },
                        new Reaction { Id = 218, Title = "Index-finger2", IsPopular = false },
                        new Reaction { Id = 219, Title = "Index-finger3", IsPopular = false },

                        new Reaction { Id = 220, Title = "Index-finger4", IsPopular = false },
                        new Reaction { Id = 221, Title = "Index-finger5", IsPopular = false },
                        new Reaction { Id = 222, Title = "Index-finger6", IsPopular = false },


                        new Reaction { Id = 223, Title = "Folded-hands", IsPopular = true },
                        new Reaction { Id = 224, Title = "Folded-hands2", IsPopular = false },
                        new Reaction { Id = 225, Title = "Folded-hands3", IsPopular = false },

                        new Reaction { Id = 226, Title = "Folded-hands4", IsPopular = false },
                        new Reaction { Id = 227, Title = "Folded-hands5", IsPopular = false },
                        new Reaction { Id = 228, Title = "Folded-hands6", IsPopular = false },


                        new Reaction { Id = 229, Title = "Dancer-woman", IsPopular = false },
                        new Reaction { Id = 230, Title = "Dancer-woman2", IsPopular = false },
                        new Reaction { Id = 231, Title = "Dancer-woman3", IsPopular = false },

                        new Reaction { Id = 232, Title = "Dancer-woman4", IsPopular = false },
                        new Reaction { Id = 233, Title = "Dancer-woman5", IsPopular = false },
                        new Reaction { Id = 234, Title = "Dancer-woman6", IsPopular = false },


                        new Reaction { Id = 235, Title = "Dancer-woman7", IsPopular = false },
                        new Reaction { Id = 236, Title = "Dancer-woman8", IsPopular = false },
                        new Reaction { Id = 237, Title = "Rose", IsPopular = false },

                        new Reaction { Id = 238, Title = "Rose2", IsPopular = false },
                        new Reaction { Id = 239, Title = "Rose3", IsPopular = false },
                        new Reaction { Id = 240, Title = "Wilted-flower", IsPopular = false },

                        new Reaction { Id = 241, Title = "Fallen-leaf", IsPopular = false },
                        new Reaction { Id = 242, Title = "Plant", IsPopular = false },
                        new Reaction { Id = 243, Title = "Leaves", IsPopular = false },


                        new Reaction { Id = 244, Title = "Luck", IsPopular = false },
                        new Reaction { Id = 245, Title = "Snowflake", IsPopular = false },
                        new Reaction { Id = 246, Title = "Volcano", IsPopular = false },


                        new Reaction { Id = 247, Title = "Sunrise", IsPopular = false },
                        new Reaction { Id = 248, Title = "Sunrise-over-mountains", IsPopular = false },
                        new Reaction { Id = 249, Title = "Rainbow", IsPopular = false },


                        new Reaction { Id = 250, Title = "Bubbles", IsPopular = false },
                        new Reaction { Id = 251, Title = "Ocean", IsPopular = false },
                        new Reaction { Id = 252, Title = "Wind-face", IsPopular = false },

                        new Reaction { Id = 253, Title = "Tornado", IsPopular = false },
                        new Reaction { Id = 254, Title = "Electricity", IsPopular = false },
                        new Reaction { Id = 255, Title = "Droplet", IsPopular = false },


                        new Reaction { Id = 256, Title = "Rain-cloud", IsPopular = false },
                        new Reaction { Id = 257, Title = "Cloud-with-lightning", IsPopular = false },
                        new Reaction { Id = 258, Title = "Dizzy", IsPopular = false },

                        new Reaction { Id = 259, Title = "Comet", IsPopular = false },
                        new Reaction { Id = 260, Title = "Globe-showing-europe-africa", IsPopular = false },
                        new Reaction { Id = 261, Title = "Globe-showing-americas", IsPopular = false },

                        new Reaction { Id = 262, Title = "Globe-showing-asia-australia", IsPopular = false },
                        new Reaction { Id = 263, Title = "Cow-face", IsPopular = false },
                        new Reaction { Id = 264, Title = "Unicorn", IsPopular = false },

                        new Reaction { Id = 265, Title = "Lizard", IsPopular = false },
                        new Reaction { Id = 266, Title = "Dragon", IsPopular = false },
                        new Reaction { Id = 267, Title = "T-rex", IsPopular = false },

                        new Reaction { Id = 268, Title = "Dinosaur", IsPopular = false },
                        new Reaction { Id = 269, Title = "Turtle", IsPopular = false },
                        new Reaction { Id = 270, Title = "Crocodile", IsPopular = false },


                        new Reaction { Id = 271, Title = "Snake", IsPopular = false },
                        new Reaction { Id = 272, Title = "Frog", IsPopular = false },
                        new Reaction { Id = 273, Title = "Rabbit", IsPopular = false },


                        new Reaction { Id = 274, Title = "Rat", IsPopular = false },
                        new Reaction { Id = 275, Title = "Poodle", IsPopular = false },
                        new Reaction { Id = 276, Title = "Dog", IsPopular = false },


                        new Reaction { Id = 277, Title = "Guide-dog", IsPopular = false },
                        new Reaction { Id = 278, Title = "Service-dog", IsPopular = false },
                        new Reaction { Id = 279, Title = "Pig", IsPopular = false },

                        new Reaction { Id = 280, Title = "Racehorse", IsPopular = false },
                        new Reaction { Id = 281, Title = "Donkey", IsPopular = false },
                        new Reaction { Id = 282, Title = "Ox", IsPopular = false },

                        new Reaction { Id = 283, Title = "Goat", IsPopular = false },
                        new Reaction { Id = 284, Title = "Kangaroo", IsPopular = false },
                        new Reaction { Id = 285, Title = "Tiger", IsPopular = false },


                        new Reaction { Id = 286, Title = "Monkey", IsPopular = false },
                        new Reaction { Id = 287, Title = "Gorilla", IsPopular = false },
                        new Reaction { Id = 288, Title = "Orangutan", IsPopular = false },

                        new Reaction { Id = 289, Title = "Chipmunk", IsPopular = false },
                        new Reaction { Id = 290, Title = "Otter", IsPopular = false },
                        new Reaction { Id = 291, Title = "Bat", IsPopular = false },


                        new Reaction { Id = 292, Title = "Bird", IsPopular = false },
                        new Reaction { Id = 293, Title = "Black-bird", IsPopular = false },
                        new Reaction { Id = 294, Title = "Rooster", IsPopular = false },

                        new Reaction { Id = 295, Title = "Hatching-chick", IsPopular = false },
                        new Reaction { Id = 296, Title = "Baby-chick", IsPopular = false },
                        new Reaction { Id = 297, Title = "Hatched-chick", IsPopular = false },


                        new Reaction { Id = 298, Title = "Eagle", IsPopular = false },
                        new Reaction { Id = 299, Title = "Peace", IsPopular = false },
                        new Reaction { Id = 300, Title = "Goose", IsPopular = false },

                        new Reaction { Id = 301, Title = "Peacock", IsPopular = false },
                        new Reaction { Id = 302, Title = "Seal", IsPopular = false },
                        new Reaction { Id = 303, Title = "Shark", IsPopular = false },

                        new Reaction { Id = 304, Title = "Dolphin", IsPopular = false },
                        new Reaction { Id = 305, Title = "Whale", IsPopular = false },
                        new Reaction { Id = 306, Title = "Blowfish", IsPopular = false },


                        new Reaction { Id = 307, Title = "Crab", IsPopular = false },
                        new Reaction { Id = 308, Title = "Octopus", IsPopular = false },
                        new Reaction { Id = 309, Title = "Jellyfish", IsPopular = false },


                        new Reaction { Id = 310, Title = "Spider", IsPopular = false },
                        new Reaction { Id = 311, Title = "Snail", IsPopular = false },
                        new Reaction { Id = 312, Title = "Ant", IsPopular = false },


                        new Reaction { Id = 313, Title = "Mosquito", IsPopular = false },
                        new Reaction { Id = 314, Title = "Cockroach", IsPopular = false },
                        new Reaction { Id = 315, Title = "Fly", IsPopular = false },

                        new Reaction { Id = 316, Title = "Bee", IsPopular = false },
                        new Reaction { Id = 317, Title = "Lady-bug", IsPopular = false },
                        new Reaction { Id = 318, Title = "Butterfly", IsPopular = false },

                        new Reaction { Id = 319, Title = "Bug", IsPopular = false },
                        new Reaction { Id = 320, Title = "Worm", IsPopular = false },
                        new Reaction { Id = 321, Title = "Paw-Prints", IsPopular = false },


                        new Reaction { Id = 322, Title = "Tomato", IsPopular = false },
                        new Reaction { Id = 323, Title = "Tomato2", IsPopular = false },
                        new Reaction { Id = 324, Title = "Tomato3", IsPopular = false },

                        new Reaction { Id = 325, Title = "Cooking", IsPopular = false },
                        new Reaction { Id = 326, Title = "Spaghetti", IsPopular = false },
                        new Reaction { Id = 327, Title = "Steaming-bowl", IsPopular = false },


                        new Reaction { Id = 328, Title = "Popcorn", IsPopular = false },
                        new Reaction { Id = 329, Title = "Hot-beverage", IsPopular = false },
                        new Reaction { Id = 330, Title = "Clinking-beer-mugs", IsPopular = false },

                        new Reaction { Id = 331, Title = "Clinking-glasses", IsPopular = false },
                        new Reaction { Id = 332, Title = "Bottle-with-popping-cork", IsPopular = false },
                        new Reaction { Id = 333, Title = "Wine-glass", IsPopular = false },

                        new Reaction { Id = 334, Title = "Tropical-drink", IsPopular = false },

                        new Reaction { Id = 335, Title = "Construction", IsPopular = false },
                        new Reaction { Id = 336, Title = "Construction2", IsPopular = false },
                        new Reaction { Id = 337, Title = "Construction3", IsPopular = false },


                        new Reaction { Id = 338, Title = "Police-car-light", IsPopular = false },
                        new Reaction { Id = 339, Title = "Bicycle", IsPopular = false },
                        new Reaction { Id = 340, Title = "Flying-saucer", IsPopular = false },


                        new Reaction { Id = 341, Title = "Rocket", IsPopular = false },
                        new Reaction { Id = 342, Title = "Airplane-departure", IsPopular = false },
                        new Reaction { Id = 343, Title = "Airplane-arrival", IsPopular = false },

                        new Reaction { Id = 344, Title = "Roller-coaster", IsPopular = false },
                        new Reaction { Id = 345, Title = "Camping", IsPopular = false },
                        new Reaction { Id = 346, Title = "Confetti-ball", IsPopular = false },

                        new Reaction { Id = 347, Title = "Confetti-ball2", IsPopular = false },
                        new Reaction { Id = 348, Title = "Confetti-ball3", IsPopular = false },
                        new Reaction { Id = 349, Title = "Balloon", IsPopular = false },

                        new Reaction { Id = 350, Title = "Birthday-cake", IsPopular = false },
                        new Reaction { Id = 351, Title = "Wrapped-gift", IsPopular = false },
                        new Reaction { Id = 352, Title = "Fireworks", IsPopular = false },


                        new Reaction { Id = 353, Title = "Piñata", IsPopular = false },
                        new Reaction { Id = 354, Title = "Mirror-ball", IsPopular = false },
                        new Reaction { Id = 355, Title = "Soccer-ball", IsPopular = false },


                        new Reaction { Id = 356, Title = "Baseball", IsPopular = false },
                        new Reaction { Id = 357, Title = "Softball", IsPopular = false },
                        new Reaction { Id = 358, Title = "Tennis", IsPopular = false },


                        new Reaction { Id = 359, Title = "Badminton", IsPopular = false },
                        new Reaction { Id = 360, Title = "Lacrosse", IsPopular = false },
                        new Reaction { Id = 361, Title = "Cricket-game", IsPopular = false },


                        new Reaction { Id = 362, Title = "Field-hockey", IsPopular = false },
                        new Reaction { Id = 363, Title = "Ice-hockey", IsPopular = false },
                        new Reaction { Id = 364, Title = "Direct-hit", IsPopular = false },

                        new Reaction { Id = 365, Title = "Flying-disc", IsPopular = false },
                        new Reaction { Id = 366, Title = "Boomerang", IsPopular = false },
                        new Reaction { Id = 367, Title = "Kite", IsPopular = false },


                        new Reaction { Id = 368, Title = "Ping-pong", IsPopular = false },
                        new Reaction { Id = 369, Title = "Bowling", IsPopular = false },
                        new Reaction { Id = 370, Title = "Die", IsPopular = false },


                        new Reaction { Id = 371, Title = "Slot-machine", IsPopular = false },
                        new Reaction { Id = 372, Title = "Camera-flash", IsPopular = false },
                        new Reaction { Id = 373, Title = "Violin", IsPopular = false },

                        new Reaction { Id = 374, Title = "Drum", IsPopular = false },
                        new Reaction { Id = 375, Title = "Maracas", IsPopular = false },
                        new Reaction { Id = 376, Title = "Battery-full", IsPopular = false },

                        new Reaction { Id = 377, Title = "Battery-full2", IsPopular = false },
                        new Reaction { Id = 378, Title = "Battery-full3", IsPopular = false },
                        new Reaction { Id = 379, Title = "Battery-low", IsPopular = false },




                        new Reaction { Id = 380, Title = "Money-with-wings", IsPopular = false },
                        new Reaction { Id = 381, Title = "Balance-scale", IsPopular = false },
                        new Reaction { Id = 382, Title = "Light-bulb", IsPopular = false },


                        new Reaction { Id = 383, Title = "Graduation-cap", IsPopular = false },
                        new Reaction { Id = 384, Title = "Umbrella", IsPopular = false },
                        new Reaction { Id = 385, Title = "Gem-stone", IsPopular = false },

                        new Reaction { Id = 386, Title = "Gear", IsPopular = false },
                        new Reaction { Id = 387, Title = "Pencil", IsPopular = false },
                        new Reaction { Id = 388, Title = "Alarm-clock", IsPopular = false },

                        new Reaction { Id = 389, Title = "Bellhop-bell", IsPopular = false },
                        new Reaction { Id = 390, Title = "Bell", IsPopular = false },
                        new Reaction { Id = 391, Title = "Crystal-ball", IsPopular = false },


                        new Reaction { Id = 392, Title = "Aries", IsPopular = false },
                        new Reaction { Id = 393, Title = "Aries2", IsPopular = false },
                        new Reaction { Id = 394, Title = "Aries3", IsPopular = false },

                        new Reaction { Id = 395, Title = "Taurus", IsPopular = false },
                        new Reaction { Id = 396, Title = "Gemini", IsPopular = false },
                        new Reaction { Id = 397, Title = "Cancer", IsPopular = false },

                        new Reaction { Id = 398, Title = "Leo", IsPopular = false },
                        new Reaction { Id = 399, Title = "Virgo", IsPopular = false },
                        new Reaction { Id = 400, Title = "Libra", IsPopular = false },


                        new Reaction { Id = 401, Title = "Scorpio", IsPopular = false },
                        new Reaction { Id = 402, Title = "Sagittarius", IsPopular = false },
                        new Reaction { Id = 403, Title = "Capricorn", IsPopular = false },


                        new Reaction { Id = 404, Title = "Aquarius", IsPopular = false },
                        new Reaction { Id = 405, Title = "Pisces", IsPopular = false },
                        new Reaction { Id = 406, Title = "Ophiuchus", IsPopular = false },


                        new Reaction { Id = 407, Title = "Exclamation", IsPopular = false },
                        new Reaction { Id = 408, Title = "Question", IsPopular = false },
                        new Reaction { Id = 409, Title = "Exclamation-question-mark", IsPopular = false },

                        new Reaction { Id = 410, Title = "Exclamation-double", IsPopular = false },
                        new Reaction { Id = 411, Title = "Cross-mark", IsPopular = false },
                        new Reaction { Id = 412, Title = "Sos", IsPopular = false },

                        new Reaction { Id = 413, Title = "Phone-off", IsPopular = false },
                        new Reaction { Id = 414, Title = "Check-mark", IsPopular = false },
                        new Reaction { Id = 415, Title = "New", IsPopular = false },

                        new Reaction { Id = 416, Title = "Free", IsPopular = false },
                        new Reaction { Id = 417, Title = "Up!", IsPopular = false },
                        new Reaction { Id = 418, Title = "Cool", IsPopular = false },

                        new Reaction { Id = 419, Title = "Litter", IsPopular = false },
                        new Reaction { Id = 420, Title = "Musical-notes", IsPopular = false },
                        new Reaction { Id = 421, Title = "Plus-sign", IsPopular = false },


                        new Reaction { Id = 422, Title = "Chequered-flag", IsPopular = false },
                        new Reaction { Id = 423, Title = "Chequered-flag2", IsPopular = false },
                        new Reaction { Id = 424, Title = "Chequered-flag3", IsPopular = false },

                        new Reaction { Id = 425, Title = "Triangular-flag", IsPopular = false },
                        new Reaction { Id = 426, Title = "Black-flag", IsPopular = false },
                        new Reaction { Id = 427, Title = "White-flag", IsPopular = false }
                );

        // Five relationship titles with Ids 1 to 5, seeded under the same key-based migration
        // rules as the reactions: editing a Title for an existing Id becomes an UPDATE in the next
        // migration, not a new row.
        builder.Entity<RelationShip>().HasData(
                     new RelationShip { Id = 1, Title = "Spouse" },
                     new RelationShip { Id = 2, Title = "Child" },
                     new RelationShip { Id = 3, Title = "Parents" },
                     new RelationShip { Id = 4, Title = "Sibling" },
                     new RelationShip { Id = 5, Title = "Other" }
             );


        // These calls run after base.OnModelCreating, so they add to Identity's mapping of the
        // user table. No column type is forced here. DateAdded and DateEdited therefore keep the
        // provider's default type for their CLR type, unlike the datetime columns above.
        // DateEdited gets getdate() only when the user row is created.
        builder.Entity<MessengerUser>().Property(x => x.DateAdded).HasDefaultValueSql("getdate()");
        builder.Entity<MessengerUser>().Property(x => x.DateEdited).HasDefaultValueSql("getdate()");
        // newid() gives each new user row its own QRCode when the insert leaves the column out. A
        // registration that supplies a value through EF, or a non-default one, keeps that value
        // instead.
        builder.Entity<MessengerUser>().Property(x => x.QRCode).HasDefaultValueSql("newid()");
        // HasDefaultValueSql takes raw SQL, so 1000 is written into the DEFAULT clause as a
        // literal. Every user row created without this column starts at 1000, and users inserted
        // together share that value. If the property is an int, EF treats 0 as unset and omits it,
        // so a user inserted with 0 through EF is stored with 1000.
        builder.Entity<MessengerUser>().Property(x => x.OrderIdInChatList).HasDefaultValueSql("1000");

        // This names CurrentNotification as the navigation, NotificationAccesses as the inverse
        // collection on Notification, and NotificationId as the foreign key. The pairing does not
        // rely on EF's naming conventions. If NotificationId is non-nullable, EF's defaults make
        // the relationship required, and deleting a Notification cascades to its
        // NotificationAccess rows.
        builder.Entity<NotificationAccess>().HasOne(x => x.CurrentNotification).WithMany(x => x.NotificationAccesses).HasForeignKey(x => x.NotificationId);
    }

    /// <summary>
    /// This is the only DbSet property in the class, so Survey is the one set EF assigns
    /// automatically when a context is created. Other mapped types are reached through
    /// Set&lt;T&gt;() or the repository fields. The default! initializer only silences nullable
    /// warnings. The fully qualified type is the same Survey used unqualified above: both
    /// namespaces are imported, so a second Survey in Messenger.Models would make those unqualified
    /// uses ambiguous.
    /// </summary>
    public DbSet<Messenger.Areas.Identity.Data.Survey> Survey { get; set; } = default!;
}
