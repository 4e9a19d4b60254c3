/*
 * Rolls back the XmlDocuments migration by removing its two tables from the garbebex_core schema.
 */
using Garbebex.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;

#nullable disable

namespace Garbebex.Infrastructure.Persistence.Migrations
{
    /// <inheritdoc />
    public partial class _0029_XmlDocuments : Migration
    {
        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Dropping a table also deletes its rows, so running this rollback discards all stored
            // XML event data.
            migrationBuilder.DropTable(
                name: "xml_events",
                schema: "garbebex_core");

            // Only the table is removed; the garbebex_core schema itself stays in place.
            migrationBuilder.DropTable(
                name: "xml_documents",
                schema: "garbebex_core");
        }
    }
}
