using Microsoft.Extensions.Hosting;
using static Garbebex.Infrastructure.DependencyInjection;

namespace Garbebex.Infrastructure.Rules;

/// <summary>
/// Carga las reglas del directorio configurado al arrancar el host.
/// </summary>
public sealed class RulesEngineInitializer : IHostedService
{
    private readonly RulesEngineService _engine;
    private readonly RulesDirectory _directory;

    public RulesEngineInitializer(RulesEngineService engine, RulesDirectory directory)
    {
        _engine = engine;
        _directory = directory;
    }

    /// <summary>
    /// The host awaits this during start-up, so a failing rules load aborts start-up.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken) =>
        _engine.LoadInitialAsync(_directory.Path, cancellationToken);

    /// <summary>
    /// Nothing is held, so there is nothing to release on stop.
    /// </summary>
    public Task StopAsync(CancellationToken cancellationToken) => Task.CompletedTask;
}
