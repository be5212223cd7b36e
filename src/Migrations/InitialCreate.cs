using Messenger.Data;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;

namespace Messenger.Migrations
{
    [DbContext(typeof(MessengerContext))]
    [Migration("20210605190924_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
