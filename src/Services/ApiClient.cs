using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using CoolTools.Models;

namespace CoolTools.Services;

/// <summary>
/// Singleton over one HttpClient. Paths are relative to the server's /api, and every call throws
/// on a failed connection or a non-success status, which the services' catch blocks rely on.
/// </summary>
public class ApiClient
{
    private static readonly Lazy<ApiClient> _instance = new(() => new ApiClient());
    public static ApiClient Instance => _instance.Value;

    // Web defaults: camelCase names, read case-insensitively.
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http = new();

    /// <summary>
    /// A token passed here is sent instead of the saved one, so that sign-in can check a new token
    /// before keeping it.
    /// </summary>
    public async Task<T?> GetAsync<T>(string path, string? token = null)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null, token);
        return await ReadAsync<T>(response);
    }

    public async Task<byte[]> GetBytesAsync(string path)
    {
        using var response = await SendAsync(HttpMethod.Get, path, null);
        return await response.Content.ReadAsByteArrayAsync();
    }

    public async Task<ApiResponse<T>?> PostAsync<T>(string path, object body)
    {
        using var response = await SendAsync(HttpMethod.Post, path, JsonContent.Create(body, options: JsonOptions));
        return await ReadAsync<ApiResponse<T>>(response);
    }

    public async Task<ApiResponse<T>?> PutAsync<T>(string path, object body)
    {
        using var response = await SendAsync(HttpMethod.Put, path, JsonContent.Create(body, options: JsonOptions));
        return await ReadAsync<ApiResponse<T>>(response);
    }

    public async Task DeleteAsync(string path)
    {
        using var response = await SendAsync(HttpMethod.Delete, path, null);
    }

    public async Task<ApiResponse<CaptureItem>?> ReplaceUploadAsync(string captureId, byte[] bytes, string filename, string contentType)
    {
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue(contentType);
        var form = new MultipartFormDataContent { { file, "file", filename } };
        using var response = await SendAsync(HttpMethod.Put, $"/captures/{captureId}/file", form);
        return await ReadAsync<ApiResponse<CaptureItem>>(response);
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string path, HttpContent? content, string? token = null)
    {
        using var request = new HttpRequestMessage(method, AuthService.Instance.GetAppBaseUrl() + "/api" + path) { Content = content };
        token ??= CoolTools.Properties.Settings.Default.AuthToken;
        if (!string.IsNullOrEmpty(token))
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);

        var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return response;
    }

    private static async Task<T?> ReadAsync<T>(HttpResponseMessage response)
    {
        var text = await response.Content.ReadAsStringAsync();
        return string.IsNullOrWhiteSpace(text) ? default : JsonSerializer.Deserialize<T>(text, JsonOptions);
    }
}
