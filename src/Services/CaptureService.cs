using System.IO;
using CoolTools.Models;

namespace CoolTools.Services;

/// <summary>
/// Singleton service that lists the recent captures and caches their files where PreviewWindow
/// opens and replaces them.
/// </summary>
public class CaptureService
{
    private static readonly Lazy<CaptureService> _instance = new(() => new CaptureService());
    public static CaptureService Instance => _instance.Value;

    public async Task LoadRecentCapturesAsync()
    {
        try
        {
            var response = await ApiClient.Instance.GetAsync<ApiResponse<CaptureItem[]>>("/captures?pageSize=20");
            if (response?.Data == null) return;

            // The same folder and "{id}_{filename}" name as PreviewWindow's ReplaceOriginal.
            var cacheDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CoolTools", "captures");
            Directory.CreateDirectory(cacheDir);
            var captures = new List<CaptureItem>();
            foreach (var capture in response.Data)
            {
                var localPath = Path.Combine(cacheDir, $"{capture.Id}_{capture.Filename}");
                await File.WriteAllBytesAsync(localPath, await ApiClient.Instance.GetBytesAsync($"/captures/{capture.Id}/file"));
                captures.Add(capture with { LocalPath = localPath });
            }

            // The collection is bound to UI, so it is replaced on the dispatcher thread.
            System.Windows.Application.Current.Dispatcher.Invoke(() =>
            {
                AppState.Instance.RecentCaptures.Clear();
                foreach (var capture in captures)
                    AppState.Instance.RecentCaptures.Add(capture);
            });
        }
        catch { AppState.Instance.StatusMessage = "Failed to load captures"; }
    }
}
