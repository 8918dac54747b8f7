using System.Collections.ObjectModel;
using System.ComponentModel;
using CoolTools.Models;

namespace CoolTools.Services;

/// <summary>
/// Singleton holding what the services load and report; the windows bind to it.
/// </summary>
public class AppState : INotifyPropertyChanged
{
    private static readonly Lazy<AppState> _instance = new(() => new AppState());
    public static AppState Instance => _instance.Value;

    public ObservableCollection<NoteItem> Notes { get; } = new();
    public ObservableCollection<ShareItem> Shares { get; } = new();
    public ObservableCollection<CaptureItem> RecentCaptures { get; } = new();

    private string _statusMessage = "";

    /// <summary>
    /// Raises PropertyChanged so that the main window's status line follows it.
    /// </summary>
    public string StatusMessage
    {
        get => _statusMessage;
        set
        {
            _statusMessage = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusMessage)));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
