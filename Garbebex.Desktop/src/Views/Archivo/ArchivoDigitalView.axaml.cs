/*
 * Code-behind for the digital archive view. Each button handler opens an Avalonia storage picker
 * from this control's top-level window and passes the chosen local path to one command of the
 * ArchivoDigitalViewModel held in DataContext. A handler does nothing if DataContext is another
 * type, if there is no top-level window, or if the picker returns no path. Export and download
 * share PickSavePathAsync. Upload uses an open picker limited to *.xml files.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Garbebex.Desktop.ViewModels.Archivo;

namespace Garbebex.Desktop.Views.Archivo;

public partial class ArchivoDigitalView : UserControl
{
    public ArchivoDigitalView()
    {
        InitializeComponent();
    }

    // Los pickers solo eligen la ruta; exportar, descargar y subir los hace el view model.
    private async void OnExportarClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ArchivoDigitalViewModel vm) return;
        // The suggested name holds both range dates, each formatted as eight digits (yyyyMMdd),
        // and ends in .zip.
        var path = await PickSavePathAsync($"archivo-{vm.FechaDesde:yyyyMMdd}-{vm.FechaHasta:yyyyMMdd}.zip", "zip");
        if (path is not null) await vm.ExportarCommand.ExecuteAsync(path);
    }

    private async void OnDescargarClicked(object? sender, RoutedEventArgs e)
    {
        // The property pattern also requires a selected item. With nothing selected, the click
        // does nothing.
        if (DataContext is not ArchivoDigitalViewModel { ItemSeleccionado: { } item } vm) return;
        var path = await PickSavePathAsync($"{item.RucEmisor}-{item.SerieNumero}.xml", "xml");
        if (path is not null) await vm.DescargarSeleccionadoCommand.ExecuteAsync(path);
    }

    private async void OnSubirClicked(object? sender, RoutedEventArgs e)
    {
        if (DataContext is not ArchivoDigitalViewModel vm || TopLevel.GetTopLevel(this) is not { } top) return;
        var files = await top.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Subir XML",
            FileTypeFilter = [new FilePickerFileType("XML") { Patterns = ["*.xml"] }],
        });
        // Only the first picked file is used. TryGetLocalPath gives null for storage that has no
        // local path, and then nothing is uploaded.
        var path = files.Count > 0 ? files[0].TryGetLocalPath() : null;
        if (path is not null) await vm.SubirXmlManualCommand.ExecuteAsync(path);
    }

    private async Task<string?> PickSavePathAsync(string suggestedName, string extension)
    {
        if (TopLevel.GetTopLevel(this) is not { } top) return null;
        var file = await top.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            SuggestedFileName = suggestedName,
            DefaultExtension = extension,
        });
        // A dismissed dialog gives a null file, which the callers treat as nothing to do.
        return file?.TryGetLocalPath();
    }
}
