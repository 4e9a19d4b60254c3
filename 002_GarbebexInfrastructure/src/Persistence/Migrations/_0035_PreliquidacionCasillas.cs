using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Garbebex.Infrastructure.Persistence.Migrations
{
    public partial class _0035_PreliquidacionCasillas : Migration
    {
    }
}
