namespace Garbebex.Auth.Crypto;

/// <summary>Opciones de Argon2id (sección "Argon2").</summary>
public sealed class Argon2Options
{
    /// <summary>
    /// Configuration section that binds this class; every default below is used when a key is
    /// missing.
    /// </summary>
    public const string SectionName = "Argon2";

    /// <summary>Memoria usada durante la derivación, en KB. Default 64 MB.</summary>
    public int MemoryKb { get; set; } = 65_536;

    /// <summary>Número de iteraciones (t). Default 3.</summary>
    public int Iterations { get; set; } = 3;

    /// <summary>Paralelismo (p). Default 4.</summary>
    public int Parallelism { get; set; } = 4;

    /// <summary>Longitud del hash resultante, en bytes. Default 32.</summary>
    public int HashLengthBytes { get; set; } = 32;

    /// <summary>Tamaño del salt aleatorio, en bytes. Default 16.</summary>
    public int SaltLengthBytes { get; set; } = 16;
}
