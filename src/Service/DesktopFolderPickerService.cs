using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Platform.Storage;

namespace Spine.Service;

/// <summary>
/// Opens the system folder dialog of the main window; null when there is no window or the user
/// cancels.
/// </summary>
public class DesktopFolderPickerService : IFolderPickerService
{
    public async Task<string?> PickFolderAsync(string title, string? startPath = null)
    {
        if (Application.Current?.ApplicationLifetime is not IClassicDesktopStyleApplicationLifetime { MainWindow: { } window })
            return null;

        var storage = window.StorageProvider;
        var folders = await storage.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title,
            SuggestedStartLocation = string.IsNullOrWhiteSpace(startPath) ? null : await storage.TryGetFolderFromPathAsync(startPath),
        });

        return folders.Count > 0 ? folders[0].TryGetLocalPath() : null;
    }
}
