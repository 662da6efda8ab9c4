using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace Lansanex.MyFinances.Infrastructure.Migrations
{
    /// <inheritdoc />
    public partial class InitialCreate : Migration
    {
    }
}
