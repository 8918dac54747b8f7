/*
 * Code-behind for a main window that lives in the tray. It binds to AppState and reloads notes,
 * shares and captures each time it becomes visible. Each tab's buttons pass the selected item to a
 * service, and note edits are then copied into the bound list through ReplaceNote. The constructor
 * fills the Settings tab before it builds the tray icon. Closing the window only hides it, unless
 * the tray's Exit item has set _isExiting. _loadingSettings keeps the change handlers from saving
 * while controls are set from code.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using CoolTools.Models;
using CoolTools.Services;
using Forms = System.Windows.Forms;

namespace CoolTools.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// The order matters: index 0 is the fallback in Theme_Changed when no family is selected. A
    /// name that AccentNames has no case for gets the monokai accents.
    /// </summary>
    private static readonly string[] ThemeFamilies = ["monokai", "night-owl", "squirrelsong", "terminal"];

    private readonly Forms.NotifyIcon _trayIcon;
    /// <summary>
    /// Set only by the tray's Exit item, just before Shutdown, so that Window_Closing lets that
    /// close through instead of turning it into a hide.
    /// </summary>
    private bool _isExiting;

    // Set while the Settings tab is filled from the saved values, so that filling it saves nothing.
    private bool _loadingSettings;

    public MainWindow()
    {
        InitializeComponent();
        DataContext = AppState.Instance;
        // Runs after InitializeComponent because it sets the named controls. It runs while
        // _loadingSettings is true, so their change events save nothing.
        LoadSettings();

        // The program lives in the tray: the main window is hidden, not closed, until Exit.
        _trayIcon = new Forms.NotifyIcon
        {
            Icon = System.Drawing.SystemIcons.Application,
            Text = "CoolTools",
            ContextMenuStrip = new Forms.ContextMenuStrip(),
            Visible = true
        };
        // The anonymous delegates take no parameters, so they ignore the sender and event args
        // that the menu passes.
        _trayIcon.ContextMenuStrip.Items.Add("Open", null, delegate { ShowAndActivate(); });
        _trayIcon.ContextMenuStrip.Items.Add("Reset widget position", null,
            delegate { ((App)Application.Current).ResetWidgetPositionFromTray(); });
        _trayIcon.ContextMenuStrip.Items.Add("Exit", null, delegate
        {
            _isExiting = true;
            Application.Current.Shutdown();
        });
        _trayIcon.DoubleClick += delegate { ShowAndActivate(); };
    }

    public void ShowAndActivate()
    {
        Show();
        // Show alone does not restore a minimized window, so the state is set back to Normal
        // first.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    /// <summary>
    /// This is async void because it is an event handler. It fires on every hide and every show, so
    /// each reopen from the tray or the widget reloads everything.
    /// </summary>
    private async void Window_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        // A hide also raises this event, with IsVisible false, and then nothing is loaded.
        if (IsVisible) await LoadAllAsync();
    }

    private void Window_Closing(object sender, CancelEventArgs e)
    {
        if (_isExiting) return;
        // Cancelling keeps the window and its tray icon alive, so Open or a double-click can show
        // it again.
        e.Cancel = true;
        Hide();
    }

    /// <summary>
    /// Disposing the NotifyIcon removes it from the tray as the window goes away.
    /// </summary>
    private void Window_Closed(object sender, EventArgs e) => _trayIcon.Dispose();

    /// <summary>
    /// The three loads start at once and run concurrently. The task completes when all of them have
    /// finished.
    /// </summary>
    private static Task LoadAllAsync() => Task.WhenAll(
        NoteService.Instance.LoadNotesAsync(),
        ShareService.Instance.LoadSharesAsync(),
        CaptureService.Instance.LoadRecentCapturesAsync());

    private void SignIn_Click(object sender, RoutedEventArgs e) => AuthService.Instance.OpenSignInPage();

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await LoadAllAsync();

    // ================================================================
    // Notes
    // ================================================================

    private NoteItem? SelectedNote => NotesList.SelectedItem as NoteItem;

    private void NotesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // When nothing is selected, for example after a delete or a list reload, the editor is
        // disabled and the boxes are cleared.
        var note = SelectedNote;
        NoteEditor.IsEnabled = note != null;
        NoteTitleBox.Text = note?.Title ?? "";
        NoteContentBox.Text = note?.Content ?? "";
        PinButton.Content = note?.Pinned == true ? "Unpin" : "Pin";
    }

    private async void NewNote_Click(object sender, RoutedEventArgs e)
    {
        var note = await NoteService.Instance.CreateNoteAsync();
        // A null result leaves the selection as it is. A ListBox selects only an item in its list,
        // and records compare by value, so an equal entry is enough.
        if (note != null) NotesList.SelectedItem = note;
    }

    private async void SaveNote_Click(object sender, RoutedEventArgs e) => await SaveSelectedNoteAsync();

    private async Task SaveSelectedNoteAsync()
    {
        if (SelectedNote is not { } note) return;
        // Both texts are read before the await, so the values sent and the values copied into the
        // list are the same.
        var (title, content) = (NoteTitleBox.Text, NoteContentBox.Text);
        await NoteService.Instance.UpdateNoteAsync(note.Id, title, content);
        ReplaceNote(note, note with { Title = title, Content = content });
    }

    private async void PinNote_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedNote is not { } note) return;
        // The call and the copy both flip the same snapshot of Pinned. For example, false sends
        // true and shows true. Re-selecting in ReplaceNote reruns NotesList_SelectionChanged,
        // which relabels the Pin button.
        await NoteService.Instance.UpdateNoteAsync(note.Id, pinned: !note.Pinned);
        ReplaceNote(note, note with { Pinned = !note.Pinned });
    }

    private async void NoteColor_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The colour comes from the clicked element's Tag. A click on an element without a string
        // Tag does nothing.
        if (SelectedNote is not { } note || sender is not FrameworkElement { Tag: string color }) return;
        // "" clears the colour on the server; the list then shows none.
        await NoteService.Instance.UpdateNoteAsync(note.Id, color: color);
        ReplaceNote(note, note with { Color = color == "" ? null! : color });
    }

    private async void DeleteNote_Click(object sender, RoutedEventArgs e)
    {
        // The list and the selection are left to NoteService and to the selection handler.
        if (SelectedNote is { } note) await NoteService.Instance.DeleteNoteAsync(note.Id);
    }

    private async void FormatNote_Click(object sender, RoutedEventArgs e)
    {
        if (SelectedNote == null) return;
        // The text is taken from the boxes, so unsaved edits are formatted too. A null result
        // leaves the boxes as they were.
        var formatted = await NoteService.Instance.FormatNoteAsync(NoteTitleBox.Text, NoteContentBox.Text);
        if (formatted == null) return;
        NoteTitleBox.Text = formatted.Title;
        NoteContentBox.Text = formatted.Content;
        // The save reads the boxes again, so the formatted text is what gets stored and shown in
        // the list.
        await SaveSelectedNoteAsync();
    }

    /// <summary>
    /// Records are immutable, so the list entry is replaced with the changed copy and selected again.
    /// </summary>
    private void ReplaceNote(NoteItem note, NoteItem updated)
    {
        // IndexOf uses record value equality. If a reload replaced the list during the await, no
        // equal entry may remain; then the result is -1 and nothing changes.
        var index = AppState.Instance.Notes.IndexOf(note);
        if (index < 0) return;
        AppState.Instance.Notes[index] = updated;
        NotesList.SelectedItem = updated;
    }

    // ================================================================
    // Shares
    // ================================================================

    private async void ToggleShare_Click(object sender, RoutedEventArgs e)
    {
        if (SharesList.SelectedItem is not ShareItem share) return;
        // This sends the flipped state. The reselect below looks the share up by Id because the
        // old record is no longer in the list.
        await ShareService.Instance.ToggleActiveAsync(share.Id, !share.IsActive);
        // ToggleActiveAsync replaces the entry, which clears the selection.
        SharesList.SelectedItem = AppState.Instance.Shares.FirstOrDefault(s => s.Id == share.Id);
    }

    private async void DeleteShare_Click(object sender, RoutedEventArgs e)
    {
        if (SharesList.SelectedItem is ShareItem share) await ShareService.Instance.DeleteShareAsync(share.Id);
    }

    private void CopyShareLink_Click(object sender, RoutedEventArgs e)
    {
        if (SharesList.SelectedItem is not ShareItem share) return;
        // This builds the same link as ShareLinkConverter, so the copied text matches what the
        // list shows.
        Clipboard.SetText(ShareService.Instance.GetFullShareUrl(share.Slug));
        AppState.Instance.StatusMessage = "Link copied";
    }

    // ================================================================
    // Captures
    // ================================================================

    private void OpenCapture_Click(object sender, RoutedEventArgs e)
    {
        // Each click opens a new window. As an owned window it stays above this one and closes
        // with it.
        if (CapturesList.SelectedItem is CaptureItem capture)
            new PreviewWindow(capture) { Owner = this }.Show();
    }

    // ================================================================
    // Settings
    // ================================================================

    private static string[] AccentNames(string family) => family switch
    {
        "night-owl" => App.NightOwlAccents.Select(a => a.Name).ToArray(),
        "squirrelsong" => App.SquirrelsongAccents.Select(a => a.Name).ToArray(),
        "terminal" => App.TerminalAccents.Select(a => a.Name).ToArray(),
        _ => App.MonokaiAccents.Select(a => a.Name).ToArray(),
    };

    private void LoadSettings()
    {
        // It is set before any control is touched, because setting IsChecked or SelectedItem
        // raises the Changed handlers.
        _loadingSettings = true;
        var settings = CoolTools.Properties.Settings.Default;
        var (family, accent) = App.ParseThemeSetting(settings.ThemeName);
        DarkModeBox.IsChecked = settings.DarkMode;
        ThemeFamilyBox.ItemsSource = ThemeFamilies;
        ThemeFamilyBox.SelectedItem = family;
        // The accent list is set before the accent, because SelectedItem takes only a value in
        // ItemsSource. A saved accent that is not in the list leaves no selection.
        AccentBox.ItemsSource = AccentNames(family);
        AccentBox.SelectedItem = accent;
        LaunchAtStartupBox.IsChecked = settings.LaunchAtStartup;
        _loadingSettings = false;
    }

    private void Theme_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        // If nothing is selected, the first family is used.
        var family = ThemeFamilyBox.SelectedItem as string ?? ThemeFamilies[0];
        if (sender == ThemeFamilyBox)
        {
            // A new family offers its own accents; its first one is taken.
            _loadingSettings = true;
            AccentBox.ItemsSource = AccentNames(family);
            // This selection raises the accent box's change event, which the flag swallows, so one
            // pass saves once.
            AccentBox.SelectedIndex = 0;
            _loadingSettings = false;
        }
        // With no accent selected, the family's first accent is used. For example, family terminal
        // gives AccentNames("terminal")[0].
        var accent = AccentBox.SelectedItem as string ?? AccentNames(family)[0];

        var settings = CoolTools.Properties.Settings.Default;
        settings.DarkMode = DarkModeBox.IsChecked == true;
        // Family monokai with accent pink gives "monokai:pink", which is the default ThemeName.
        settings.ThemeName = $"{family}:{accent}";
        // The setting is saved before the theme is applied, so the choice is kept even if applying
        // fails.
        settings.Save();
        App.ApplyTheme(settings.DarkMode, family, accent);
    }

    private void LaunchAtStartup_Changed(object sender, RoutedEventArgs e)
    {
        if (_loadingSettings) return;
        var settings = CoolTools.Properties.Settings.Default;
        // Save persists the value for this user; ApplyLaunchAtStartup then acts on it.
        settings.LaunchAtStartup = LaunchAtStartupBox.IsChecked == true;
        settings.Save();
        App.ApplyLaunchAtStartup(settings.LaunchAtStartup);
    }
}

/// <summary>
/// Shows a share's slug as its full link, so the list shows what Copy link copies.
/// </summary>
public class ShareLinkConverter : IValueConverter
{
    /// <summary>
    /// The bound value is cast to string, so a value of any other type throws InvalidCastException.
    /// </summary>
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        ShareService.Instance.GetFullShareUrl((string)value);

    /// <summary>
    /// The converter works one way only; a binding that writes back gets NotSupportedException.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
