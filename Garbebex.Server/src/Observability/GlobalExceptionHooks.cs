using Garbebex.Infrastructure.Observability;

namespace Garbebex.Server.Observability;

/// <summary>
/// Captura excepciones sin HTTP context (hilos de background, tasks no observadas): las loguea y
/// las registra en <see cref="IErrorEventStore"/>.
/// </summary>
public static class GlobalExceptionHooks
{
    public static void Install(IServiceProvider services, ILogger logger)
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            var ex = e.ExceptionObject as Exception;
            logger.LogCritical(ex, "unhandled_exception terminating={Terminating}", e.IsTerminating);
            Record(services, logger, ErrorEventLevel.Fatal, "AppDomain.UnhandledException", ex, e.ExceptionObject);
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            logger.LogError(e.Exception, "unobserved_task_exception");
            Record(services, logger, ErrorEventLevel.Error, "TaskScheduler.UnobservedTaskException", e.Exception, e.Exception);
        };
    }

    private static void Record(IServiceProvider services, ILogger logger, ErrorEventLevel level, string source, Exception? ex, object raw)
    {
        try
        {
            using var scope = services.CreateScope();
            scope.ServiceProvider.GetRequiredService<IErrorEventStore>()
                .RecordAsync(new ErrorEventInput(level, source, ex?.Message ?? raw?.ToString() ?? "unknown",
                    ex?.GetType().FullName, ex?.ToString()), CancellationToken.None)
                .GetAwaiter().GetResult();
        }
        catch (Exception recordEx)
        {
            logger.LogWarning(recordEx, "error_event_record_failed source={Source}", source);
        }
    }
}
