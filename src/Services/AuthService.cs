using System.Diagnostics;
using System.Text.Json;
using CoolTools.Models;

namespace CoolTools.Services;

/// <summary>
/// Singleton for sign-in: the browser signs in on the server, which hands a token back through a
/// dalmelix://auth/callback URL that App passes to HandleCallbackAsync.
/// </summary>
public class AuthService
{
    private static readonly Lazy<AuthService> _instance = new(() => new AuthService());
    public static AuthService Instance => _instance.Value;

    public string GetAppBaseUrl() => CoolTools.Properties.Settings.Default.ServerUrl.TrimEnd('/');

    public void OpenSignInPage()
    {
        Process.Start(new ProcessStartInfo(GetAppBaseUrl() + "/auth/desktop") { UseShellExecute = true });
    }

    public async Task HandleCallbackAsync(string token)
    {
        try
        {
            // The token is checked before it is kept, so a bad callback leaves the previous
            // sign-in in place.
            var response = await ApiClient.Instance.GetAsync<ApiResponse<JsonElement>>("/auth/me", token);
            if (response?.Success == true)
            {
                CoolTools.Properties.Settings.Default.AuthToken = token;
                CoolTools.Properties.Settings.Default.Save();
                AppState.Instance.StatusMessage = "Signed in";
                return;
            }
        }
        catch { }
        AppState.Instance.StatusMessage = "Sign-in failed";
    }
}
