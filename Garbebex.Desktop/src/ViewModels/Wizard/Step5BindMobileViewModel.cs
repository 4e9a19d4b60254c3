using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Garbebex.Desktop.Services;
using QRCoder;

namespace Garbebex.Desktop.ViewModels.Wizard;

/// <summary>
/// Step 5 — Bind mobile.
///
/// Shows a QR with the desktop bind token; the user scans it with the Garbebex
/// mobile app. The ViewModel polls Health until
/// <c>auth.2fa.devices_registered</c> goes above its baseline, which signals
/// that the mobile bind completed server-side, then sets
/// <see cref="VinculadoDetectado"/> and completes the step.
/// </summary>
public sealed partial class Step5BindMobileViewModel : ObservableObject, IDisposable
{
    private readonly IGarbebexApiClient _api;
    private readonly Action? _onStepCompleted;
    private readonly CancellationTokenSource _pollCts = new();
    private bool _completed;

    [ObservableProperty] private bool _isLoading = true;
    [ObservableProperty] private Bitmap? _qrImage;
    [ObservableProperty] private string _serverUrl = string.Empty;

    [NotifyPropertyChangedFor(nameof(HasError))]
    [ObservableProperty] private string? _errorMessage;

    [ObservableProperty] private bool _vinculadoDetectado;

    public bool HasError => !string.IsNullOrEmpty(ErrorMessage);

    /// <summary>Polling cadence — exposed for tests.</summary>
    internal TimeSpan PollInterval { get; }

    /// <summary>Delay between detection and auto-advance — exposed for tests.</summary>
    internal TimeSpan ConfirmDelay { get; }

    /// <summary>
    /// Starts loading the QR and polling immediately; both tasks are fire-and-forget and report
    /// only through properties.
    /// </summary>
    public Step5BindMobileViewModel(
        IGarbebexApiClient api,
        Action? onStepCompleted = null,
        TimeSpan? pollInterval = null,
        TimeSpan? confirmDelay = null)
    {
        _api = api ?? throw new ArgumentNullException(nameof(api));
        _onStepCompleted = onStepCompleted;
        PollInterval = pollInterval ?? TimeSpan.FromSeconds(3);
        ConfirmDelay = confirmDelay ?? TimeSpan.FromMilliseconds(1200);

        _ = LoadQrAsync();
        _ = PollVinculacionAsync();
    }

    private async Task PollVinculacionAsync()
    {
        // Capture the baseline count on the first successful health snapshot
        // so a device that was already paired before the wizard ran
        // doesn't trigger an instant skip.
        int? baseline = null;

        try
        {
            while (!_completed && !_pollCts.IsCancellationRequested)
            {
                // Non-Ok outcomes are skipped silently and retried on the next interval.
                var health = await _api.GetHealthAsync(_pollCts.Token).ConfigureAwait(true);
                if (health.Outcome == GarbebexApiOutcome.Ok)
                {
                    var count = health.Value?.Auth?.TwoFactor?.DevicesRegistered;
                    if (count is int current)
                    {
                        // The first count seen becomes the baseline; only a later, larger count
                        // means a new device.
                        baseline ??= current;
                        if (current > baseline.Value)
                        {
                            // Set before the delay so the view can show the detection before the
                            // step advances.
                            VinculadoDetectado = true;
                            // Cancelling during this confirm delay lands in the catch and skips
                            // SkipForNow.
                            await Task.Delay(ConfirmDelay, _pollCts.Token).ConfigureAwait(true);
                            SkipForNow();
                            return;
                        }
                    }
                }

                await Task.Delay(PollInterval, _pollCts.Token).ConfigureAwait(true);
            }
        }
        catch (OperationCanceledException)
        {
            // ignore
        }
    }

    /// <summary>
    /// Fetches a new QR payload and renders it.
    /// </summary>
    [RelayCommand]
    private async Task RegenerarAsync()
    {
        await LoadQrAsync().ConfigureAwait(true);
    }

    private async Task LoadQrAsync()
    {
        IsLoading = true;
        ErrorMessage = null;

        try
        {
            // Not tied to the poll token, so a load still runs after the step completes or is
            // disposed.
            var result = await _api
                .GetMobileBindQrAsync(CancellationToken.None)
                .ConfigureAwait(true);

            if (result.Outcome != GarbebexApiOutcome.Ok || result.Value is null)
            {
                ErrorMessage = MapError(result.Outcome);
                QrImage = null;
                return;
            }

            ServerUrl = result.Value.ServerUrl;
            var payload = BuildQrPayload(result.Value.ServerUrl, result.Value.Token);
            var pngBytes = RenderQrPng(payload);

            using var stream = new MemoryStream(pngBytes);
            // The bitmap is decoded from the stream here, so disposing the stream afterwards
            // leaves the image usable.
            QrImage = new Bitmap(stream);
        }
        catch (Exception ex)
        {
            // Any exception, including from rendering or decoding, becomes a visible message and
            // clears the image.
            ErrorMessage = $"No se pudo generar el QR: {ex.Message}";
            QrImage = null;
        }
        finally
        {
            IsLoading = false;
        }
    }

    private static string MapError(GarbebexApiOutcome outcome) => outcome switch
    {
        GarbebexApiOutcome.Unauthorized => "La sesión venció. Reabrí Garbebex e ingresá de nuevo.",
        GarbebexApiOutcome.NetworkError => "No se pudo contactar al servidor de Garbebex.",
        _ => "No se pudo generar el código de vinculación. Reintentá.",
    };

    /// <summary>
    /// Builds the JSON payload that goes inside the QR.
    /// Exposed as <c>internal</c> for testing.
    /// </summary>
    internal static string BuildQrPayload(string serverUrl, string token)
    {
        // Property names become the JSON keys, giving {"server_url":...,"token":...}.
        var payload = new { server_url = serverUrl, token };
        return JsonSerializer.Serialize(payload);
    }

    /// <summary>
    /// Renders <paramref name="payload"/> as a PNG byte array (ECC level M,
    /// 8 px per module). Exposed as <c>internal</c> for testing.
    /// </summary>
    internal static byte[] RenderQrPng(string payload)
    {
        using var generator = new QRCodeGenerator();
        using var data = generator.CreateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        var qrCode = new PngByteQRCode(data);
        return qrCode.GetGraphic(8);
    }

    /// <summary>
    /// Marks the step as complete and notifies the host so it can offer the next step.
    /// </summary>
    [RelayCommand]
    private void SkipForNow()
    {
        if (_completed)
        {
            return;
        }

        // Set before cancelling so the poll loop's condition also sees completion.
        _completed = true;
        try
        {
            // Dispose may already have disposed the source; only that case is tolerated.
            _pollCts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // ignore
        }

        _onStepCompleted?.Invoke();
    }

    /// <inheritdoc/>
    public void Dispose()
    {
        _pollCts.Cancel();
        _pollCts.Dispose();
    }
}
