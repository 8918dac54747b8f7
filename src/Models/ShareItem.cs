/*
 * Record for a share link that derives its URL path, a local expiry label, a status and whether it
 * targets a capture or a file.
 */
namespace CoolTools.Models;
public record ShareItem(string Id, string? CaptureId, string? FileId, string Slug, bool HasPassword, string? ExpiresAt, int? MaxDownloads, int DownloadCount, bool IsActive, string CreatedAt, string UpdatedAt)
{
    public string ShareUrl => $"/s/{Slug}";
    public string? ExpiresAtLabel => string.IsNullOrWhiteSpace(ExpiresAt) ? null : System.DateTime.TryParse(ExpiresAt, out var date) ? date.ToLocalTime().ToString("MMM d, yyyy") : ExpiresAt;
    /// <summary>
    /// First match wins: Disabled beats Expired beats Exhausted; an unparsable ExpiresAt never
    /// expires.
    /// </summary>
    public string Status => !IsActive ? "Disabled"
        : ExpiresAt != null && System.DateTime.TryParse(ExpiresAt, out var exp) && exp.ToUniversalTime() < System.DateTime.UtcNow ? "Expired"
        : MaxDownloads.HasValue && DownloadCount >= MaxDownloads.Value ? "Exhausted"
        : "Active";
    public string ResourceType => CaptureId != null ? "Capture" : "File";
}
