/*
 * Tests the local store and app-wide state: seeding and reopening a database file, transaction
 * rollback and tombstones, settings and prefs with defaults on corrupt data, the single-instance
 * file hand-off and the chosen UI language. These tests share one scratch folder and static state,
 * which is why the collection runs without parallelism.
 */
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;
using Xunit;

namespace Lanbelix.Tests;

/// <summary>AppPaths is process-wide: every test that reads it shares one scratch folder.</summary>
[CollectionDefinition("workspace", DisableParallelization = true)]
public class WorkspaceCollection;

[Collection("workspace")]
public class StoreTests
{
    static StoreTests() => AppPaths.OverrideBaseDir(Path.Combine(Path.GetTempPath(), "lanbelix-tests-" + Environment.ProcessId));

    [Fact]
    public void SeedGoesIntoAFreshDatabaseAndReadsBack()
    {
        string path = Path.Combine(AppPaths.BaseDir, Guid.NewGuid() + ".lanbelix");
        // The seed is written through one connection and read through a new one on the same file,
        // so the reads show that it persisted.
        using (var db = new Database(path)) SeedData.Seed(db);
        using var again = new Database(path);
        Assert.Equal(new[] { "nb-arbeit", "nb-persoenlich", "nb-ideen", "nb-archiv" }, again.Notebooks().Select(n => n.Id));
        var notes = again.Notes();
        Assert.Equal(SeedData.Notes().Select(n => n.Id), notes.Select(n => n.Id));
        Assert.Equal(new[] { "editor", "roadmap" }, notes[0].Tags);
        Assert.Contains("| KW 28 | Editor-Prototyp |", notes[1].Body);
        var todos = again.Todos();
        Assert.Equal(8, todos.Count);
        Assert.Equal((Priority.Hoch, TodoGroup.Heute, "Heute"), (todos[0].Prio, todos[0].Group, todos[0].Due));
        Assert.True(todos[2].Done);
        Assert.Equal("ganztägig", again.Events()[4].Time);
    }

    [Fact]
    public void FailedTransactionLeavesNothing()
    {
        using var db = new Database(Path.Combine(AppPaths.BaseDir, Guid.NewGuid() + ".lanbelix"));
        // The exception escapes Transaction, and the notebook upserted inside it is rolled back.
        Assert.Throws<InvalidOperationException>(() => db.Transaction(() =>
        {
            db.UpsertNotebook(new Notebook { Id = "x", Name = "X" });
            throw new InvalidOperationException();
        }));
        Assert.Empty(db.Notebooks());
        // Deleting an id that never existed still records a tombstone for its kind and id, visible
        // from time 0.
        db.Delete("note", "n1");
        Assert.Equal(("note", "n1"), db.Tombstones(0).Select(t => (t.Kind, t.Id)).Single());
    }

    [Fact]
    public void SettingsAndPrefsLoadSaveAndFallBackOnCorruption()
    {
        using var db = new Database(Path.Combine(AppPaths.BaseDir, Guid.NewGuid() + ".lanbelix"));
        Assert.Equal("system", SettingsData.Load(db).Appearance);
        var s = new SettingsData { Appearance = Raw.Of(Appearance.Dark), Language = Raw.Of(AppLanguage.En), SelectedNoteId = "n1" };
        s.Save(db);
        // The saved JSON leaves out sidebarWidth, which this test never set.
        Assert.DoesNotContain("sidebarWidth", db.Meta("settings"));
        var back = SettingsData.Load(db);
        Assert.Equal((Appearance.Dark, AppLanguage.En, "n1"), (Raw.ToAppearance(back.Appearance), Raw.ToLanguage(back.Language), back.SelectedNoteId));
        // Unparseable settings fall back to defaults instead of throwing.
        db.SetMeta("settings", "{kaputt");
        Assert.Equal("split", SettingsData.Load(db).EditorMode);

        var prefs = new Prefs { EditorFontSize = 18, NotesSort = "Manual", ReadOnlyNotes = ["a"] };
        prefs.Save();
        Assert.Equal((18.0, "Manual", "a"), (Prefs.Load().EditorFontSize, Prefs.Load().NotesSort, Prefs.Load().ReadOnlyNotes.Single()));
        // Prefs live in a file under AppPaths; a corrupt file loads the defaults.
        File.WriteAllText(AppPaths.PrefsPath, "[not prefs");
        Assert.Equal(14, Prefs.Load().EditorFontSize);
    }

    [Fact]
    public async Task SecondStartHandsItsFilesToTheListener()
    {
        // HandOff returns false while nothing listens.
        Assert.False(SingleInstance.HandOff(["/tmp/none.md"]));
        var got = new TaskCompletionSource<List<string>>();
        SingleInstance.Listen(files => got.TrySetResult(files));
        try
        {
            // Blank entries are dropped, and paths with spaces arrive whole.
            Assert.True(SingleInstance.HandOff(["/tmp/a.md", " ", "/tmp/b c.md"]));
            Assert.Equal(new[] { "/tmp/a.md", "/tmp/b c.md" }, await got.Task.WaitAsync(TimeSpan.FromSeconds(5)));
        }
        finally { SingleInstance.Stop(); }
        Assert.False(SingleInstance.HandOff(["/tmp/a.md"]));
    }

    [Fact]
    public void LanguageFollowsTheChosenSetting()
    {
        LocState.Chosen = AppLanguage.En;
        Assert.Equal("Notes", AppViewKind.Notes.Label());
        LocState.Chosen = AppLanguage.De;
        Assert.Equal("Notizen", AppViewKind.Notes.Label());
        Assert.Equal("de", LocState.Culture.TwoLetterISOLanguageName);
        // Chosen is static, so it is reset to System for the other tests.
        LocState.Chosen = AppLanguage.System;
    }
}
