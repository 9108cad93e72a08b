/*
 * Tests the update client: parsing a release JSON of the shape Release and Asset build, the feed
 * list and trusted-download rule with and without the feed override variable, and downloading a
 * setup from a file feed. The download checks size and hash and leaves no file behind on a
 * mismatch.
 */
using System.Text.Json;
using VelbeVel.Core;
using VelbeVel.Core.Updates;
using Xunit;

namespace VelbeVel.Tests;

public class UpdateTests
{
    /// <summary>
    /// 64 hex characters in uppercase; Parse stores the hash lowercased.
    /// </summary>
    const string Sha = "ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789ABCDEF0123456789";
    static readonly AppIdentity App = Temp.App;
    static readonly Version Current = new(1, 0, 0);

    static UpdateClient Client() => new(App, typeof(UpdateTests).Assembly);

    /// <summary>
    /// Anonymous object properties become the snake_case JSON fields; notes are padded with spaces
    /// to test trimming.
    /// </summary>
    static string Release(string tag, object[]? assets = null, bool draft = false, bool prerelease = false, string? page = null) =>
        JsonSerializer.Serialize(new { tag_name = tag, draft, prerelease, html_url = page, body = " notes ", assets = assets ?? [] });

    static object Asset(string name, string url, string? sha = null) =>
        new { name, browser_download_url = url, size = 10, sha256 = sha };

    [Fact]
    public void Parse_offers_only_a_newer_published_release_with_its_first_matching_setup()
    {
        var client = Client();
        // Drafts, prereleases, the same version and older ones all give null, with or without the
        // leading "v".
        Assert.Null(client.Parse(Release("v2.0.0", draft: true), Current));
        Assert.Null(client.Parse(Release("v2.0.0", prerelease: true), Current));
        Assert.Null(client.Parse(Release("v1.0.0"), Current));
        Assert.Null(client.Parse(Release("0.9.5"), Current));

        // The four-part tag yields 2.1.0, notes.txt is skipped, and of two setups with the same
        // name the first (a.exe) wins with its size and hash.
        var update = client.Parse(Release("v2.1.0.7", [
            Asset("notes.txt", "https://suite.example/dockpdf/download/notes.txt"),
            Asset("DockPDF-Setup-2.1.0.exe", "https://suite.example/dockpdf/download/a.exe", Sha),
            Asset("DockPDF-Setup-2.1.0.exe", "https://suite.example/dockpdf/download/b.exe"),
        ], page: "https://github.com/org/dockpdf/releases/tag/v2.1.0"), Current)!;
        Assert.Equal(new Version(2, 1, 0), update.Version);
        Assert.Equal(("https://suite.example/dockpdf/download/a.exe", 10L, Sha.ToLowerInvariant(), "notes"),
            (update.SetupUrl, update.SetupSize, update.SetupSha256, update.Notes));
        Assert.Equal("https://github.com/org/dockpdf/releases/tag/v2.1.0", update.PageUrl);

        // A malformed hash becomes null, and a page on a lookalike host is replaced by
        // ReleasesPage; the setup URL itself is kept, as trust is checked only at download.
        var odd = client.Parse(Release("v2.1.0", [Asset("DockPDF-Setup-2.1.0.exe", "https://x/a.exe", "not-a-hash")],
            page: "https://suite.example.evil/dockpdf"), Current)!;
        Assert.Equal(("https://x/a.exe", null), (odd.SetupUrl, odd.SetupSha256));
        Assert.Equal(client.ReleasesPage, odd.PageUrl);
    }

    [Fact]
    public void Feeds_and_trusted_downloads_follow_the_override()
    {
        var client = Client();
        // Without the override there are three feeds in order, and only URLs under the app's
        // download paths or its repo's releases/download are trusted, not file URLs.
        using (new Env(("VVTEST_UPDATE_FEED", null)))
        {
            Assert.Equal(["https://suite.example/dockpdf/latest.json", "https://mirror.example/dockpdf/latest.json",
                "https://api.github.com/repos/org/dockpdf/releases/latest"], client.Feeds);
            Assert.True(client.IsTrustedDownload("https://suite.example/dockpdf/download/DockPDF-Setup-2.0.0.exe"));
            Assert.True(client.IsTrustedDownload("https://mirror.example/dockpdf/download/DockPDF-Setup-2.0.0.exe"));
            Assert.True(client.IsTrustedDownload("https://github.com/org/dockpdf/releases/download/v2/DockPDF-Setup-2.0.0.exe"));
            Assert.False(client.IsTrustedDownload("https://suite.example/dockpdf/DockPDF-Setup-2.0.0.exe"));
            Assert.False(client.IsTrustedDownload("https://github.com/org/other/releases/download/v2/x.exe"));
            Assert.False(client.IsTrustedDownload("file:///tmp/DockPDF-Setup-2.0.0.exe"));
        }
        // With the override, it is the only feed and file URLs become trusted.
        using (new Env(("VVTEST_UPDATE_FEED", "file:///tmp/feed.json")))
        {
            Assert.Equal(["file:///tmp/feed.json"], client.Feeds);
            Assert.True(client.IsTrustedDownload("file:///tmp/DockPDF-Setup-2.0.0.exe"));
        }
    }

    [Fact]
    public async Task A_file_feed_brings_the_setup_and_a_wrong_size_or_hash_leaves_nothing()
    {
        var folder = Temp.Folder();
        using var env = new Env(("VVTEST_UPDATE_FEED", Temp.Feed(folder, "v2.0.0", "DockPDF-Setup-2.0.0.exe")));
        var client = Client();
        var update = (await client.CheckAsync(Current))!;
        Assert.Equal(new Version(2, 0, 0), update.Version);

        var seen = new List<double>();
        // SyncProgress reports inline, so seen is complete when the await returns, and the last
        // value is 1.0.
        var setup = await client.DownloadSetupAsync(update, new SyncProgress(seen.Add));
        Assert.Equal(File.ReadAllBytes(Path.Combine(folder, "DockPDF-Setup-2.0.0.exe")), File.ReadAllBytes(setup));
        Assert.Equal(1.0, seen[^1]);
        File.Delete(setup);

        // Each record copy changes only the size (by one) or the hash; both throw IOException and
        // leave neither the setup nor its ".part" file.
        foreach (var wrong in new[] { update with { SetupSize = update.SetupSize + 1 }, update with { SetupSha256 = new string('0', 64) } })
        {
            await Assert.ThrowsAsync<IOException>(() => client.DownloadSetupAsync(wrong, null));
            Assert.False(File.Exists(setup));
            Assert.False(File.Exists(setup + ".part"));
        }
        // A host outside the trusted list throws InvalidOperationException.
        var foreign = update with { SetupUrl = "https://elsewhere.example/DockPDF-Setup-2.0.0.exe" };
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.DownloadSetupAsync(foreign, null));
    }

    /// <summary>
    /// Progress&lt;T&gt; would post callbacks through a synchronization context or the thread pool;
    /// this class calls the action directly instead.
    /// </summary>
    sealed class SyncProgress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }
}
