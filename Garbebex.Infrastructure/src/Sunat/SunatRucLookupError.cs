namespace Garbebex.Infrastructure.Sunat;

/// <summary>Códigos de clasificación aplicables a un error del lookup SUNAT.</summary>
public enum SunatRucLookupError
{
    /// <summary>Sin error (la respuesta es válida).</summary>
    None,

    /// <summary>400 — spec §4.2(a) formato/checksum del RUC inválido.</summary>
    InvalidRuc,

    /// <summary>404 — spec §4.2(c) búsqueda sin resultado o no HABIDO.</summary>
    NotFound,

    /// <summary>429 — spec §4.2(b) / §6-13 captcha bloqueado tras N intentos.</summary>
    CaptchaRequired,

    /// <summary>502 — spec §4.2(d) / §6-12 HTML scraping falla por portal cambiado.</summary>
    PortalChanged,

    /// <summary>502 — SUNAT no disponible (red / 5xx / connect timeout).</summary>
    SunatUnavailable,

    /// <summary>502 — total timeout SUNAT excedido.</summary>
    Timeout,
}
