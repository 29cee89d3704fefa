/*
 * Drives the services against live servers: a CalDAV account through DavService, the cloud stub
 * through CloudService with end-to-end encryption and account rules, and AiEdit against a stub
 * message endpoint. Each test opens its own database file under a per-process temp folder. The
 * class joins the non-parallel workspace collection because AppPaths is process-wide. Changes are
 * pushed in the background, so tests await Pending or Sync before they read server state.
 */
using Lanbelix.Core;
using Lanbelix.Core.Model;
using Lanbelix.Core.Services;
using Lanbelix.Core.Store;
using Lanbelix.Core.Sync;
using Xunit;

namespace Lanbelix.Tests;

[Collection("workspace")]
public class ServiceTests
{
    static ServiceTests() => AppPaths.OverrideBaseDir(Path.Combine(Path.GetTempPath(), "lanbelix-tests-" + Environment.ProcessId));

    /// <summary>
    /// A GUID file name gives each test an empty database.
    /// </summary>
    private static Database NewDb() => new(Path.Combine(AppPaths.BaseDir, Guid.NewGuid() + ".lanbelix"));

    [Fact]
    public async Task CalendarChangesReachTheCalDavServer()
    {
        Servers.EnsureRadicale();
        using var db = NewDb();
        var dav = new DavService(db);
        var account = await dav.AddAccount(Servers.CalDav, Servers.CalDavUser, Servers.CalDavPassword);
        var cal = Assert.Single(dav.WritableCalendars, c => c.Href.EndsWith("/anna/kalender/"));
        var server = new CalDavClient(account, Servers.CalDavPassword);

        // A weekly series written by another client arrives with the sync.
        string uid = Guid.NewGuid().ToString();
        // (DayOfWeek + 6) % 7 counts the days since Monday, so this lands on the next Monday
        // strictly after today, at 09:00. On a Wednesday that count is 2, so 5 days are added; on
        // a Monday 7 are added.
        var monday = DateTime.Today.AddDays(7 - ((int)DateTime.Today.DayOfWeek + 6) % 7).AddHours(9);
        await server.PutEvent(cal.Href + uid + ".ics", ICal.Build(new CalEvent { Uid = uid, Summary = "Jour fixe", Start = monday, End = monday.AddHours(1) })
            .Replace("END:VEVENT", "RRULE:FREQ=WEEKLY;COUNT=4\r\nEND:VEVENT"), null);
        await dav.Sync();
        Assert.True(dav.Status.State == DavSyncState.Ok, dav.Status.Error);
        // The window runs from one day before to 40 days after, which covers all four weekly
        // instances across their 21 days.
        var series = dav.Occurrences(monday.AddDays(-1), monday.AddDays(40)).Where(e => e.Uid == uid).ToList();
        Assert.Equal(4, series.Count);

        var master = dav.Event(series[1].Id)!;
        var moved = series[1].Copy();
        moved.Summary = "Jour fixe (verlegt)";
        // The second instance becomes an override and the third an EXDATE. The master is fetched
        // again before the deletion, so the deletion works on the state that SaveOccurrence left.
        dav.SaveOccurrence(master, series[1].RecurrenceId!.Value, moved);
        dav.DeleteOccurrence(dav.Event(master.Id)!, series[2].RecurrenceId!.Value);

        dav.CreateEvent(cal.Id, "Zahnarzt " + uid, monday.AddHours(5), monday.AddHours(6), false, "Praxis", "");
        var single = dav.Events.Single(e => e.Summary == "Zahnarzt " + uid);
        single.Summary = "Zahnarzt, verschoben " + uid;
        dav.SaveEvent(single);
        // Saves are pushed in the background; awaiting Pending lets the status and the server copy
        // settle.
        await dav.Pending;
        Assert.True(dav.Status.State == DavSyncState.Ok, dav.Status.Error);

        var remote = await server.FetchEvents(cal.Href);
        string ics = remote.Single(r => r.Href.Contains(uid)).Ics;
        Assert.Equal("Jour fixe (verlegt)", ICal.Overrides(ics).Single().Instance.Summary);
        Assert.Contains("EXDATE", ics);
        Assert.Contains(remote, r => ICal.Parse(r.Ics)!.Summary == "Zahnarzt, verschoben " + uid);

        // Four instances minus the deleted third leave three, and the second shows the override's
        // summary.
        var shown = dav.Occurrences(monday.AddDays(-1), monday.AddDays(40)).Where(e => e.Uid == uid).Select(e => e.Summary).ToList();
        Assert.Equal(new[] { "Jour fixe", "Jour fixe (verlegt)", "Jour fixe" }, shown);

        dav.DeleteEvent(dav.Events.Single(e => e.Summary == "Zahnarzt, verschoben " + uid));
        await dav.Pending;
        Assert.DoesNotContain(await server.FetchEvents(cal.Href), r => r.Ics.Contains("Zahnarzt, verschoben " + uid));
    }

    [Fact]
    public async Task EncryptedSyncArrivesReadableOnASecondDevice()
    {
        var (app, url) = await Servers.Start(CloudStub.Server.Build([]));
        await using var _ = app;
        using var first = NewDb();
        SeedData.Seed(first);
        var one = new CloudService(first);
        await one.Connect("lea@example.org", "langes-passwort", register: true, confirmSwitch: false, url);
        // A workspace signed in before E2EE exists learns of the vault only from the server.
        using var laterDb = NewDb();
        var later = new CloudService(laterDb);
        await later.Connect("lea@example.org", "langes-passwort", false, false, url);
        string recovery = await one.SetupE2EE("tresor-passwort");
        // Vault saves need the unlocked key: Save returns true here and false on a locked device
        // below.
        var vault = new VaultService(first, one);
        Assert.True(vault.Save(new Credential { Title = "Bank", Username = "lea", Password = "pin-1234", Folder = "Finanzen" }));
        var note = first.Notes()[0];
        note.Body = "# Geheim\n\nnur für Lea";
        note.Tags = ["geheim", "bank"];
        // An edit moves the time forward, as the program does; the seed may stand later today.
        note.Updated = Math.Max(Database.Now, note.Updated + 0.001);
        first.UpsertNote(note, 0);
        await one.Sync();
        var laterNote = laterDb.Notes()[0];
        laterNote.Updated = Math.Max(Database.Now, laterNote.Updated) + 1;
        laterDb.UpsertNote(laterNote, 0);
        await later.Sync();
        Assert.True(later.Locked);

        // The server holds no plain text.
        var peek = new CloudClient(url, (await new CloudClient(url).Login("lea@example.org", "langes-passwort", "peek")).Token);
        var stored = (await peek.Sync(0, [])).Records;
        Assert.DoesNotContain(stored, r => r.Kind != "vault" && !CloudCrypto.IsEncrypted(r.Data));

        // Both unlock paths run on a fresh, seeded device. The note with the first device's id
        // must arrive decrypted, with its edited body and tags.
        foreach (var unlock in new Func<CloudService, Task<bool>>[] { c => c.UnlockE2EE("tresor-passwort"), c => c.UnlockE2EEWithRecoveryKey(recovery) })
        {
            using var second = NewDb();
            SeedData.Seed(second);
            var two = new CloudService(second);
            await two.Connect("lea@example.org", "langes-passwort", register: false, confirmSwitch: false, url);
            Assert.True(two.Locked);
            // While the device is locked, a vault save fails and a wrong passphrase does not
            // unlock it.
            Assert.False(new VaultService(second, two).Save(new Credential { Title = "x" }));
            Assert.False(await two.UnlockE2EE("falsch"));
            Assert.True(await unlock(two));
            Assert.Equal("# Geheim\n\nnur für Lea", second.Notes().Single(n => n.Id == note.Id).Body);
            Assert.Equal(note.Tags, second.Notes().Single(n => n.Id == note.Id).Tags);
            Assert.Equal("pin-1234", new VaultService(second, two).Credentials().Single().Password);
            Assert.Equal(("Finanzen", 1), new VaultService(second, two).Folders().Single());
        }

        // The change reaches the other device, which then rejects the old passphrase and accepts
        // the new one.
        Assert.True(await one.ChangeE2EEPassphrase("neues-passwort"));
        Assert.False(await later.UnlockE2EE("tresor-passwort"));
        Assert.True(await later.UnlockE2EE("neues-passwort"));
    }

    [Fact]
    public async Task AccountRulesOfTheCloud()
    {
        // A one-second trial lets the test see the account expire.
        var (app, url) = await Servers.Start(CloudStub.Server.Build([], trial: TimeSpan.FromSeconds(1)));
        await using var _ = app;
        using var db = NewDb();
        var cloud = new CloudService(db);
        await cloud.Connect("max@example.org", "langes-passwort", true, false, url);
        // The email check ignores case, so only a different address counts as a switch.
        Assert.False(cloud.LoginWouldSwitch("MAX@example.org"));
        Assert.True(cloud.LoginWouldSwitch("other@example.org"));
        var wrong = await Assert.ThrowsAsync<CloudException>(() => new CloudService(NewDb()).Connect("max@example.org", "falsch-falsch", false, false, url));
        Assert.Equal(401, wrong.StatusCode);

        db.UpsertNotebook(new Notebook { Id = "nb-x", Name = "Privat" });
        // Before a switch the local workspace is written to a backup file, which holds the
        // notebook just added.
        string backup = cloud.BackupForSwitch()!;
        Assert.Contains("Privat", File.ReadAllText(backup));
        File.Delete(backup);

        // 1.2 s is longer than the one-second trial, so Sync fails with 402 and the account reads
        // as inactive.
        await Task.Delay(1200);
        var expired = await Assert.ThrowsAsync<CloudException>(() => cloud.Sync());
        Assert.Equal(402, expired.StatusCode);
        Assert.False((await cloud.Account()).Active);

        // ContinueWith discards the outcome of the switch; the test only checks that the local
        // notebooks were cleared.
        await cloud.Connect("neu@example.org", "langes-passwort", true, confirmSwitch: true, url).ContinueWith(_ => { });
        Assert.Empty(db.Notebooks());
    }

    [Fact]
    public async Task AiEditThroughTheStandIn()
    {
        var (app, url) = await Servers.Start(AnthropicStub.Server.Build([]));
        await using var _ = app;
        // The environment variable points AiEdit at the stub's messages endpoint.
        Environment.SetEnvironmentVariable("LANBELIX_ANTHROPIC_URL", url + "/v1/messages");
        using var db = NewDb();
        Assert.False(AiEdit.HasKey(db));
        // Without a stored key Run throws, and the message mentions the API.
        var none = await Assert.ThrowsAsync<AnthropicException>(() => AiEdit.Run(db, "kürzer", "Text"));
        Assert.Contains("API", none.Message);
        db.SetMeta(AiEdit.KeyMeta, "sk-test");
        Assert.Contains("HALLO WELT", await AiEdit.Run(db, "groß", "hallo welt"));
    }
}
