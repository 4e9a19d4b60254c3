using System;
using System.Net.Http;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Garbebex.Desktop.Services;
using Garbebex.Desktop.Services.Archivo;
using Garbebex.Desktop.Services.Preliquidacion;
using Garbebex.Desktop.ViewModels;
using Garbebex.Desktop.ViewModels.Archivo;
using Garbebex.Desktop.ViewModels.Preliquidacion;
using Garbebex.Desktop.ViewModels.Wizard;
using Garbebex.Desktop.Views.Archivo;
using Garbebex.Desktop.Views.Preliquidacion;
using Garbebex.Desktop.Views.Wizard;

namespace Garbebex.Desktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The constructor subscribes to KeyDown, so the Ctrl+D and Ctrl+L shortcuts work while this
    /// window has focus, without any button being focused.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        KeyDown += OnGlobalKeyDown;
    }

    // Hotkeys globales por modal.
    private void OnGlobalKeyDown(object? sender, KeyEventArgs e)
    {
        // Ctrl+D abre Archivo digital (XML).
        if (e.Key == Key.D && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            // This calls the async void handler directly, so the dialog opens without being
            // awaited here. Setting Handled stops the key from reaching other handlers.
            OnArchivoClicked(this, new RoutedEventArgs());
            e.Handled = true;
            // The early return keeps a single key press from ever opening two dialogs.
            return;
        }
        // Ctrl+L abre Pre-liquidación IGV/Renta.
        if (e.Key == Key.L && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            OnPreliquidacionClicked(this, new RoutedEventArgs());
            e.Handled = true;
        }
    }

    // Abre la modal de pre-liquidación IGV/Renta del Desktop.
    private async void OnPreliquidacionClicked(object? sender, RoutedEventArgs e)
    {
        // The variable is read on every click, so a changed GARBEBEX_SERVER_URL takes effect the next
        // time a dialog opens. When it is unset, the local server on port 5000 is used.
        var serverUrl = Environment.GetEnvironmentVariable("GARBEBEX_SERVER_URL")
            ?? "http://localhost:5000";
        var http = new HttpClient
        {
            BaseAddress = new Uri(serverUrl),
            Timeout = TimeSpan.FromSeconds(60),
        };
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "STORY-0083 pre-liquidación solo soporta Windows en el piloto.");
        }
        ISessionStore sessionStore = new WindowsDpapiSessionStore();
        // Both API clients share one HttpClient and one session store. The HttpClient may only be
        // disposed once the window that uses them is closed.
        var apiClient = new GarbebexApiClient(http, sessionStore);
        var client = new PreliquidacionApiClient(http, sessionStore);
        var toast = new ToastService();
        var vm = new PreliquidacionViewModel(client, apiClient, toast);
        var win = new Window
        {
            Title = "Garbebex — Pre-liquidación IGV/Renta",
            Width = 1100,
            Height = 740,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brushes.Black,
            Content = new Panel { Children = { new PreliquidacionView { DataContext = vm }, new ToastHostView { DataContext = toast } } },
        };
        // Disposal is tied to Closed because the dialog's clients keep using this HttpClient until
        // the window goes away.
        win.Closed += (_, _) => http.Dispose();
        // The load is started before ShowDialog because the await below only finishes when the
        // dialog closes. The combo fills in whenever the response arrives.
        _ = vm.LoadEmpresasCommand.ExecuteAsync(null);
        await win.ShowDialog(this);
    }

    // Abre la modal de vinculación de celular (Step5BindMobileView).
    private async void OnVincularClicked(object? sender, RoutedEventArgs e)
    {
        var serverUrl = Environment.GetEnvironmentVariable("GARBEBEX_SERVER_URL")
            ?? "http://localhost:5000";
        var http = new HttpClient
        {
            BaseAddress = new Uri(serverUrl),
            Timeout = TimeSpan.FromSeconds(30),
        };
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "STORY-0076 vinculación solo soporta Windows en el piloto.");
        }
        ISessionStore sessionStore = new WindowsDpapiSessionStore();
        var apiClient = new GarbebexApiClient(http, sessionStore);
        // win is declared before the view model so the close callback can capture it. If the
        // callback runs before the assignment below, win?.Close() does nothing.
        Window? win = null;
        var vm = new Step5BindMobileViewModel(
            apiClient,
            () => win?.Close());
        win = new Window
        {
            Title = "Garbebex — Vincular celular",
            Width = 460,
            Height = 660,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brushes.Black,
            Content = new Step5BindMobileView { DataContext = vm },
        };
        win.Closed += (_, _) =>
        {
            vm.Dispose();
            http.Dispose();
        };
        await win.ShowDialog(this);
    }

    // Abre EmpresaAddView como modal del MainWindow usando HttpClient
    // apuntando a Garbebex.Server (GARBEBEX_SERVER_URL o http://localhost:5000).
    private void OnAddEmpresaClicked(object? sender, RoutedEventArgs e)
    {
        var serverUrl = Environment.GetEnvironmentVariable("GARBEBEX_SERVER_URL")
            ?? "http://localhost:5000";
        var http = new HttpClient
        {
            BaseAddress = new Uri(serverUrl),
            Timeout = TimeSpan.FromSeconds(30),
        };
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "STORY-0061 SessionStore solo soporta Windows en el piloto.");
        }
        ISessionStore sessionStore = new WindowsDpapiSessionStore();
        var apiClient = new GarbebexApiClient(http, sessionStore);
        Window? win = null;
        // The view model calls this callback once the company is created; empresaId is not used
        // here.
        var vm = new EmpresaAddViewModel(apiClient, onEmpresaCreated: empresaId =>
        {
            // Cierre limpio: la ventana se cierra cuando el envelope dice éxito.
            win?.Close();
        });
        win = new Window
        {
            Title = "Garbebex — Agregar empresa",
            Width = 580,
            Height = 600,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brushes.Black,
            Content = new EmpresaAddView { DataContext = vm },
        };
        win.Closed += (_, _) => http.Dispose();
        win.ShowDialog(this);
    }

    // Abre BandejaSireView como modal del MainWindow con dos
    // HttpClient (envelope CRUD + SSE keep-alive infinito) y un SireEventStreamClient
    // sobre el SessionStore Windows DPAPI (Decision 8).
    private async void OnBandejaClicked(object? sender, RoutedEventArgs e)
    {
        var serverUrl = Environment.GetEnvironmentVariable("GARBEBEX_SERVER_URL")
            ?? "http://localhost:5000";
        var http = new HttpClient
        {
            BaseAddress = new Uri(serverUrl),
            Timeout = TimeSpan.FromSeconds(30),
        };
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "STORY-0063 solo soporta Windows en el piloto.");
        }
        ISessionStore sessionStore = new WindowsDpapiSessionStore();
        // The regular clients use a 30-second timeout. The event stream needs a separate client
        // with no timeout, or the long-lived connection would be cut.
        var apiClient = new GarbebexApiClient(http, sessionStore);
        // SSE NO comparte Timeout 30s del envelope: el stream debe vivir hasta Cancel.
        var sseHttp = new HttpClient
        {
            BaseAddress = new Uri(serverUrl),
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        var sseClient = new SireEventStreamClient(sseHttp, sessionStore);
        var vm = new BandejaSireViewModel(apiClient, sseClient);
        var win = new Window
        {
            Title = "Garbebex — Bandeja SIRE",
            Width = 1024,
            Height = 720,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brushes.Black,
            Content = new BandejaSireView { DataContext = vm },
        };
        // The view model is disposed before the HttpClients, so it can stop its event stream while
        // the SSE client still exists.
        win.Closed += (_, _) =>
        {
            vm.Dispose();
            http.Dispose();
            sseHttp.Dispose();
        };
        // LoadEmpresasCommand.ExecuteAsync no se awaitea: queremos abrir la
        // ventana modal lo antes posible y dejar la carga del combo en
        // background. El binding se llena cuando llegue la respuesta.
        _ = vm.LoadEmpresasCommand.ExecuteAsync(null);
        await win.ShowDialog(this);
    }

    // Abre ArchivoDigitalView como modal con dos
    // HttpClient (envelope CRUD + SSE keep-alive infinito) y un
    // ArchivoSseClient sobre el SessionStore Windows DPAPI.
    private async void OnArchivoClicked(object? sender, RoutedEventArgs e)
    {
        var serverUrl = Environment.GetEnvironmentVariable("GARBEBEX_SERVER_URL")
            ?? "http://localhost:5000";
        // The archive client gets a 120-second timeout, longer than the 30 or 60 seconds used by
        // the other dialogs.
        var http = new HttpClient
        {
            BaseAddress = new Uri(serverUrl),
            Timeout = TimeSpan.FromSeconds(120),
        };
        var sseHttp = new HttpClient
        {
            BaseAddress = new Uri(serverUrl),
            Timeout = System.Threading.Timeout.InfiniteTimeSpan,
        };
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException(
                "STORY-0073 archivo digital solo soporta Windows en el piloto.");
        }
        ISessionStore sessionStore = new WindowsDpapiSessionStore();
        var apiClient = new GarbebexApiClient(http, sessionStore);
        // ArchivoApiClient and GarbebexApiClient share this HttpClient. The SSE client has its own
        // HttpClient with no timeout.
        var archivoApi = new ArchivoApiClient(http, sessionStore);
        var sse = new ArchivoSseClient(sseHttp, sessionStore);
        var toast = new ToastService();
        var vm = new ArchivoDigitalViewModel(archivoApi, apiClient, toast, sse);
        var win = new Window
        {
            Title = "Garbebex — Archivo digital",
            Width = 1280,
            Height = 800,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = Avalonia.Media.Brushes.Black,
            Content = new Panel { Children = { new ArchivoDigitalView { DataContext = vm }, new ToastHostView { DataContext = toast } } },
        };
        // Same order as the inbox dialog: the view model first, then both HttpClients.
        win.Closed += (_, _) =>
        {
            vm.Dispose();
            http.Dispose();
            sseHttp.Dispose();
        };
        // Carga no se awaitea — la ventana se abre de inmediato y los combos se
        // llenan cuando llega la respuesta.
        _ = vm.CargarEmpresasCommand.ExecuteAsync(null);
        await win.ShowDialog(this);
    }
}
