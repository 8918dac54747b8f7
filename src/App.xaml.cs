using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Windows;
using CoolTools.Services;
using CoolTools.Views;
using Microsoft.Win32;

namespace CoolTools;

public partial class App
{
    /// <summary>
    /// Per-user Run key: Windows starts every program listed under it when that user logs on.
    /// </summary>
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    /// <summary>
    /// Registry value name under the Run key. ApplyLaunchAtStartup writes and deletes this same
    /// name, so renaming it would leave any entry written under the old name behind.
    /// </summary>
    private const string AppName = "CoolTools";
    /// <summary>
    /// Every launch opens the mutex by this name, and the process that creates it becomes the
    /// primary instance.
    /// </summary>
    private const string MutexName = "CoolTools_SingleInstance";
    /// <summary>
    /// Shared by the forwarding client and the listening server, so both sides must use the same
    /// name.
    /// </summary>
    private const string PipeName = "CoolTools_Pipe";

    /// <summary>
    /// Held for the whole process lifetime so the named mutex stays alive while the primary
    /// instance runs.
    /// </summary>
    private Mutex? _instanceMutex;
    /// <summary>
    /// True only when this process created the mutex, and so owns it. ReleaseMutex throws if called
    /// by a thread that does not own the mutex.
    /// </summary>
    private bool _ownsMutex;
    /// <summary>
    /// Cancels the pipe listener loop when the application exits.
    /// </summary>
    private CancellationTokenSource? _pipeCts;

    /// <summary>
    /// Floating widget window. Owned by App and recreated on demand after it
    /// has been closed.
    /// </summary>
    private WidgetWindow? _widgetWindow;

    /// <summary>
    /// Order matters here: the instance check comes first, so a secondary launch registers nothing,
    /// applies no theme and creates no windows.
    /// </summary>
    protected override void OnStartup(StartupEventArgs e)
    {
        // Enforce single instance — if already running, forward args via pipe and exit
        _instanceMutex = new Mutex(true, MutexName, out bool isNewInstance);
        // With initiallyOwned true, the calling thread owns the mutex only when it was newly
        // created. When it already existed, this process gets neither the mutex nor ownership.
        _ownsMutex = isNewInstance;
        if (!isNewInstance)
        {
            // Passes at most one URL to the primary and then shuts down. The return skips
            // base.OnStartup and everything after it.
            ForwardArgsToPrimaryInstance(e.Args);
            Shutdown();
            return;
        }

        // Only the primary instance reaches this point.
        base.OnStartup(e);

        // Starts listening before any window exists, so URLs forwarded by later launches are
        // handled for the rest of this process's life.
        StartPipeServer();
        // Rewritten on every launch, so the scheme command always points at the executable that is
        // currently running.
        RegisterProtocolHandler();
        // Keeps the Run entry in step with the saved setting on every launch.
        ApplyLaunchAtStartup(CoolTools.Properties.Settings.Default.LaunchAtStartup);

        // Apply saved theme on launch. Stored value is "family:accent"
        // (e.g. "monokai:pink", "night-owl:blue") — split before looking up
        // accents per family.
        var (themeFamily, accentName) = ParseThemeSetting(CoolTools.Properties.Settings.Default.ThemeName);
        // For example, "night-owl:blue" becomes ("night-owl", "blue").
        ApplyTheme(CoolTools.Properties.Settings.Default.DarkMode, themeFamily, accentName);

        // Handles a URL this primary instance was itself launched with, for example when the
        // scheme handler started the first instance.
        HandleProtocolArgs(e.Args);

        var mainWindow = new MainWindow();
        // Registered as Application.MainWindow, which the pipe handler later activates.
        MainWindow = mainWindow;
        mainWindow.Show();
        // Show followed by Hide creates the native window and runs its Loaded handling, while
        // leaving the window invisible.
        mainWindow.Hide();

        // The widget is the only window the user sees at launch.
        EnsureWidgetWindow(activate: true);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // Stops the listener: a pending WaitForConnectionAsync throws OperationCanceledException
        // and the loop breaks.
        _pipeCts?.Cancel();
        // Release is guarded because a secondary instance never owned the mutex, and releasing it
        // there would throw.
        if (_ownsMutex) _instanceMutex?.ReleaseMutex();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }

    /// <summary>
    /// Rebuilds the widget if it has been closed, shows it, then moves it back to its default
    /// position.
    /// </summary>
    internal void ResetWidgetPositionFromTray()
    {
        EnsureWidgetWindow(activate: true);
        _widgetWindow?.Show();
        _widgetWindow?.ResetPositionToDefault();
    }

    /// <summary>
    /// Creates the widget lazily and reuses it while it is open. Any exception is swallowed, so
    /// after a failed construction the field stays null and callers must use null-conditional
    /// access.
    /// </summary>
    private void EnsureWidgetWindow(bool activate)
    {
        try
        {
            if (_widgetWindow == null)
            {
                _widgetWindow = new WidgetWindow();
                // A closed WPF window cannot be shown again. Clearing the field on Closed makes
                // the next call build a fresh instance instead of reusing a dead one.
                _widgetWindow.Closed += delegate { _widgetWindow = null; };
            }

            // Show is skipped when the window is already visible, so repeated calls do not re-show
            // it.
            if (!_widgetWindow.IsVisible)
            {
                _widgetWindow.Show();
            }

            if (activate)
            {
                _widgetWindow.Activate();
            }
        }
        catch
        {
            // Silent fail
        }
    }

    /// <summary>
    /// Sends only the first argument with the scheme, compared case-insensitively. A second launch
    /// without such a URL sends nothing and simply exits.
    /// </summary>
    private static void ForwardArgsToPrimaryInstance(string[] args)
    {
        // Extract protocol URL arg (first arg that starts with the protocol scheme)
        var protocolArg = args.FirstOrDefault(a => a.StartsWith("dalmelix://", StringComparison.OrdinalIgnoreCase));
        if (protocolArg == null) return;

        try
        {
            // "." means the local machine. The client is write-only, to match the server's in-only
            // pipe.
            using var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out);
            // Waits up to 3000 ms for the primary instance's server. A timeout throws and is
            // swallowed, so the URL is dropped.
            client.Connect(timeout: 3000);
            using var writer = new StreamWriter(client);
            // Disposing the writer and then the client closes the pipe. That end-of-stream is what
            // lets the server's ReadToEndAsync finish.
            writer.Write(protocolArg);
            writer.Flush();
        }
        catch { /* best-effort */ }
    }

    /// <summary>
    /// Loops one connection at a time: create a server, wait for a client, read the whole message,
    /// dispatch it, dispose the server and start again. Only cancellation ends the loop; any other
    /// exception just starts the next iteration.
    /// </summary>
    private void StartPipeServer()
    {
        _pipeCts = new CancellationTokenSource();
        var token = _pipeCts.Token;

        _ = Task.Run(async () =>
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // maxNumberOfServerInstances is 1, so only one client can be connected at a
                    // time. PipeOptions.Asynchronous lets the wait below be cancelled through the
                    // token.
                    using var server = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
                    await server.WaitForConnectionAsync(token);
                    using var reader = new StreamReader(server);
                    // Reads until the client closes its end, so the whole URL arrives as one
                    // string.
                    var url = await reader.ReadToEndAsync();
                    // An empty read, such as a client that connects and closes without writing, is
                    // ignored.
                    if (!string.IsNullOrEmpty(url))
                    {
                        // Invoke is synchronous, so the listener does not accept the next client
                        // until the UI thread has run this delegate. Because HandleProtocolArgs is
                        // async void, that happens once its first await yields.
                        Dispatcher.Invoke(() =>
                        {
                            HandleProtocolArgs(new[] { url });
                            MainWindow?.Activate();
                        });
                    }
                }
                catch (OperationCanceledException) { break; }
                catch { /* continue listening */ }
            }
        }, token);
    }

    private async void HandleProtocolArgs(string[] args)
    {
        var protocolArg = args.FirstOrDefault(a => a.StartsWith("dalmelix://", StringComparison.OrdinalIgnoreCase));
        // With no scheme argument, which is the normal case for a plain launch, nothing happens.
        if (protocolArg == null) return;

        try
        {
            // A malformed URL throws here, and the catch below swallows it.
            var uri = new Uri(protocolArg);
            if (uri.Host == "auth" && uri.AbsolutePath.TrimStart('/') == "callback")
            {
                // ParseQueryString drops the leading "?" and URL-decodes the value. A missing
                // "token" key gives null, which the check below skips.
                var token = System.Web.HttpUtility.ParseQueryString(uri.Query)["token"];
                if (!string.IsNullOrEmpty(token))
                    await AuthService.Instance.HandleCallbackAsync(token);
            }
        }
        catch { /* silent fail */ }
    }

    /// <summary>
    /// Registers the scheme for the current user only. The empty "URL Protocol" value marks the key
    /// as a URL scheme, and the command passes the clicked URL as "%1", which later arrives in
    /// e.Args.
    /// </summary>
    private static void RegisterProtocolHandler()
    {
        try
        {
            // Environment.ProcessPath can be null, in which case the executing assembly's location
            // is used instead.
            var exePath = Environment.ProcessPath
                          ?? System.Reflection.Assembly.GetExecutingAssembly().Location;

            using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\dalmelix");
            key.SetValue("", "URL:dalmeLix");
            key.SetValue("URL Protocol", "");
            using var cmd = Registry.CurrentUser.CreateSubKey(
                @"Software\Classes\dalmelix\shell\open\command");
            // Both the exe path and %1 are quoted, so paths and URLs containing spaces arrive as
            // single arguments.
            cmd.SetValue("", $"\"{exePath}\" \"%1\"");
        }
        catch { /* best effort */ }
    }

    /// <summary>
    /// Adds or removes this app's entry under the Run key. If the key cannot be opened it does
    /// nothing. Unlike the protocol registration, registry exceptions here are not caught and reach
    /// the caller.
    /// </summary>
    public static void ApplyLaunchAtStartup(bool enabled)
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath, writable: true);
        if (key == null) return;

        if (enabled)
        {
            var exePath = Environment.ProcessPath
                         ?? System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Quoted so an install path with spaces launches as one command.
            key.SetValue(AppName, $"\"{exePath}\"");
        }
        else
        {
            // throwOnMissingValue false makes disabling succeed even when no entry exists.
            key.DeleteValue(AppName, throwOnMissingValue: false);
        }
    }

    /// <summary>
    /// Splits at the first colon only. Null or "" gives ("monokai", "pink"), "cyan" gives
    /// ("monokai", "cyan"), and "a:b:c" gives ("a", "b:c"). The family is not checked, so an
    /// unknown family reaches ApplyTheme's default branch.
    /// </summary>
    public static (string family, string accent) ParseThemeSetting(string raw)
    {
        if (string.IsNullOrEmpty(raw)) return ("monokai", "pink");
        var idx = raw.IndexOf(':');
        if (idx < 0) return ("monokai", raw);
        return (raw[..idx], raw[(idx + 1)..]);
    }

    /// <summary>
    /// Monokai accent cycle: name → color, shared by light and dark mode.
    /// </summary>
    public static readonly (string Name, string Value)[] MonokaiAccents =
    [
        ("pink",   "#FF6188"),
        ("orange", "#FC9867"),
        ("yellow", "#FFD866"),
        ("green",  "#A9DC76"),
        ("cyan",   "#78DCE8"),
        ("purple", "#AB9DF2"),
    ];

    /// <summary>
    /// Night Owl accent cycle. Each option has a different color per mode:
    /// light (Night Owl Light) tones differ from dark (Night Owl) tones.
    /// </summary>
    public static readonly (string Name, string Light, string Dark)[] NightOwlAccents =
    [
        ("blue",   "#4876D6", "#82AAFF"),
        ("purple", "#994CC3", "#C792EA"),
        ("green",  "#0C969B", "#ADDB67"),
        ("teal",   "#0C969B", "#7FDBCA"),
        ("orange", "#AA0982", "#F78C6C"),
        ("red",    "#BC5454", "#EF5350"),
    ];

    /// <summary>
    /// Squirrelsong accent cycle: name → (light, dark). Lavender uses the
    /// same value in both modes.
    /// </summary>
    public static readonly (string Name, string Light, string Dark)[] SquirrelsongAccents =
    [
        ("lavender", "#AF9FC7", "#AF9FC7"),
        ("sage",     "#6A9B37", "#7DB842"),
        ("blue",     "#4876D1", "#6B96E0"),
        ("copper",   "#CE8349", "#D99A66"),
        ("teal",     "#3A8A7F", "#4DAA9E"),
        ("brick",    "#B8383B", "#D05457"),
    ];

    /// <summary>
    /// Terminal accent cycle. Single accent — electric green #00E5A0, shared
    /// by both modes.
    /// </summary>
    public static readonly (string Name, string Value)[] TerminalAccents =
    [
        ("green", "#00E5A0"),
    ];

    /// <summary>
    /// Works in two phases. It first resolves Primary and PrimaryForeground from the family's
    /// accent table, then writes the family and mode palette; the first matching branch returns. An
    /// unrecognised family uses the "monokai" path in both phases.
    /// </summary>
    public static void ApplyTheme(bool isDark, string theme = "monokai", string accent = "pink")
    {
        // Application-level dictionary. Entries are replaced rather than changed, which frozen
        // brushes require, and DynamicResource references follow the replacement.
        var resources = Current.Resources;

        // Resolve the Primary/PrimaryForeground brushes from the theme + accent+mode.
        string primaryHex;
        string primaryFgHex;
        // Night Owl: an accent missing from the table keeps the mode default. For example, "pink"
        // in dark mode stays "#82AAFF".
        if (theme == "night-owl")
        {
            primaryHex = isDark ? "#82AAFF" : "#4876D6";
            foreach (var (name, light, dark) in NightOwlAccents)
            {
                if (string.Equals(name, accent, StringComparison.OrdinalIgnoreCase))
                {
                    primaryHex = isDark ? dark : light;
                    break;
                }
            }
            // Dark text on dark-mode accents and white on light-mode ones. Dark "red" is the one
            // exception and gets white.
            primaryFgHex = isDark ? "#011627" : "#FFFFFF";
            if (isDark && accent == "red") primaryFgHex = "#FFFFFF";
        }
        else if (theme == "squirrelsong")
        {
            // Lavender default — same hex in both modes.
            primaryHex = "#AF9FC7";
            // For example, "sage" in dark mode gives "#7DB842" with foreground "#221B14". An
            // unknown name keeps the lavender default.
            foreach (var (name, light, dark) in SquirrelsongAccents)
            {
                if (string.Equals(name, accent, StringComparison.OrdinalIgnoreCase))
                {
                    primaryHex = isDark ? dark : light;
                    break;
                }
            }
            primaryFgHex = isDark ? "#221B14" : "#FFFFFF";
            // Dark "brick" is the only Squirrelsong accent that gets a white foreground in dark
            // mode.
            if (isDark && accent == "brick") primaryFgHex = "#FFFFFF";
        }
        else if (theme == "terminal")
        {
            // Single electric green accent shared by both modes.
            primaryHex = "#00E5A0";
            // The table has one entry, equal to the default, so every accent name produces the
            // same primary.
            foreach (var (name, value) in TerminalAccents)
            {
                if (string.Equals(name, accent, StringComparison.OrdinalIgnoreCase))
                {
                    primaryHex = value;
                    break;
                }
            }
            primaryFgHex = "#0A0E17"; // dark foreground in both
        }
        else // monokai (default)
        {
            // Also reached for any unrecognised family. For example, "purple" gives "#AB9DF2" with
            // a white foreground.
            primaryHex = "#FF6188";
            foreach (var (name, value) in MonokaiAccents)
            {
                if (string.Equals(name, accent, StringComparison.OrdinalIgnoreCase))
                {
                    primaryHex = value;
                    break;
                }
            }
            // Chosen from the accent string, not from the colour that was found. The lighter
            // accents (yellow, green, cyan) get dark text and all others get white.
            primaryFgHex = (accent == "yellow" || accent == "green" || accent == "cyan")
                ? "#2D2A32" : "#FFFFFF";
        }

        // Set before the palette branches, so every family and mode gets both keys.
        resources["Primary"]           = FrozenBrush(primaryHex);
        resources["PrimaryForeground"] = FrozenBrush(primaryFgHex);

        // Night Owl overrides the standard color dictionary with its own
        // backgrounds and foregrounds rather than the Monokai defaults below.
        if (theme == "night-owl" && isDark)
        {
            // Each of the eight palette branches writes the same 23 keys, so a theme switch
            // overwrites every value from the previous theme. A key added to only one branch would
            // keep its old value after switching away. Ring and Accent here are fixed per branch
            // and do not follow the chosen accent.
            resources["Sidebar"]                    = FrozenBrush("#010E1E");
            resources["SidebarBorder"]             = FrozenBrush("#1B2D3B");
            resources["SidebarForeground"]         = FrozenBrush("#D6DEEB");
            resources["SidebarAccent"]             = FrozenBrush("#172B3D");
            resources["SidebarAccentForeground"]   = FrozenBrush("#B0C4DE");
            resources["Accent"]                     = FrozenBrush("#172B3D");
            resources["Background"]                 = FrozenBrush("#011627");
            resources["Foreground"]                = FrozenBrush("#D6DEEB");
            resources["Border"]                     = FrozenBrush("#1B2D3B");
            resources["MutedForeground"]           = FrozenBrush("#637777");
            resources["Card"]                       = FrozenBrush("#0A1D2F");
            resources["CardBorder"]                = FrozenBrush("#1B2D3B");
            resources["Secondary"]                  = FrozenBrush("#1D3B53");
            resources["SecondaryForeground"]       = FrozenBrush("#B0C4DE");
            resources["Destructive"]                = FrozenBrush("#EF5350");
            resources["Muted"]                      = FrozenBrush("#1D3B53");
            resources["Input"]                      = FrozenBrush("#1E3344");
            resources["Ring"]                       = FrozenBrush("#82AAFF");
            resources["DestructiveForeground"]    = FrozenBrush("#FFFFFF");
            resources["AccentForeground"]         = FrozenBrush("#B0C4DE");
            resources["Popover"]                    = FrozenBrush("#0A1D2F");
            resources["PopoverForeground"]         = FrozenBrush("#D6DEEB");
            resources["CardForeground"]            = FrozenBrush("#D6DEEB");
            // The early return stops the later family branches and the default palette from
            // overwriting these values.
            return;
        }

        if (theme == "night-owl")
        {
            // Reached only in light mode, because the dark case has already returned.
            resources["Sidebar"]                    = FrozenBrush("#F5F5F5");
            resources["SidebarBorder"]             = FrozenBrush("#E6E6E6");
            resources["SidebarForeground"]         = FrozenBrush("#403F53");
            resources["SidebarAccent"]             = FrozenBrush("#EDEDED");
            resources["SidebarAccentForeground"]   = FrozenBrush("#403F53");
            resources["Accent"]                     = FrozenBrush("#EBEBEB");
            resources["Background"]                 = FrozenBrush("#FAFAFA");
            resources["Foreground"]                = FrozenBrush("#403F53");
            resources["Border"]                     = FrozenBrush("#E0E0E0");
            resources["MutedForeground"]           = FrozenBrush("#989FB1");
            resources["Card"]                       = FrozenBrush("#FFFFFF");
            resources["CardBorder"]                = FrozenBrush("#E0E0E0");
            resources["Secondary"]                  = FrozenBrush("#F0F0F0");
            resources["SecondaryForeground"]       = FrozenBrush("#403F53");
            resources["Destructive"]                = FrozenBrush("#BC5454");
            resources["Muted"]                      = FrozenBrush("#F0F0F0");
            resources["Input"]                      = FrozenBrush("#DBDBDB");
            resources["Ring"]                       = FrozenBrush("#4876D6");
            resources["DestructiveForeground"]    = FrozenBrush("#FFFFFF");
            resources["AccentForeground"]         = FrozenBrush("#403F53");
            resources["Popover"]                    = FrozenBrush("#FFFFFF");
            resources["PopoverForeground"]         = FrozenBrush("#403F53");
            resources["CardForeground"]            = FrozenBrush("#403F53");
            return;
        }

        if (theme == "squirrelsong" && isDark)
        {
            // Squirrelsong dark palette; the Ring value matches the lavender default accent.
            resources["Sidebar"]                    = FrozenBrush("#1A1510");
            resources["SidebarBorder"]             = FrozenBrush("#2E2722");
            resources["SidebarForeground"]         = FrozenBrush("#BAA88E");
            resources["SidebarAccent"]             = FrozenBrush("#2A2320");
            resources["SidebarAccentForeground"]   = FrozenBrush("#B0A090");
            resources["Accent"]                     = FrozenBrush("#5A82C0");
            resources["Background"]                 = FrozenBrush("#221B14");
            resources["Foreground"]                = FrozenBrush("#BAA88E");
            resources["Border"]                     = FrozenBrush("#332B24");
            resources["MutedForeground"]           = FrozenBrush("#7A6E60");
            resources["Card"]                       = FrozenBrush("#28211A");
            resources["CardBorder"]                = FrozenBrush("#332B24");
            resources["Secondary"]                  = FrozenBrush("#332B24");
            resources["SecondaryForeground"]       = FrozenBrush("#ADA090");
            resources["Destructive"]                = FrozenBrush("#C44E52");
            resources["Muted"]                      = FrozenBrush("#2E2720");
            resources["Input"]                      = FrozenBrush("#382F28");
            resources["Ring"]                       = FrozenBrush("#AF9FC7");
            resources["DestructiveForeground"]    = FrozenBrush("#FFFFFF");
            resources["AccentForeground"]         = FrozenBrush("#E5DDD0");
            resources["Popover"]                    = FrozenBrush("#28211A");
            resources["PopoverForeground"]         = FrozenBrush("#BAA88E");
            resources["CardForeground"]            = FrozenBrush("#BAA88E");
            return;
        }

        if (theme == "squirrelsong")
        {
            // Squirrelsong light palette.
            resources["Sidebar"]                    = FrozenBrush("#EDE7DD");
            resources["SidebarBorder"]             = FrozenBrush("#DDD6CA");
            resources["SidebarForeground"]         = FrozenBrush("#4D3E30");
            resources["SidebarAccent"]             = FrozenBrush("#E4DDD2");
            resources["SidebarAccentForeground"]   = FrozenBrush("#463828");
            resources["Accent"]                     = FrozenBrush("#4876D1");
            resources["Background"]                 = FrozenBrush("#F2ECE2");
            resources["Foreground"]                = FrozenBrush("#4D3E30");
            resources["Border"]                     = FrozenBrush("#DBD3C6");
            resources["MutedForeground"]           = FrozenBrush("#7E7060");
            resources["Card"]                       = FrozenBrush("#F7F2EA");
            resources["CardBorder"]                = FrozenBrush("#DBD3C6");
            resources["Secondary"]                  = FrozenBrush("#E5DDD2");
            resources["SecondaryForeground"]       = FrozenBrush("#4D3E30");
            resources["Destructive"]                = FrozenBrush("#B8383B");
            resources["Muted"]                      = FrozenBrush("#EAE3D8");
            resources["Input"]                      = FrozenBrush("#D6CEBD");
            resources["Ring"]                       = FrozenBrush("#AF9FC7");
            resources["DestructiveForeground"]    = FrozenBrush("#FFFFFF");
            resources["AccentForeground"]         = FrozenBrush("#FFFFFF");
            resources["Popover"]                    = FrozenBrush("#F7F2EA");
            resources["PopoverForeground"]         = FrozenBrush("#4D3E30");
            resources["CardForeground"]            = FrozenBrush("#4D3E30");
            return;
        }

        if (theme == "terminal" && isDark)
        {
            // Terminal dark palette; Accent and Ring use the same green as the primary.
            resources["Sidebar"]                    = FrozenBrush("#0F1629");
            resources["SidebarBorder"]             = FrozenBrush("#1E293B");
            resources["SidebarForeground"]         = FrozenBrush("#E2E8F0");
            resources["SidebarAccent"]             = FrozenBrush("#1E293B");
            resources["SidebarAccentForeground"]   = FrozenBrush("#E2E8F0");
            resources["Accent"]                     = FrozenBrush("#00E5A0");
            resources["Background"]                 = FrozenBrush("#0A0E17");
            resources["Foreground"]                = FrozenBrush("#E2E8F0");
            resources["Border"]                     = FrozenBrush("#1E293B");
            resources["MutedForeground"]           = FrozenBrush("#64748B");
            resources["Card"]                       = FrozenBrush("#111827");
            resources["CardBorder"]                = FrozenBrush("#1E293B");
            resources["Secondary"]                  = FrozenBrush("#1E293B");
            resources["SecondaryForeground"]       = FrozenBrush("#E2E8F0");
            resources["Destructive"]                = FrozenBrush("#EF4444");
            resources["Muted"]                      = FrozenBrush("#1E293B");
            resources["Input"]                      = FrozenBrush("#1E293B");
            resources["Ring"]                       = FrozenBrush("#00E5A0");
            resources["DestructiveForeground"]    = FrozenBrush("#FFFFFF");
            resources["AccentForeground"]         = FrozenBrush("#0A0E17");
            resources["Popover"]                    = FrozenBrush("#0F1629");
            resources["PopoverForeground"]         = FrozenBrush("#E2E8F0");
            resources["CardForeground"]            = FrozenBrush("#E2E8F0");
            return;
        }

        if (theme == "terminal")
        {
            // Terminal light palette; AccentForeground stays dark in both modes.
            resources["Sidebar"]                    = FrozenBrush("#F5F8FA");
            resources["SidebarBorder"]             = FrozenBrush("#E1E8ED");
            resources["SidebarForeground"]         = FrozenBrush("#1A2433");
            resources["SidebarAccent"]             = FrozenBrush("#EDF2F7");
            resources["SidebarAccentForeground"]   = FrozenBrush("#1A2433");
            resources["Accent"]                     = FrozenBrush("#00E5A0");
            resources["Background"]                 = FrozenBrush("#FAFCFD");
            resources["Foreground"]                = FrozenBrush("#1A2433");
            resources["Border"]                     = FrozenBrush("#E1E8ED");
            resources["MutedForeground"]           = FrozenBrush("#6B7A8F");
            resources["Card"]                       = FrozenBrush("#FFFFFF");
            resources["CardBorder"]                = FrozenBrush("#E1E8ED");
            resources["Secondary"]                  = FrozenBrush("#EDF2F7");
            resources["SecondaryForeground"]       = FrozenBrush("#1A2433");
            resources["Destructive"]                = FrozenBrush("#DC2626");
            resources["Muted"]                      = FrozenBrush("#EDF2F7");
            resources["Input"]                      = FrozenBrush("#E1E8ED");
            resources["Ring"]                       = FrozenBrush("#00E5A0");
            resources["DestructiveForeground"]    = FrozenBrush("#FFFFFF");
            resources["AccentForeground"]         = FrozenBrush("#0A0E17");
            resources["Popover"]                    = FrozenBrush("#FFFFFF");
            resources["PopoverForeground"]         = FrozenBrush("#1A2433");
            resources["CardForeground"]            = FrozenBrush("#1A2433");
            return;
        }

        // Default palette for "monokai" and for any family not matched above. Accent and Ring are
        // the same in both modes.
        if (isDark)
        {
            resources["Sidebar"]                    = FrozenBrush("#221F25");
            resources["SidebarBorder"]             = FrozenBrush("#343135");
            resources["SidebarForeground"]         = FrozenBrush("#F8F8F2");
            resources["SidebarAccent"]             = FrozenBrush("#39363A");
            resources["SidebarAccentForeground"]   = FrozenBrush("#EDEDDE");
            resources["Accent"]                     = FrozenBrush("#AB9DF2");
            resources["Background"]                 = FrozenBrush("#272528");
            resources["Foreground"]                = FrozenBrush("#F8F8F2");
            resources["Border"]                     = FrozenBrush("#3E3B3F");
            resources["MutedForeground"]           = FrozenBrush("#8D8C86");
            resources["Card"]                       = FrozenBrush("#2C2A2D");
            resources["CardBorder"]                = FrozenBrush("#3E3B3F");
            resources["Secondary"]                  = FrozenBrush("#3E3B3F");
            resources["SecondaryForeground"]       = FrozenBrush("#EDEDDE");
            resources["Destructive"]                = FrozenBrush("#FC9867");
            resources["Muted"]                      = FrozenBrush("#39363A");
            resources["Input"]                      = FrozenBrush("#3E3B3F");
            resources["Ring"]                       = FrozenBrush("#FF6188");
            resources["DestructiveForeground"]    = FrozenBrush("#FFFFFF");
            resources["AccentForeground"]         = FrozenBrush("#171221");
            resources["Popover"]                    = FrozenBrush("#2C2A2D");
            resources["PopoverForeground"]         = FrozenBrush("#F8F8F2");
            resources["CardForeground"]            = FrozenBrush("#F8F8F2");
        }
        else
        {
            // Light variant of the default palette.
            resources["Sidebar"]                    = FrozenBrush("#F3F0EA");
            resources["SidebarBorder"]             = FrozenBrush("#E3DFD7");
            resources["SidebarForeground"]         = FrozenBrush("#2D2A2C");
            resources["SidebarAccent"]             = FrozenBrush("#EBE7E0");
            resources["SidebarAccentForeground"]   = FrozenBrush("#3B3539");
            resources["Accent"]                     = FrozenBrush("#AB9DF2");
            resources["Background"]                 = FrozenBrush("#FCFAF7");
            resources["Foreground"]                = FrozenBrush("#2D2A2C");
            resources["Border"]                     = FrozenBrush("#DCD8CE");
            resources["MutedForeground"]           = FrozenBrush("#797276");
            resources["Card"]                       = FrozenBrush("#FDFCFA");
            resources["CardBorder"]                = FrozenBrush("#DCD8CE");
            resources["Secondary"]                  = FrozenBrush("#EBE7E0");
            resources["SecondaryForeground"]       = FrozenBrush("#3B3539");
            resources["Destructive"]                = FrozenBrush("#FC9867");
            resources["Muted"]                      = FrozenBrush("#EFECE7");
            resources["Input"]                      = FrozenBrush("#DCD8CE");
            resources["Ring"]                       = FrozenBrush("#FF6188");
            resources["DestructiveForeground"]    = FrozenBrush("#FFFFFF");
            resources["AccentForeground"]         = FrozenBrush("#29203C");
            resources["Popover"]                    = FrozenBrush("#FDFCFA");
            resources["PopoverForeground"]         = FrozenBrush("#2D2A2C");
            resources["CardForeground"]            = FrozenBrush("#2D2A2C");
        }
    }

    /// <summary>
    /// Builds an opaque brush from "#RRGGBB" text. A malformed string makes ConvertFromString
    /// throw, and ApplyTheme does not catch it.
    /// </summary>
    private static System.Windows.Media.SolidColorBrush FrozenBrush(string hex)
    {
        var brush = new System.Windows.Media.SolidColorBrush(
            (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable and usable from any thread, which matches the
        // replace-not-mutate pattern above.
        brush.Freeze();
        return brush;
    }
}
