namespace Garbebex.Desktop.Services;

/// <summary>
/// Agrega excepciones no atrapadas a %LOCALAPPDATA%\Garbebex\logs\desktop.log. Nunca lanza: se
/// llama desde el catch final de Main.
/// </summary>
public static class CrashLog
{
    public static void Write(Exception exception)
    {
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Garbebex", "logs");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "desktop.log"), $"{DateTimeOffset.Now:O} {exception}{Environment.NewLine}");
        }
        catch
        {
            // Sin log posible no queda a dónde reportar; la app ya está saliendo.
        }
    }
}
