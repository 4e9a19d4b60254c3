/*
 * Defines the fixed set of operation names that may request a SOL password from the vault and
 * checks names against it. IsValid does an exact, case-sensitive ordinal lookup in the private
 * set, and All exposes that same set read-only.
 */
namespace Garbebex.Auth.Vault;

/// <summary>
/// Operaciones canónicas que requieren una password SOL del vault.
/// Allowlist explícita: <see cref="IsValid"/> valida contra <see cref="All"/>.
/// </summary>
public static class SolOperation
{
    public const string DOWNLOAD_RCE = "DOWNLOAD_RCE";
    public const string DOWNLOAD_RVIE = "DOWNLOAD_RVIE";
    public const string QUERY_SIRE = "QUERY_SIRE";
    public const string UPLOAD_PLE = "UPLOAD_PLE";
    public const string VALIDATE_RUC = "VALIDATE_RUC";
    public const string CONSULTA_VENTAS = "CONSULTA_VENTAS";
    public const string CONSULTA_COMPRAS = "CONSULTA_COMPRAS";
    public const string BOOTSTRAP_CLIENTE_API = "BOOTSTRAP_CLIENTE_API";
    public const string SCRAPE_BUZON_SOL = "SCRAPE_BUZON_SOL";
    public const string SCRAPE_SUNAFIL = "SCRAPE_SUNAFIL";
    public const string LOGIN_CCE = "LOGIN_CCE";

    /// <summary>
    /// A constant declared above but not added here is rejected by IsValid and absent from All.
    /// </summary>
    private static readonly HashSet<string> _all = new(StringComparer.Ordinal)
    {
        DOWNLOAD_RCE,
        DOWNLOAD_RVIE,
        QUERY_SIRE,
        UPLOAD_PLE,
        VALIDATE_RUC,
        CONSULTA_VENTAS,
        CONSULTA_COMPRAS,
        BOOTSTRAP_CLIENTE_API,
        SCRAPE_BUZON_SOL,
        SCRAPE_SUNAFIL,
        LOGIN_CCE,
    };

    public static bool IsValid(string operationName)
        => _all.Contains(operationName);

    public static IReadOnlyCollection<string> All => _all;
}
