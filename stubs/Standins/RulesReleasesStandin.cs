// Stand-in for the rules releases server (GARBEBEX_RELEASES_BASE_URL = {base}/releases) read by 002 Rules/RulesUpdateClient
// and the server's RulesWatcherHostedService: GET api/rules/manifest and the zip the manifest names. It publishes the
// rules set in the folder Standins:RulesDir, signing the canonical manifest (RulesManifestCanonicalizer) with the Ed25519
// key in Standins:ReleasesKey (default stubs/releases/releases-signing.key, whose public half Ed25519SignatureVerifier
// embeds). A release is signed once per rules_version; the zip is rebuilt from the folder on each download, so a file
// changed after publication no longer matches the signed hash.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garbebex.Infrastructure.Rules;
using NSec.Cryptography;

namespace Garbebex.Stubs.Standins;

internal static class RulesReleasesStandin
{
    private static readonly Lock Gate = new();
    private static (string Version, string Json)? _published;

    public static void MapRulesReleases(this WebApplication app)
    {
        var rulesDir = app.Configuration["Standins:RulesDir"];
        var keyPath = app.Configuration["Standins:ReleasesKey"] ?? Path.Combine(AppContext.BaseDirectory, "releases-signing.key");

        app.MapGet("/releases/api/rules/manifest", (HttpRequest request) =>
        {
            if (ReadFolderManifest(rulesDir) is not { } folder)
                return Results.Json(new { error = "no_release", rulesDir }, statusCode: 404);
            var version = folder["rules_version"]!.GetValue<string>();
            lock (Gate)
            {
                if (_published?.Version != version)
                {
                    var url = $"{request.Scheme}://{request.Host}/releases/rules/{Uri.EscapeDataString(version)}.zip";
                    _published = (version, Publish(folder, version, Zip(rulesDir!), url, keyPath));
                }
                return Results.Text(_published.Value.Json, "application/json");
            }
        });

        app.MapGet("/releases/rules/{version}.zip", (string version) =>
            ReadFolderManifest(rulesDir)?["rules_version"]?.GetValue<string>() == version
                ? Results.Bytes(Zip(rulesDir!), "application/zip")
                : Results.NotFound(new { error = "unknown_version", version }));
    }

    private static JsonNode? ReadFolderManifest(string? dir)
    {
        var path = string.IsNullOrWhiteSpace(dir) ? null : Path.Combine(dir, "manifest.json");
        return path is not null && File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null;
    }

    private static string Publish(JsonNode folder, string version, byte[] zip, string url, string keyPath)
    {
        var manifest = new JsonObject
        {
            ["schema_version"] = folder["schema_version"]?.GetValue<int>() ?? 1,
            ["rules"] = new JsonObject
            {
                ["version"] = version,
                ["released_at"] = folder["generated_at"]?.ToString() ?? DateTimeOffset.UtcNow.ToString("O"),
                ["changelog"] = folder["changelog"]?.ToString(),
                ["url"] = url,
                ["sha256"] = Convert.ToHexString(SHA256.HashData(zip)).ToLowerInvariant(),
                ["size_kb"] = (zip.Length + 1023) / 1024,
            },
        };
        using var key = Key.Import(SignatureAlgorithm.Ed25519, File.ReadAllBytes(keyPath), KeyBlobFormat.PkixPrivateKeyText);
        var canonical = RulesManifestCanonicalizer.CanonicalizeToBytes(manifest.ToJsonString());
        manifest["signature"] = Convert.ToBase64String(SignatureAlgorithm.Ed25519.Sign(key, canonical));
        return manifest.ToJsonString();
    }

    // Entries carry the files' own timestamps, so the same folder always zips to the same bytes.
    private static byte[] Zip(string dir)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
        {
            foreach (var file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal))
            {
                var entry = archive.CreateEntry(Path.GetRelativePath(dir, file).Replace('\\', '/'), CompressionLevel.Optimal);
                entry.LastWriteTime = File.GetLastWriteTime(file);
                using var target = entry.Open();
                using var source = File.OpenRead(file);
                source.CopyTo(target);
            }
        }
        return buffer.ToArray();
    }
}
