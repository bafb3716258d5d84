/*
 * Tests the infrastructure stores against real files in a TempFolder. It covers merging two copies
 * of a licence record, carrying a talk marker from one run to the next, keeping a capped list of
 * recent decks with thumbnails, and writing, listing and retiring slides recovery copies.
 */
using RALVALIA.Core.Licensing;
using RALVALIA.Core.Session;
using RALVALIA.Infrastructure.Licensing;
using RALVALIA.Infrastructure.Session;
using RALVALIA.Infrastructure.Slides;

namespace RALVALIA.Tests.Infrastructure;

public sealed class StoreTests
{
    [Fact]
    public void LicenceRecordCopiesMergeToTheLaterHighWaterAndKeepAWithdrawal()
    {
        var early = DateTimeOffset.Parse("2026-01-01T00:00:00Z");
        // Both copies bind the same token. The mirror is three days further on and also carries a
        // withdrawal.
        var file = LicenseRecord.Empty with { BoundTokenHash = "t", HighWater = early };
        var mirror = LicenseRecord.Empty with { BoundTokenHash = "t", HighWater = early.AddDays(3), WithdrawnTokenHash = "w" };

        // The merge keeps the later HighWater (early plus 3 days) and the mirror's withdrawal
        // hash. With a null mirror it returns the file record instance itself.
        var merged = DpapiLicenseStore.Reconcile(file, mirror);

        Assert.Equal(early.AddDays(3), merged.HighWater);
        Assert.Equal("w", merged.WithdrawnTokenHash);
        Assert.Same(file, DpapiLicenseStore.Reconcile(file, null));
    }

    [Fact]
    public void AMissingLicenceFileReadsAsNoLicence()
    {
        using var folder = new TempFolder();
        // Neither the "none" folder nor the file exists, and Load returns StoredLicense.Empty
        // rather than throwing.
        Assert.Equal(StoredLicense.Empty, new DpapiLicenseStore(Path.Combine(folder.Path, "none", "license.dat")).Load());
    }

    [Fact]
    public void TheTalkMarkerOfAnInterruptedTalkIsReadByTheNextRun()
    {
        using var folder = new TempFolder();
        var now = DateTimeOffset.UtcNow;
        var talk = new TalkMarkerRecord(TalkMarkerPhase.Talk, Guid.NewGuid(), now, new TalkMarkerSnapshot(12, "w", "s"));
        // The first writer is disposed before the second is opened, as when one run ends and the
        // next begins. Flush reports true once the write lands within 5 seconds.
        using (var first = new TalkLiveMarkerFile(folder.Path))
        {
            first.Write(talk);
            Assert.True(first.Flush(TimeSpan.FromSeconds(5)));
            Assert.Equal(0, first.FailedWrites);
        }

        using var next = new TalkLiveMarkerFile(folder.Path);
        // ReadPreviousRun is given the current time: one minute on, the record comes back equal to
        // what was written.
        Assert.Equal(talk, next.ReadPreviousRun(now.AddMinutes(1)));
        // A day later the marker is no longer offered and its file goes.
        Assert.Null(next.ReadPreviousRun(now.AddDays(2)));
        Assert.False(File.Exists(next.FilePath));
    }

    [Fact]
    public async Task RecentDecksShowTheFiveNewestThatStillExist()
    {
        using var folder = new TempFolder();
        using var recents = new RecentDecks(Path.Combine(folder.Path, "Slides"));
        // Seven files deck0 to deck6 are remembered in that order, each with a one-byte thumbnail.
        var decks = Enumerable.Range(0, 7).Select(index => Path.Combine(folder.Path, $"deck{index}.pptx")).ToList();
        foreach (var deck in decks)
        {
            File.WriteAllText(deck, "");
            await recents.RememberAsync(deck, new byte[] { 1 });
        }
        File.Delete(decks[6]);
        // After deck6 is deleted and deck0 is remembered again, the newest-first list reads deck0,
        // deck5, deck4, deck3, deck2. The missing deck6 is skipped and the list is cut at five.
        await recents.RememberAsync(decks[0]);

        var shown = await recents.ListAsync();

        Assert.Equal([decks[0], decks[5], decks[4], decks[3], decks[2]], shown.Select(deck => deck.Path));
        Assert.NotNull(shown[1].ThumbnailPath);
        // Forgetting deck5 removes both its list entry and its thumbnail file.
        await recents.ForgetAsync(decks[5]);
        Assert.False(File.Exists(recents.ThumbnailPathFor(decks[5])));
        Assert.DoesNotContain(decks[5], (await recents.ListAsync()).Select(deck => deck.Path));
    }

    [Fact]
    public async Task RecoveryCopiesAreWrittenWholeListedAndRetired()
    {
        using var folder = new TempFolder();
        using var store = new SlidesRecoveryStore(folder.Path);
        // The second write throws after writing "half", and the stored copy still reads "copy", so
        // a failed write leaves the earlier copy whole.
        await store.WriteAsync("deck1", path => File.WriteAllTextAsync(path, "copy"));
        await Assert.ThrowsAsync<InvalidOperationException>(() =>
            store.WriteAsync("deck1", async path => { await File.WriteAllTextAsync(path, "half"); throw new InvalidOperationException(); }));

        var copy = Assert.Single(store.Candidates());
        Assert.Equal("deck1", copy.Id);
        Assert.Equal("copy", File.ReadAllText(copy.Path));
        // An id that climbs out of the store folder is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => store.PathFor("../deck"));

        // Retire moves the copy into the Archive subfolder, so it no longer appears among the
        // candidates.
        store.Retire("deck1");
        Assert.Empty(store.Candidates());
        Assert.Single(Directory.GetFiles(Path.Combine(folder.Path, "Archive")));
    }
}
