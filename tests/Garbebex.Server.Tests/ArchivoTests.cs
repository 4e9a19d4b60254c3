using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.Json;
using System.Xml;

namespace Garbebex.Server.Tests;

/// <summary>Archivo digital, local side (job 8): upload, reads, export, SSE and the drop-folder watcher.</summary>
[Collection(ServerCollection.Name)]
public class ArchivoTests(ServerFixture server)
{
    private static readonly string Ca = Path.Combine(ServerFixture.Root, "stubs", "sunat-data", "ca");

    /// <summary>A sample UBL invoice from the SUNAT data with its number changed.</summary>
    private static string Ubl(int numero) => File.ReadAllText(Path.Combine(ServerFixture.Root, "stubs", "sunat-data", "cce", "20601234506", "11", "20100000033-01-F001-00000123.xml"))
        .Replace("F001-00000123", $"F001-{numero:00000000}");

    /// <summary>Enveloped XMLDSig by the stand-in signer (issued by the test CA, the server's truststore).</summary>
    private static byte[] Sign(string xml)
    {
        using var cert = X509Certificate2.CreateFromPemFile(Path.Combine(Ca, "signer.pem"), Path.Combine(Ca, "signer.key"));
        // Whitespace nodes are kept on load, so the bytes sent out are the same text the digest
        // and signature were computed over.
        var doc = new XmlDocument { PreserveWhitespace = true };
        doc.LoadXml(xml);
        var signed = new SignedXml(doc) { SigningKey = cert.GetRSAPrivateKey() };
        signed.SignedInfo!.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        // An empty URI references the whole document. The enveloped transform drops the Signature
        // element before digesting, so appending it to the document afterwards leaves the digest
        // valid.
        var reference = new Reference("") { DigestMethod = SignedXml.XmlDsigSHA256Url };
        reference.AddTransform(new XmlDsigEnvelopedSignatureTransform());
        signed.AddReference(reference);
        signed.KeyInfo = new KeyInfo();
        signed.KeyInfo.AddClause(new KeyInfoX509Data(cert));
        signed.ComputeSignature();
        // The signature goes under the UBL extension content. If the sample had no such element,
        // the indexer returns null and AppendChild throws.
        doc.GetElementsByTagName("ExtensionContent", "urn:oasis:names:specification:ubl:schema:xsd:CommonExtensionComponents-2")[0]!.AppendChild(doc.ImportNode(signed.GetXml(), true));
        return Encoding.UTF8.GetBytes(doc.OuterXml);
    }

    /// <summary>
    /// Changes one amount after signing, so the digest no longer matches. If the sample lacks this
    /// exact text, the bytes come back unchanged and the rejection assertions fail.
    /// </summary>
    private static byte[] Tamper(byte[] signed) => Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(signed).Replace(">1180.00<", ">9180.00<"));

    private static async Task<JsonElement> UploadAsync(HttpClient owner, Guid id, byte[] bytes, string name)
    {
        using var form = new MultipartFormDataContent { { new ByteArrayContent(bytes), "file", name } };
        var res = await owner.PostAsync($"/empresas/{id}/archivo/upload", form);
        // The body is returned whatever the status code, so callers can read either the counters
        // or "error".
        return await res.Content.ReadFromJsonAsync<JsonElement>();
    }

    [Fact]
    public async Task Uploaded_signed_xml_is_listed_searched_downloaded_exported_and_streamed()
    {
        var owner = await server.OwnerAsync();
        var id = await PreliquidacionTests.NewEmpresaAsync(owner);
        // ResponseHeadersRead returns once the headers arrive. Without it the client would buffer
        // the whole never-ending SSE body.
        using var sse = await owner.GetAsync($"/empresas/{id}/archivo/events", HttpCompletionOption.ResponseHeadersRead);
        using var events = new StreamReader(await sse.Content.ReadAsStreamAsync());
        // The subscription is open before any upload, so none of the events below can be missed.
        Assert.Equal(": connected", await events.ReadLineAsync());

        var signed = Sign(Ubl(123));
        Assert.Equal(1, (await UploadAsync(owner, id, signed, "a.xml")).GetProperty("ingested").GetInt32());
        Assert.Equal(1, (await UploadAsync(owner, id, Tamper(signed), "t.xml")).GetProperty("rejected").GetInt32());
        Assert.Equal(1, (await UploadAsync(owner, id, Encoding.UTF8.GetBytes(Ubl(124)), "u.xml")).GetProperty("rejected").GetInt32());
        // A .zip name is refused before ingestion and produces no event, which is why exactly
        // three events are awaited below.
        Assert.Equal("xml_only", (await UploadAsync(owner, id, signed, "a.zip")).GetProperty("error").GetString());

        // Bounds the wait in case the stream stops sending events.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var types = new List<string>();
        // Only "data: " lines count; comment and blank lines are skipped. A closed stream yields
        // null and fails here.
        while (types.Count < 3)
        {
            var line = await events.ReadLineAsync(cts.Token);
            if (line!.StartsWith("data: ")) types.Add(JsonDocument.Parse(line[6..]).RootElement.GetProperty("type").GetString()!);
        }
        Assert.Equal(new[] { "INGEST_OK", "REJECT_INVALID_SIGNATURE", "REJECT_INVALID_UBL" }, types);

        var list = await owner.GetFromJsonAsync<JsonElement>($"/empresas/{id}/archivo");
        // Rejected uploads are not stored, so only the valid file is listed.
        Assert.Equal(1, list.GetProperty("total").GetInt32());
        var doc = list.GetProperty("items")[0];
        Assert.Equal("VALID", doc.GetProperty("signature_status").GetString());
        var docId = doc.GetProperty("id").GetGuid();
        Assert.Equal(docId, (await owner.GetFromJsonAsync<JsonElement>($"/empresas/{id}/archivo/search?q=PROVEEDORA")).GetProperty("items")[0].GetProperty("id").GetGuid());
        Assert.Single((await owner.GetFromJsonAsync<JsonElement>($"/empresas/{id}/archivo/documents")).GetProperty("items").EnumerateArray());
        var detail = await owner.GetFromJsonAsync<JsonElement>($"/empresas/{id}/archivo/{docId}");
        Assert.Contains("SUNAT stand-in test CA", detail.GetProperty("cert_issuer").GetString());
        Assert.Equal(signed, await owner.GetByteArrayAsync($"/empresas/{id}/archivo/{docId}/download"));

        using var zip = new ZipArchive(new MemoryStream(await owner.GetByteArrayAsync($"/empresas/{id}/archivo/export")));
        // The export names each XML after the lowercase hex SHA-256 of its exact bytes.
        var sha = Convert.ToHexString(SHA256.HashData(signed)).ToLowerInvariant();
        using var exported = new MemoryStream();
        await zip.GetEntry($"xmls/{sha}.xml")!.Open().CopyToAsync(exported);
        Assert.Equal(signed, exported.ToArray());
        Assert.Contains(",ok", new StreamReader(zip.GetEntry("manifest.csv")!.Open()).ReadToEnd());
    }

    [Fact]
    public async Task Drop_folder_watcher_ingests_xml_and_zip_from_pending_and_rejects_a_tampered_file()
    {
        var owner = await server.OwnerAsync();
        var id = await PreliquidacionTests.NewEmpresaAsync(owner);
        var inbox = Path.Combine(server.RunDir, "inbox", id.ToString());
        // Files are written in a separate folder and only moved into "pending" once complete, so
        // the watcher never picks up a half-written file.
        var staging = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllBytes(Path.Combine(staging, "b.xml"), Sign(Ubl(201)));
        File.WriteAllBytes(Path.Combine(staging, "t.xml"), Tamper(Sign(Ubl(202))));
        using (var zip = ZipFile.Open(Path.Combine(staging, "c.zip"), ZipArchiveMode.Create))
        using (var entry = zip.CreateEntry("c.xml").Open())
            entry.Write(Sign(Ubl(203)));
        Directory.CreateDirectory(Path.Combine(inbox, "pending"));
        foreach (var f in Directory.GetFiles(staging)) File.Move(f, Path.Combine(inbox, "pending", Path.GetFileName(f)));

        // The watcher takes up new companies on its rescan (every 5 minutes), then picks up what is pending.
        var deadline = DateTime.UtcNow.AddMinutes(6);
        // "processed" holds whole files, so the zip counts once: b.xml and c.zip give 2.
        while (!File.Exists(Path.Combine(inbox, "rejected", "t.xml")) || Directory.GetFiles(Path.Combine(inbox, "processed")).Length < 2)
        {
            // Six minutes covers the five-minute rescan plus a minute for processing.
            Assert.True(DateTime.UtcNow < deadline, "drop folder not processed");
            await Task.Delay(1000);
        }
        var list = await owner.GetFromJsonAsync<JsonElement>($"/empresas/{id}/archivo");
        // Only 201 and 203 must be stored: the tampered 202 goes to "rejected". Ordered because
        // the listing order is not asserted.
        Assert.Equal(new[] { 201, 203 }, list.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("numero").GetInt32()).Order());
    }
}
