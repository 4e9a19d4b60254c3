using Serilog.Events;
using Serilog.Formatting;

namespace Garbebex.Infrastructure.Logging;

/// <summary>
/// Formatter envolvente: delega el render y aplica <see cref="SecretScrubber.Scrub"/>
/// sobre el texto completo (mensaje del evento + valores de propiedades escapados).
/// Cierra la superficie de exposicion (BE-SV-11, BE-BAP-15).
/// </summary>
internal sealed class RedactingTextFormatter : ITextFormatter
{
    private readonly ITextFormatter _inner;

    public RedactingTextFormatter(ITextFormatter inner) => _inner = inner;

    public void Format(LogEvent logEvent, TextWriter output)
    {
        // The whole event is buffered so the scrub can see secrets that span the full rendered
        // text.
        using var buffer = new StringWriter();
        _inner.Format(logEvent, buffer);
        output.Write(SecretScrubber.Scrub(buffer.ToString()));
    }
}
