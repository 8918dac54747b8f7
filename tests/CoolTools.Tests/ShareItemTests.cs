/*
 * Checks ShareItem's computed Status and ExpiresAtLabel against fixed inputs. The Status cases fix
 * a precedence: an inactive share reports Disabled even when it is past expiry and at its download
 * cap, and a past expiry reports Expired before a reached cap. Unparsable expiry text, or no
 * limits at all, yields Active.
 */
using System.Globalization;
using CoolTools.Models;
using Xunit;

namespace CoolTools.Tests;

public class ShareItemTests
{
    /// <summary>
    /// Only the activity, expiry and download fields vary between cases; every other constructor
    /// argument stays fixed.
    /// </summary>
    private static ShareItem Share(bool isActive, string? expiresAt, int? maxDownloads, int downloadCount) =>
        new("s1", "c1", null, "slug", false, expiresAt, maxDownloads, downloadCount, isActive, "", "");

    [Theory]
    [InlineData(false, "2000-01-01T00:00:00Z", 1, 1, "Disabled")]
    [InlineData(true, "2000-01-01T00:00:00Z", 1, 1, "Expired")]
    [InlineData(true, "2999-01-01T00:00:00Z", 1, 1, "Exhausted")]
    [InlineData(true, "not a date", 1, 0, "Active")]
    [InlineData(true, null, null, 9, "Active")]
    public void StatusChecksDisabledThenExpiryThenDownloads(bool isActive, string? expiresAt, int? maxDownloads, int downloadCount, string status)
    {
        Assert.Equal(status, Share(isActive, expiresAt, maxDownloads, downloadCount).Status);
    }

    [Fact]
    public void ExpiresAtLabelShowsADateTheRawTextOrNothing()
    {
        var culture = CultureInfo.CurrentCulture;
        // Invariant culture pins the month name and date layout so "Jun 15, 2030" matches on any
        // machine, and the finally block restores the caller's culture.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try
        {
            Assert.Equal("Jun 15, 2030", Share(true, "2030-06-15T12:00:00Z", null, 0).ExpiresAtLabel);
            Assert.Equal("next week", Share(true, "next week", null, 0).ExpiresAtLabel);
            // Whitespace-only text gives null, unlike unparsable text such as "next week", which
            // comes back unchanged.
            Assert.Null(Share(true, " ", null, 0).ExpiresAtLabel);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
