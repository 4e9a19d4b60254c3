using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Garbebex.Infrastructure.Persistence;

#nullable disable

namespace Garbebex.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(GarbebexDbContext))]
    [Migration("20260613230909_0032_Preliquidaciones")]
    public partial class _0032_Preliquidaciones : Migration
    {
    }
}
