// Stand-in for the CoolTools server, which can't be had here: a small minimal-API server that keeps
// sign-in sessions, notes, shares and captures in memory and works on what it is sent. Its note
// formatter stands in for the server's AI formatter. Start it with --urls and --seed DIR, where DIR
// holds shares.json (shares in ShareItem's JSON) and image files, each a capture whose id is its
// file name without the extension.
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.StaticFiles;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();

var gate = new object();
var sessions = new Dictionary<string, string>();
var notes = new List<JsonObject>();
var shares = new List<JsonObject>();
var captures = new List<Capture>();

var seed = app.Configuration["seed"];
if (seed != null)
{
    var sharesFile = Path.Combine(seed, "shares.json");
    if (File.Exists(sharesFile))
        shares.AddRange(JsonNode.Parse(File.ReadAllText(sharesFile))!.AsArray().Select(n => n!.AsObject()));
    var types = new FileExtensionContentTypeProvider();
    foreach (var file in Directory.GetFiles(seed).Order())
    {
        if (types.TryGetContentType(file, out var type) && type.StartsWith("image/"))
            captures.Add(new Capture(Path.GetFileNameWithoutExtension(file), Path.GetFileName(file), type, File.ReadAllBytes(file)));
    }
}

string Now() => DateTime.UtcNow.ToString("o");

// Every reply is the envelope {success, data, error, pagination}.
IResult Ok(object? data, object? pagination = null) =>
    Results.Json(new { success = true, data, error = (object?)null, pagination });

IResult Fail(int status, string code, string message) =>
    Results.Json(new { success = false, data = (object?)null, error = new { code, message }, pagination = (object?)null }, statusCode: status);

IResult Page<T>(List<T> items, int? page, int? pageSize)
{
    int p = Math.Max(1, page ?? 1), size = Math.Max(1, pageSize ?? 20);
    var slice = items.Skip((p - 1) * size).Take(size).ToList();
    return Ok(slice, new { page = p, pageSize = size, total = items.Count, totalPages = (items.Count + size - 1) / size });
}

JsonObject? FindById(List<JsonObject> list, string id) => list.FirstOrDefault(o => (string?)o["id"] == id);

IResult NotFound(string what) => Fail(404, "not_found", $"{what} not found");

// Any /api request needs a token that /auth/desktop issued.
app.Use(async (context, next) =>
{
    if (context.Request.Path.StartsWithSegments("/api"))
    {
        var header = context.Request.Headers.Authorization.ToString();
        var token = header.StartsWith("Bearer ") ? header["Bearer ".Length..] : "";
        string? signedInAt;
        lock (gate) sessions.TryGetValue(token, out signedInAt);
        if (signedInAt == null)
        {
            await Fail(401, "unauthorized", "Sign in first").ExecuteAsync(context);
            return;
        }
        context.Items["signedInAt"] = signedInAt;
    }
    await next();
});

app.MapGet("/auth/desktop", () =>
{
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
    lock (gate) sessions[token] = Now();
    return Results.Redirect($"dalmelix://auth/callback?token={token}");
});

app.MapGet("/api/auth/me", (HttpContext context) => Ok(new { signedInAt = context.Items["signedInAt"] }));

app.MapGet("/api/notes", (int? pageSize) =>
{
    lock (gate) return Page(notes, 1, pageSize);
});

app.MapPost("/api/notes", (JsonElement body) =>
{
    var note = new JsonObject
    {
        ["id"] = Guid.NewGuid().ToString("N"),
        ["title"] = Text(body, "title"),
        ["content"] = Text(body, "content"),
        ["pinned"] = false,
        ["color"] = null,
        ["createdAt"] = Now(),
    };
    note["updatedAt"] = (string?)note["createdAt"];
    // Newest first.
    lock (gate) notes.Insert(0, note);
    return Ok(new { id = (string?)note["id"], createdAt = (string?)note["createdAt"] });
});

app.MapPut("/api/notes/{id}", (string id, JsonObject body) =>
{
    lock (gate)
    {
        var note = FindById(notes, id);
        if (note == null) return NotFound("Note");
        // Only the fields sent change; a null colour clears it.
        foreach (var field in new[] { "title", "content", "pinned", "color" })
        {
            if (body.TryGetPropertyValue(field, out var value))
                note[field] = value?.DeepClone();
        }
        note["updatedAt"] = Now();
        return Ok(note.DeepClone());
    }
});

app.MapDelete("/api/notes/{id}", (string id) =>
{
    lock (gate) return notes.Remove(FindById(notes, id)!) ? Ok(null) : NotFound("Note");
});

app.MapPost("/api/notes/format", (JsonElement body) =>
{
    // Stands in for the AI formatter: trailing spaces go, runs of blank lines become one, and the
    // first line becomes the title when there is none.
    var title = Text(body, "title").Trim();
    var content = Regex.Replace(Text(body, "content").Replace("\r\n", "\n"), "[ \t]+(?=\n|$)", "");
    content = Regex.Replace(content, "\n{3,}", "\n\n").Trim('\n');
    if (title.Length == 0 && content.Length == 0)
        return Fail(200, "empty", "Nothing to format");
    if (title.Length == 0)
    {
        var end = content.IndexOf('\n');
        title = (end < 0 ? content : content[..end]).Trim();
        content = end < 0 ? "" : content[(end + 1)..].TrimStart('\n');
    }
    return Ok(new { title, content });
});

app.MapGet("/api/shares", (int? page, int? pageSize) =>
{
    lock (gate) return Page(shares, page, pageSize);
});

app.MapPut("/api/shares/{id}", (string id, JsonElement body) =>
{
    lock (gate)
    {
        var share = FindById(shares, id);
        if (share == null) return NotFound("Share");
        if (body.TryGetProperty("isActive", out var isActive))
            share["isActive"] = isActive.GetBoolean();
        share["updatedAt"] = Now();
        return Ok(share.DeepClone());
    }
});

app.MapDelete("/api/shares/{id}", (string id) =>
{
    lock (gate) return shares.Remove(FindById(shares, id)!) ? Ok(null) : NotFound("Share");
});

app.MapGet("/api/captures", (int? pageSize) =>
{
    lock (gate) return Page(captures, 1, pageSize);
});

app.MapGet("/api/captures/{id}/file", (string id) =>
{
    lock (gate)
    {
        var capture = captures.FirstOrDefault(c => c.Id == id);
        return capture == null ? NotFound("Capture") : Results.Bytes(capture.Bytes, capture.MimeType);
    }
});

app.MapPut("/api/captures/{id}/file", async (string id, HttpRequest request) =>
{
    var file = request.HasFormContentType ? (await request.ReadFormAsync()).Files.GetFile("file") : null;
    if (file == null) return Fail(400, "no_file", "A multipart field named file is required");
    using var buffer = new MemoryStream();
    await file.CopyToAsync(buffer);
    lock (gate)
    {
        var index = captures.FindIndex(c => c.Id == id);
        if (index < 0) return NotFound("Capture");
        captures[index] = captures[index] with { MimeType = file.ContentType, Bytes = buffer.ToArray() };
        return Ok(captures[index]);
    }
});

app.Run();

static string Text(JsonElement body, string name) =>
    body.ValueKind == JsonValueKind.Object && body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String
        ? value.GetString()! : "";

record Capture(string Id, string Filename, string MimeType, [property: JsonIgnore] byte[] Bytes)
{
    public long SizeBytes => Bytes.Length;
}
