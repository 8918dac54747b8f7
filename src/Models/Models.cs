/*
 * Positional records carrying clipboard entries, notes and file captures, plus a generic response
 * envelope that wraps any of them with an optional error and paging data.
 */
using System.Text.Json.Serialization;

namespace CoolTools.Models;

public record ClipboardItem(
    string Id,
    string Content,
    string EntryType,
    string? Preview,
    string? SourceDevice,
    bool Pinned,
    string CreatedAt
);

/// <summary>
/// Pagination defaults to null, so non-paged responses can be built without it; nothing here ties
/// Success to whether Data or Error is set.
/// </summary>
public record ApiResponse<T>(
    bool Success,
    T? Data,
    ApiError? Error,
    PaginationMeta? Pagination = null
);

/// <summary>
/// TotalPages is stored as given and is not derived from Total and PageSize here.
/// </summary>
public record PaginationMeta(
    int Page,
    int PageSize,
    int Total,
    int TotalPages
);

public record ApiError(string Code, string Message);

public record NoteItem(
    string Id,
    string Title,
    string Content,
    bool Pinned,
    string Color,
    string CreatedAt,
    string UpdatedAt
);

public record NoteCreateResponse(string Id, string CreatedAt);

public record NoteFormatResponse(string Title, string Content);

/// <summary>
/// LocalPath is null until the capture's file is cached on this machine.
/// </summary>
public record CaptureItem(
    string Id,
    string Filename,
    string MimeType,
    long SizeBytes,
    string? LocalPath = null
);
