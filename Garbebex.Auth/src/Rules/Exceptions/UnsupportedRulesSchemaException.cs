namespace Garbebex.Auth.Rules.Exceptions;

/// <summary><c>schema_version</c> del manifest mayor que el que este servidor sabe leer.</summary>
public sealed class UnsupportedRulesSchemaException : Exception
{
    public UnsupportedRulesSchemaException(int schemaVersion, int maxSupported)
        : base($"schema_version {schemaVersion} no soportado (máximo {maxSupported})") { }
}
