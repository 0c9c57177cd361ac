/*
 * Exercises HistoryStore and NotesStore by making changes and then loading fresh instances, so
 * each check confirms what was written to disk, not just what is held in memory. Both stores load
 * a corrupt file as empty without throwing. Each test works inside its own TempData.
 */
using Fenvavik.Core;

namespace Fenvavik.Tests;

public class NotesAndHistoryTests
{
    [Fact]
    public void HistoryIsKeptAndCapped()
    {
        using var data = new TempData();
        var history = HistoryStore.Load();
        // 201 entries against a cap of 200, so the oldest entry is dropped and the kept list
        // starts at number 2.
        for (int i = 1; i <= 201; i++) history.Add("Code.exe", @"C:\Apps\Code.exe", $"entry number {i}");

        var kept = HistoryStore.Load().Entries();
        Assert.Equal(200, kept.Count);
        Assert.Equal("entry number 2", kept[0].Text);
        Assert.Equal("entry number 201", kept[^1].Text);
        // WordCount counts "entry number 201" as three words.
        Assert.Equal(3, kept[^1].WordCount);
        Assert.Equal(@"C:\Apps\Code.exe", kept[^1].AppPath);

        history.Delete(kept[0].Id);
        Assert.DoesNotContain(HistoryStore.Load().Entries(), e => e.Id == kept[0].Id);
        history.Clear();
        Assert.Empty(HistoryStore.Load().Entries());

        // A history file that can't be parsed loads as empty instead of failing.
        File.WriteAllText(Storage.PathTo("history.json"), "{ not json");
        Assert.Empty(HistoryStore.Load().Entries());
    }

    [Fact]
    public void ANoteIsCapturedAndShownOnTheShelf()
    {
        using var data = new TempData();
        var store = NotesStore.Load();
        int changes = 0;
        store.Changed += () => changes++;

        var first = store.Add("buy milk", "slack.exe", @"C:\Apps\slack.exe")!;
        var second = store.Add("call Sam", null, null)!;
        Assert.Equal(2, changes);
        // The shelf lists the newest note first.
        Assert.Equal([second.Id, first.Id], store.Shelf().Select(n => n.Id));

        store.SetPinTop(true);
        store.SetPinned(first.Id, true);
        // With pin-top on, the pinned older note moves above the newer one.
        Assert.Equal([first.Id, second.Id], store.Shelf().Select(n => n.Id));

        store.SetShowDone(false);
        store.SetDone(first.Id, true);
        // With show-done off, the done note leaves the shelf, although Notes still lists it after
        // a reload.
        Assert.Equal([second.Id], store.Shelf().Select(n => n.Id));

        var again = NotesStore.Load();
        Assert.Equal([second.Id, first.Id], again.Notes().Select(n => n.Id));
        Assert.True(again.Notes()[1] is { Done: true, Pinned: true, AppName: "slack.exe" });
        Assert.Equal([second.Id], again.Shelf().Select(n => n.Id));
    }

    [Fact]
    public void NotesKeepTheirRulesAndTheShelfItsPlace()
    {
        using var data = new TempData();
        var store = NotesStore.Load();
        Assert.Null(store.ShelfSize);
        Assert.Null(store.ShelfPosition);
        int changes = 0;
        store.Changed += () => changes++;

        // A note of only whitespace is refused, returns null and raises no Changed.
        Assert.Null(store.Add("  \n", null, null));
        Assert.Equal(0, changes);
        Assert.Equal(0, store.Count);

        store.Add("Ship it", null, null);
        // Has matches the exact text, so a change of case or a trailing space does not match.
        Assert.True(store.Has("Ship it"));
        Assert.False(store.Has("ship it"));
        Assert.False(store.Has("Ship it "));

        store.SetShelfVisible(false);
        store.SetShelfMinimized(true);
        store.SetCardLayout(true);
        store.SaveShelfSize(320.5, 480);
        store.SaveShelfPosition(-1200, 40);
        var again = NotesStore.Load();
        Assert.False(again.ShelfVisible);
        Assert.True(again.ShelfMinimized);
        Assert.True(again.CardLayout);
        // The saved size keeps its fraction and the position keeps its negative x after a reload.
        Assert.Equal((320.5, 480.0), again.ShelfSize);
        Assert.Equal((-1200, 40), again.ShelfPosition);

        again.Clear();
        Assert.Equal(0, NotesStore.Load().Count);

        // A truncated notes file loads with no notes.
        File.WriteAllText(Storage.PathTo("notes.json"), "[1, 2");
        Assert.Equal(0, NotesStore.Load().Count);
    }
}
