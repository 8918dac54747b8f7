/*
 * Mirrors the user's shares in AppState.Instance.Shares and builds their public links. Loading
 * asks for page 1 sized by MaxShares and replaces the list on the dispatcher thread; toggling and
 * deleting call the API first and then patch the local list only if that call did not throw.
 * Failures set StatusMessage instead of propagating.
 */
using CoolTools.Models;

namespace CoolTools.Services;

public class ShareService
{
    private static readonly Lazy<ShareService> _instance = new(() => new ShareService());
    public static ShareService Instance => _instance.Value;

    /// <summary>
    /// Sets both the requested page size and the most items copied into the list.
    /// </summary>
    public const int MaxShares = 100;

    public async Task LoadSharesAsync()
    {
        try
        {
            var response = await ApiClient.Instance.GetAsync<ApiResponse<ShareItem[]>>($"/shares?page=1&pageSize={MaxShares}");
            // A null response or null Data becomes an empty array, so the list is still cleared.
            var batch = response?.Data ?? Array.Empty<ShareItem>();
            // Caps the copy even when the server sends more, e.g. 120 items yields 100.
            var count = Math.Min(batch.Length, MaxShares);
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                AppState.Instance.Shares.Clear();
                for (int i = 0; i < count; i++)
                    AppState.Instance.Shares.Add(batch[i]);
            });
        }
        catch { AppState.Instance.StatusMessage = "Failed to load shares"; }
    }

    public async Task ToggleActiveAsync(string id, bool isActive)
    {
        try
        {
            await ApiClient.Instance.PutAsync<object>($"/shares/{id}", new Dictionary<string, object> { ["isActive"] = isActive });
            var list = AppState.Instance.Shares;
            for (int i = 0; i < list.Count; i++)
            {
                // The matching record is swapped for a with-copy carrying the new flag and a local
                // UTC timestamp in round-trip "o" format.
                if (list[i].Id == id) { list[i] = list[i] with { IsActive = isActive, UpdatedAt = DateTime.UtcNow.ToString("o") }; return; }
            }
        }
        catch { AppState.Instance.StatusMessage = "Failed to update share"; }
    }

    public async Task<bool> DeleteShareAsync(string id)
    {
        try
        {
            await ApiClient.Instance.DeleteAsync($"/shares/{id}");
            var list = AppState.Instance.Shares;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == id) { list.RemoveAt(i); break; }
            }
            // Returns true once the server call succeeds, whether or not a local item matched.
            return true;
        }
        catch { AppState.Instance.StatusMessage = "Failed to delete share"; return false; }
    }

    public string GetFullShareUrl(string slug)
    {
        var baseUrl = AuthService.Instance.GetAppBaseUrl();
        // Appends "/s/" and the slug to the base URL from AuthService.
        return $"{baseUrl}/s/{slug}";
    }
}
