/*
 * Exercises XmlIngestor against the test database through both its single-file and zipped-job
 * entry points, sharing one owner-scoped context, one signing key and one archive root across all
 * calls. Signed builds numbered invoices and Staging packs them into a zip. The steps alternate
 * rejected and accepted documents to show errors are counted per document and leave later ingests
 * working.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Garbebex.Domain;
using Garbebex.Infrastructure.ArchivoDigital;
using Garbebex.Infrastructure.Tests.Database;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Npgsql;

namespace Garbebex.Infrastructure.Tests.Infrastructure;

/// <summary>
/// Joins the xUnit "db" collection, so it shares the database fixture and does not run in parallel
/// with other tests in that collection.
/// </summary>
[Collection("db")]
public class XmlIngestorTests
{
    [Fact]
    public async Task Ingest_archives_the_invoice_beside_its_R_response_and_a_failed_insert_does_not_fail_the_next_one()
    {
        var owner = await DbFixture.NewUserAsync(UserRole.OWNER);
        var empresa = await DbFixture.NewEmpresaAsync(owner);
        var job = Guid.NewGuid();
        // The job row for March 2026 is created up front because IngestJobAsync is later called
        // with this job id.
        await DbFixture.ExecAsMigratorAsync(
            "INSERT INTO garbebex_core.cce_jobs (id, empresa_id, periodo_inicio, periodo_fin) VALUES (@id, @empresa, '2026-03-01', '2026-03-31')",
            new NpgsqlParameter("id", job), new NpgsqlParameter("empresa", empresa));
        // This same context is passed to the ingestor and used for assertions, so the final ingest
        // shows it survives the earlier failed inserts.
        await using var db = await DbFixture.AppAsync(owner);
        using var key = RSA.Create(2048);
        using var cert = UblAndSignatureTests.SelfSigned("Emisor Prueba", key);
        // Each invoice gets id B001-n and, unless overridden, amount 1180.00.
        byte[] Signed(int numero, string monto = "1180.00") => Encoding.UTF8.GetBytes(UblAndSignatureTests.Sign(
            UblAndSignatureTests.Ubl(id: $"B001-{numero}", monto: $"""<cbc:PayableAmount currencyID="PEN">{monto}</cbc:PayableAmount>"""), key, cert));
        // Returns the temporary folder holding cce.zip.
        static string Staging(params (string Name, byte[] Bytes)[] entries)
        {
            var dir = Directory.CreateTempSubdirectory().FullName;
            using var zip = ZipFile.Open(Path.Combine(dir, "cce.zip"), ZipArchiveMode.Create);
            foreach (var (name, bytes) in entries)
                using (var entry = zip.CreateEntry(name).Open())
                    entry.Write(bytes);
            return dir;
        }
        var cfg = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
            { ["Garbebex:ArchivoDigital:Root"] = Directory.CreateTempSubdirectory().FullName }).Build();
        var ingestor = new XmlIngestor(db, new XmlSignatureVerifier(new UblAndSignatureTests.Truststore(), NullLogger<XmlSignatureVerifier>.Instance),
            new UblMetadataParser(NullLogger<UblMetadataParser>.Instance), cfg, NullLogger<XmlIngestor>.Instance);
        const string PastNumeric15 = "99999999999999.00"; // monto_total is numeric(15,2): this insert fails

        Assert.Equal(1, (await ingestor.IngestSingleXmlAsync(empresa, null, "DROP_FOLDER", Signed(1, PastNumeric15), "1.xml", default)).Errors);
        // The R- prefixed entry is the response for B001-2, not a second invoice, so only one
        // document counts as ingested.
        var batch = await ingestor.IngestJobAsync(empresa, job, Staging(("B001-2.xml", Signed(2)), ("R-B001-2.xml", "<ApplicationResponse/>"u8.ToArray())), default);
        Assert.Equal((1, 0), (batch.Ingested, batch.Errors));
        Assert.True((await db.XmlDocuments.AsNoTracking().SingleAsync(d => d.EmpresaId == empresa && d.Numero == 2)).HasCdr);

        Assert.Equal(1, (await ingestor.IngestJobAsync(empresa, job, Staging(("B001-3.xml", Signed(3, PastNumeric15))), default)).Errors);
        Assert.Equal(1, (await ingestor.IngestSingleXmlAsync(empresa, null, "DROP_FOLDER", Signed(4), "4.xml", default)).Ingested);
    }
}
