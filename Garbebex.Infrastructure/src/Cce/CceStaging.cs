namespace Garbebex.Infrastructure.Cce;

using Microsoft.Extensions.Configuration;

/// <summary>
/// Resolver de directorios de staging CCE:
/// <c>&lt;root&gt;/&lt;empresaGuid&gt;/&lt;jobGuid&gt;/</c>.
///
/// <para>Config <c>Garbebex:Cce:StagingRoot</c> &gt; env <c>GARBEBEX_CCE_STAGING_ROOT</c> &gt; default
/// <c>%ProgramData%\Garbebex\cce-staging</c>.</para>
/// </summary>
public static class CceStaging
{
    /// <summary>
    /// Resuelve el directorio raíz para XMLs CCE staged.
    /// </summary>
    public static string ResolveRoot(IConfiguration cfg)
    {
        // Precedence is config, then environment variable, then the common application data
        // folder; an empty value at any level falls through to the next.
        var fromCfg = cfg["Garbebex:Cce:StagingRoot"];
        if (!string.IsNullOrEmpty(fromCfg)) return fromCfg;

        var fromEnv = Environment.GetEnvironmentVariable("GARBEBEX_CCE_STAGING_ROOT");
        if (!string.IsNullOrEmpty(fromEnv)) return fromEnv;

        // On Windows this is typically under ProgramData, so all users of the machine share one
        // root.
        return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Garbebex", "cce-staging");
    }

    /// <summary>
    /// Compone <c>root/empresaId/jobId</c> sin crear el directorio.
    /// </summary>
    public static string JobDir(string root, Guid empresaId, Guid jobId)
        => Path.Combine(root, empresaId.ToString(), jobId.ToString());
}
