using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Garbebex.Desktop.Tests.HeadlessApp))]

namespace Garbebex.Desktop.Tests;

/// <summary>Avalonia's UI thread without a display, for the view models that post to the Dispatcher ([AvaloniaFact]).</summary>
public static class HeadlessApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<Application>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
