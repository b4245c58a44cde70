/*
 * Feeds the console's log list. Each entry the log manager raises is posted to the UI thread and
 * appended, and the oldest entries are dropped beyond 1000. The minimum level is read from and
 * written to the log manager, so the setting lives there.
 */
using System.Collections.ObjectModel;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Spine.Common.Enums;
using Spine.MVVM.Model.Diagnostics;
using Spine.Service;
using Spine.Service.Diagnostics;

namespace Spine.MVVM.ViewModel;

/// <summary>
/// Developer console tab: the live log list (newest last, at most MaxLogEntries) and the hosted
/// hand visualisation.
/// </summary>
public partial class DeveloperConsoleViewModel : ViewModelBase
{
    private const int MaxLogEntries = 1000;

    private readonly ILogManager _logManager;
    private readonly IUrlOpenerService _urlOpener;

    public ObservableCollection<LogEntry> Logs { get; } = new();

    public IReadOnlyList<LogLevel> LogLevels { get; } = Enum.GetValues<LogLevel>();

    public HandVisualizationViewModel HandVisualizationVm { get; }

    public string LogRootDirectory => _logManager.LogRootDirectory;

    public LogLevel MinimumLogLevel
    {
        get => _logManager.MinimumLogLevel;
        set
        {
            // Setting the same level again does nothing and raises no change.
            if (_logManager.MinimumLogLevel == value) return;
            _logManager.MinimumLogLevel = value;
            OnPropertyChanged();
        }
    }

    public DeveloperConsoleViewModel(ILogManager logManager, IUrlOpenerService urlOpener, HandVisualizationViewModel handVisualizationVm)
    {
        _logManager = logManager;
        _urlOpener = urlOpener;
        HandVisualizationVm = handVisualizationVm;
        // Entries come from any thread; the list is changed on the UI thread only.
        _logManager.LogAdded += entry => Dispatcher.UIThread.Post(() => AddEntry(entry));
    }

    private void AddEntry(LogEntry entry)
    {
        Logs.Add(entry);
        // Trims from the front: at 1001 entries, index 0 is removed once, leaving the newest 1000.
        while (Logs.Count > MaxLogEntries)
            Logs.RemoveAt(0);
    }

    /// <summary>
    /// Clears only this list; the log manager is not told.
    /// </summary>
    [RelayCommand]
    private void ClearLogs() => Logs.Clear();

    [RelayCommand]
    private void OpenLogFolder()
    {
        // The directory is read from the log manager each time, so a change is raised before
        // opening it to refresh the bound text.
        OnPropertyChanged(nameof(LogRootDirectory));
        _urlOpener.Open(LogRootDirectory);
    }
}
