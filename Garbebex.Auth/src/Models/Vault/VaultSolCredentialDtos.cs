/*
 * Holds the records for storing an empresa's SOL credential, plus a converter that reads the
 * secret normally but writes only a fixed placeholder, so serialized requests never expose
 * ClaveSol.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Garbebex.Auth.Models.Vault;

public sealed record StoreSolCredentialRequest(
    string UsuarioSol,
    [property: JsonConverter(typeof(RedactedSecretConverter))]
    string ClaveSol);

public sealed record StoreSolCredentialResponse(Guid EmpresaId, DateTimeOffset StoredAt);

public sealed record VaultDiagTestUseRequest(Guid EmpresaId);

public sealed class RedactedSecretConverter : JsonConverter<string>
{
    private const string Redacted = "[REDACTED]";

    public override string Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options) =>
        reader.GetString()!;

    /// <summary>
    /// The incoming value is ignored, so serializing then deserializing yields the placeholder
    /// rather than the secret.
    /// </summary>
    public override void Write(
        Utf8JsonWriter writer,
        string value,
        JsonSerializerOptions options) =>
        writer.WriteStringValue(Redacted);
}
