/*
 * Runs the services the way the windows do, against one server and sign-in shared through the
 * "Server" collection fixture. xUnit runs the tests of one collection one at a time, but they
 * share the server's data and the AppState and Settings singletons. For that reason each test uses
 * its own ids and checks the server again through ApiClient. One test empties the saved token and
 * signs in again before it ends, so later tests still send a valid token.
 */
using System.Net.Http;
using CoolTools.Models;
using CoolTools.Properties;
using CoolTools.Services;
using Xunit;

namespace CoolTools.Tests;

/// <summary>
/// The jobs as the windows run them, through the program's services against the stand-in server.
/// </summary>
[Collection("Server")]
public class ServiceTests(ServerFixture server)
{
    private static AppState State => AppState.Instance;

    [Fact]
    public async Task SignInKeepsAnIssuedTokenAndRefusesAnUnknownOne()
    {
        // With the saved token empty, later calls send no Authorization header and the server
        // answers 401.
        Settings.Default.AuthToken = "";
        await AuthService.Instance.HandleCallbackAsync("never-issued");
        Assert.Equal("Sign-in failed", State.StatusMessage);
        // The refused callback leaves the saved token unchanged, which is still "" here.
        Assert.Equal("", Settings.Default.AuthToken);
        Assert.Null(await NoteService.Instance.CreateNoteAsync());
        Assert.Equal("Failed to create note", State.StatusMessage);

        // A freshly issued token signs in again, so the tests that follow still have a valid
        // session.
        var token = await server.IssueTokenAsync();
        await AuthService.Instance.HandleCallbackAsync(token);
        Assert.Equal("Signed in", State.StatusMessage);
        Assert.Equal(token, Settings.Default.AuthToken);
        Assert.NotNull(await NoteService.Instance.CreateNoteAsync());
    }

    [Fact]
    public async Task NotesAreCreatedChangedFieldByFieldAndDeleted()
    {
        var note = await NoteService.Instance.CreateNoteAsync();
        Assert.NotNull(note);
        // Same, not Equal: the returned object itself is the first entry of Notes.
        Assert.Same(note, State.Notes[0]);

        await NoteService.Instance.UpdateNoteAsync(note.Id, "Groceries", "milk", pinned: true, color: "#FEF3C7");
        // The server sets updatedAt on each PUT, so the local UpdatedAt is copied in and every
        // other field must match.
        Assert.Equal(note with { Title = "Groceries", Content = "milk", Pinned = true, Color = "#FEF3C7" },
            (await ServerNote(note.Id))! with { UpdatedAt = note.UpdatedAt });

        // Only the colour is sent, and "" clears it.
        await NoteService.Instance.UpdateNoteAsync(note.Id, color: "");
        var saved = await ServerNote(note.Id);
        // The title and pin are unchanged because only the colour was sent.
        Assert.Equal(("Groceries", true, null), (saved!.Title, saved.Pinned, saved.Color));

        await NoteService.Instance.DeleteNoteAsync(note.Id);
        Assert.DoesNotContain(State.Notes, n => n.Id == note.Id);
        Assert.Null(await ServerNote(note.Id));

        // The note is already gone, so the server answers 404 and the service reports the failure.
        await NoteService.Instance.DeleteNoteAsync(note.Id);
        Assert.Equal("Failed to delete note", State.StatusMessage);
    }

    [Fact]
    public async Task FormatTidiesANoteAndShowsTheServersMessageWhenItCannot()
    {
        // The trailing spaces go and the four blank lines become one. Because the title is empty,
        // the first line "  Groceries", trimmed, becomes the title, and "milk\neggs" is what
        // remains.
        var formatted = await NoteService.Instance.FormatNoteAsync("", "  Groceries  \n\n\n\nmilk   \neggs\n\n");
        Assert.Equal(new NoteFormatResponse("Groceries", "milk\neggs"), formatted);

        // Both fields are blank after trimming, so the server replies with success false under
        // status 200. ApiClient does not throw, and the server's message ends up in StatusMessage.
        Assert.Null(await NoteService.Instance.FormatNoteAsync(" ", " \n "));
        Assert.Equal("Nothing to format", State.StatusMessage);
    }

    [Fact]
    public async Task SharesAreToggledDeletedAndLinkedInFull()
    {
        // The list is filled directly through ApiClient, not through ShareService, so the state it
        // holds is exactly what the server lists.
        var listed = await ApiClient.Instance.GetAsync<ApiResponse<ShareItem[]>>($"/shares?page=1&pageSize={ShareService.MaxShares}");
        State.Shares.Clear();
        foreach (var share in listed!.Data!) State.Shares.Add(share);

        await ShareService.Instance.ToggleActiveAsync("share-disabled", true);
        Assert.Equal("Active", State.Shares.Single(s => s.Id == "share-disabled").Status);
        Assert.True((await ServerShares()).Single(s => s.Id == "share-disabled").IsActive);

        Assert.True(await ShareService.Instance.DeleteShareAsync("share-expired"));
        Assert.DoesNotContain(State.Shares, s => s.Id == "share-expired");
        Assert.DoesNotContain(await ServerShares(), s => s.Id == "share-expired");

        // A second delete of the same share gets 404, so the method returns false.
        Assert.False(await ShareService.Instance.DeleteShareAsync("share-expired"));
        Assert.Equal("Failed to delete share", State.StatusMessage);

        // The fixture saved ServerUrl with a trailing slash, and the link must still have a single
        // slash before /s.
        Assert.Equal(server.BaseUrl + "/s/welcome-shot", ShareService.Instance.GetFullShareUrl("welcome-shot"));
    }

    [Fact]
    public async Task ReplaceUploadSwapsTheCapturesFileAndFailsForAnUnknownOne()
    {
        byte[] annotated = [0x89, (byte)'P', (byte)'N', (byte)'G', 1, 2, 3, 4, 5];
        var result = await ApiClient.Instance.ReplaceUploadAsync("welcome", annotated, "welcome.png", "image/png");
        // Record equality checks the name, type and size, which is 9 bytes here.
        Assert.Equal(new CaptureItem("welcome", "welcome.png", "image/png", annotated.Length), result!.Data);
        Assert.Equal(annotated, await ApiClient.Instance.GetBytesAsync("/captures/welcome/file"));

        // The server answers 404 for an unknown capture, and EnsureSuccessStatusCode turns that
        // into this exception.
        await Assert.ThrowsAsync<HttpRequestException>(
            () => ApiClient.Instance.ReplaceUploadAsync("missing", annotated, "missing.png", "image/png"));
    }

    /// <summary>
    /// Only the first 50 notes, newest first, are searched, and null means the note is not among
    /// them.
    /// </summary>
    private static async Task<NoteItem?> ServerNote(string id) =>
        (await ApiClient.Instance.GetAsync<ApiResponse<NoteItem[]>>("/notes?pageSize=50"))!.Data!.SingleOrDefault(n => n.Id == id);

    private static async Task<ShareItem[]> ServerShares() =>
        (await ApiClient.Instance.GetAsync<ApiResponse<ShareItem[]>>("/shares?page=1&pageSize=100"))!.Data!;
}
