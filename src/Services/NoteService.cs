/*
 * Keeps the shared note list in AppState in step with the notes REST endpoints through ApiClient.
 * Loading replaces the list with one requested page of 50, creating inserts a locally built record
 * at the top, and deleting removes the matching item once the server call returns. Updating and
 * formatting leave the list alone; formatting only hands back the server's result. Each method
 * catches all exceptions and reports through AppState.Instance.StatusMessage instead of throwing,
 * so callers get null or nothing on failure.
 */
using System.Text.Json.Nodes;
using System.Windows.Threading;
using CoolTools.Models;

namespace CoolTools.Services;

public class NoteService
{
    private static readonly Lazy<NoteService> _instance = new(() => new NoteService());
    public static NoteService Instance => _instance.Value;

    public async Task LoadNotesAsync()
    {
        try
        {
            var response = await ApiClient.Instance.GetAsync<ApiResponse<NoteItem[]>>("/notes?pageSize=50");
            if (response?.Data != null)
            {
                // The collection is bound to UI, so it is replaced on the dispatcher thread; a
                // null response leaves the current list untouched.
                System.Windows.Application.Current.Dispatcher.Invoke(() =>
                {
                    AppState.Instance.Notes.Clear();
                    foreach (var note in response.Data)
                        AppState.Instance.Notes.Add(note);
                });
            }
        }
        catch { AppState.Instance.StatusMessage = "Failed to load notes"; }
    }

    public async Task<NoteItem?> CreateNoteAsync()
    {
        try
        {
            var response = await ApiClient.Instance.PostAsync<NoteCreateResponse>("/notes", new { title = "", content = "" });
            if (response.Data != null)
            {
                // The record is built from the server's id and CreatedAt, which fills both
                // timestamp slots, with empty title and content and unpinned; index 0 puts it
                // first in the list.
                var note = new NoteItem(response.Data.Id, "", "", false, null, response.Data.CreatedAt, response.Data.CreatedAt);
                AppState.Instance.Notes.Insert(0, note);
                return note;
            }
        }
        catch { AppState.Instance.StatusMessage = "Failed to create note"; }
        return null;
    }

    public async Task UpdateNoteAsync(string id, string? title = null, string? content = null, bool? pinned = null, string? color = null)
    {
        try
        {
            // Only arguments that are not null go into the body, so UpdateNoteAsync(id, pinned:
            // true) sends just {"pinned": true}.
            var body = new Dictionary<string, object>();
            if (title != null) body["title"] = title;
            if (content != null) body["content"] = content;
            if (pinned != null) body["pinned"] = pinned.Value;
            // An empty color is sent as an explicit JSON null rather than being left out.
            if (color != null) body["color"] = color == "" ? null! : color;
            await ApiClient.Instance.PutAsync<object>($"/notes/{id}", body);
        }
        catch { AppState.Instance.StatusMessage = "Failed to save note"; }
    }

    public async Task DeleteNoteAsync(string id)
    {
        try
        {
            // Local removal runs only if DeleteAsync returns without throwing; the loop stops at
            // the first matching Id, and a missing Id changes nothing.
            await ApiClient.Instance.DeleteAsync($"/notes/{id}");
            var list = AppState.Instance.Notes;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Id == id) { list.RemoveAt(i); return; }
            }
        }
        catch { AppState.Instance.StatusMessage = "Failed to delete note"; }
    }

    public async Task<NoteFormatResponse?> FormatNoteAsync(string title, string content)
    {
        try
        {
            var response = await ApiClient.Instance.PostAsync<NoteFormatResponse>("/notes/format", new { title, content });
            if (response?.Data != null)
                return response.Data;
            // The server's error message is shown when the response carries one, otherwise the
            // generic text.
            AppState.Instance.StatusMessage = response?.Error?.Message ?? "AI format failed";
            return null;
        }
        catch { AppState.Instance.StatusMessage = "AI format failed"; return null; }
    }
}
