using System.Configuration;

namespace CoolTools.Properties;

/// <summary>
/// User-scoped settings, kept per user by the default settings provider and written by Save().
/// </summary>
internal sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool LaunchAtStartup
    {
        get => (bool)this[nameof(LaunchAtStartup)];
        set => this[nameof(LaunchAtStartup)] = value;
    }

    /// <summary>
    /// Stored as "family:accent"; App.ParseThemeSetting splits it.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("monokai:pink")]
    public string ThemeName
    {
        get => (string)this[nameof(ThemeName)];
        set => this[nameof(ThemeName)] = value;
    }

    [UserScopedSetting, DefaultSettingValue("False")]
    public bool DarkMode
    {
        get => (bool)this[nameof(DarkMode)];
        set => this[nameof(DarkMode)] = value;
    }

    /// <summary>
    /// The default is where the stand-in server in stubs/Server listens.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("http://localhost:5080")]
    public string ServerUrl
    {
        get => (string)this[nameof(ServerUrl)];
        set => this[nameof(ServerUrl)] = value;
    }

    /// <summary>
    /// Empty until a sign-in succeeds.
    /// </summary>
    [UserScopedSetting, DefaultSettingValue("")]
    public string AuthToken
    {
        get => (string)this[nameof(AuthToken)];
        set => this[nameof(AuthToken)] = value;
    }
}
