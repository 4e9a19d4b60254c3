/*
 * Builds the desktop app's objects at startup and picks the first window. Two environment
 * variables set the server address and poll interval, with fallbacks. They feed a short-timeout
 * HTTP client for health checks and a long-timeout one for API calls, both aimed at the same
 * server. A resolver then decides, with a blocking call, whether a setup wizard must run first. If
 * it must, the wizard window opens and its finish callback later opens the dashboard, starts
 * polling and closes the wizard; otherwise the dashboard opens at once.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Garbebex.Desktop.Services;
using Garbebex.Desktop.ViewModels;
using Garbebex.Desktop.ViewModels.Wizard;
using Garbebex.Desktop.Views;
using Garbebex.Desktop.Views.Wizard;

namespace Garbebex.Desktop;

public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // When the variable is unset this falls back to localhost port 5000; a malformed value
            // makes the Uri constructor below throw.
            string serverUrl = Environment.GetEnvironmentVariable("GARBEBEX_SERVER_URL") ?? "http://localhost:5000";
            // Missing, non-numeric, zero or negative values all fall back to 2000 ms; for example
            // "0" or "abc" gives 2000, while "750" gives 750.
            int pollIntervalMs = int.TryParse(
                Environment.GetEnvironmentVariable("GARBEBEX_HEALTH_POLL_INTERVAL_MS"),
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out int parsed) && parsed > 0
                ? parsed
                : 2000;

            var httpClient = new HttpClient
            {
                BaseAddress = new Uri(serverUrl),
                Timeout = TimeSpan.FromSeconds(5)
            };

            var healthClient = new ServerHealthClient(httpClient, TimeProvider.System);
            var diagnostics = new DiagnosticsService();

            // A single view model instance goes to the poller, the status endpoint and whichever
            // dashboard window opens.
            var viewModel = new MainWindowViewModel
            {
                InstalledVersion = diagnostics.InstalledVersion
            };

            var poller = new HealthPoller(
                healthClient,
                viewModel,
                TimeSpan.FromMilliseconds(pollIntervalMs),
                diagnostics);

            // Started before the platform check and the wizard, so it is already running while the
            // wizard shows.
            var statusEndpoint = new DesktopStatusEndpoint(viewModel);
            statusEndpoint.Start();

            // El cliente de la API usa un timeout holgado; el del poller se queda con 5s.
            var apiClient = new HttpClient
            {
                BaseAddress = new Uri(serverUrl),
                Timeout = TimeSpan.FromSeconds(90)
            };
            // The session store needs Windows DPAPI; elsewhere this exception reaches the catch in
            // Main, which logs it and returns 1.
            if (!OperatingSystem.IsWindows())
            {
                throw new PlatformNotSupportedException("Garbebex.Desktop solo soporta Windows en el piloto (SessionStore DPAPI).");
            }

            // The same store goes to the API client, the resolver and the wizard, so all of them
            // share one session.
            var sessionStore = new WindowsDpapiSessionStore();
            var production = new GarbebexApiClient(apiClient, sessionStore);
            var resolver = new WizardStepResolver(production, sessionStore);
            // Blocks until a step is resolved; WizardStep.None means setup is done and the
            // dashboard opens directly.
            var step = resolver.ResolveAsync().GetAwaiter().GetResult();
            if (step != WizardStep.None)
            {
                // Posting to the UI dispatcher keeps window creation and closing on the UI thread,
                // whatever thread invokes the callback.
                var wizardVm = new WizardHostViewModel(production, sessionStore, step, onWizardFinished: () =>
                {
                    Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                    {
                        // Abre el Dashboard como ventana principal y cierra la ventana del wizard.
                        var dashboard = new MainWindow { DataContext = viewModel };
                        dashboard.Closing += (_, _) =>
                        {
                            poller.Stop();
                            statusEndpoint.Dispose();
                        };

                        // The dashboard becomes the main window before any wizard window is
                        // closed.
                        desktop.MainWindow = dashboard;
                        dashboard.Show();
                        // Polling starts only here on this path, so the poller stays idle while
                        // the wizard is shown.
                        poller.Start();

                        if (Avalonia.Application.Current?.ApplicationLifetime
                            is IClassicDesktopStyleApplicationLifetime life)
                        {
                            // Windows are matched by content type, so every window hosting a
                            // wizard view closes; ToList copies the matches before closing changes
                            // the live collection.
                            life.Windows.OfType<Window>()
                                .Where(w => w.Content is WizardHostView)
                                .ToList()
                                .ForEach(w => w.Close());
                        }
                    });
                });
                var wizardWindow = new Window
                {
                    Title = "Garbebex — Configuración inicial",
                    Width = 720,
                    Height = 720,
                    MinWidth = 560,
                    MinHeight = 520,
                    CanResize = true,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen,
                    Background = Avalonia.Media.Brushes.Black,
                    Content = new WizardHostView { DataContext = wizardVm }
                };
                // Not shown here, because the desktop lifetime shows MainWindow once it starts.
                desktop.MainWindow = wizardWindow;
            }
            else
            {
                var mainWindow = new MainWindow { DataContext = viewModel };
                mainWindow.Closing += (_, _) =>
                {
                    poller.Stop();
                    statusEndpoint.Dispose();
                };
                desktop.MainWindow = mainWindow;
                // The lifetime shows this window itself, so only the poller needs starting.
                poller.Start();
            }
        }

        base.OnFrameworkInitializationCompleted();
    }
}
