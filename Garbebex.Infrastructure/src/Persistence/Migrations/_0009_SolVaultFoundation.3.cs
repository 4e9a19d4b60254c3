using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Garbebex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(GarbebexDbContext))]
    [Migration("20260515013319_0009_SolVaultFoundation")]
    public partial class _0009_SolVaultFoundation : Migration
    {
    }
}
