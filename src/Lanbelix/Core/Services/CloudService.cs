using System.Globalization;
using System.Text.Json.Nodes;
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;
using Lanbelix.Core.Sync;

namespace Lanbelix.Core.Services;

/// <summary>
/// Lanbelix Cloud: Anmeldung, Sync der lokalen Datensätze als <see cref="CloudRecord"/>s und die
/// Ende-zu-Ende-Verschlüsselung. Mit E2EE geht jeder Datensatz mit CloudCrypto versiegelt hinaus;
/// der Hauptschlüssel liegt nur im Speicher und ist zugleich der Schlüssel des Tresors.
/// </summary>
public sealed class CloudService
{
    /// <summary>
    /// The vault record uses this string as both kind and id; Apply handles it before the Kinds
    /// check.
    /// </summary>
    private const string VaultKind = "vault";
    /// <summary>
    /// Only these kinds are applied by Apply and have update times loaded in Exchange; any other
    /// pulled kind except the vault is ignored.
    /// </summary>
    private static readonly string[] Kinds = ["notebook", "note", "todo", "event", "credential"];
    private readonly Database _db;

    public CloudService(Database db) => _db = db;

    /// <summary>Der E2EE-Hauptschlüssel; null, solange nicht eingerichtet oder entsperrt.</summary>
    public byte[]? MasterKey { get; private set; }

    public string BaseUrl => _db.Meta("cloud_base") ?? CloudClient.DefaultBaseUrl;
    public string Email => _db.Meta("cloud_email") ?? "";
    /// <summary>
    /// SignOut deletes only the token, so email, owner and cursor survive a sign-out.
    /// </summary>
    public bool SignedIn => _db.Meta("cloud_token") is { Length: > 0 };
    /// <summary>
    /// Depends only on a stored vault document, not on the key; Locked is the case where the vault
    /// is known but the key has not been opened.
    /// </summary>
    public bool E2EEEnabled => _db.Meta("cloud_vault") != null;
    public bool Locked => E2EEEnabled && MasterKey == null;

    /// <summary>
    /// A new client is built per call from the current meta values, so a changed base or token
    /// takes effect on the next call.
    /// </summary>
    private CloudClient Client() => new(BaseUrl, _db.Meta("cloud_token"));

    /// <summary>Liegen hier schon die Daten eines anderen Kontos?</summary>
    public bool LoginWouldSwitch(string email) =>
        _db.Meta("cloud_owner") is { } owner && !owner.Equals(email.Trim(), StringComparison.OrdinalIgnoreCase);

    public async Task Connect(string email, string password, bool register, bool confirmSwitch, string server)
    {
        var client = new CloudClient(server.Length > 0 ? server : CloudClient.DefaultBaseUrl);
        var session = register
            ? await client.Register(email.Trim(), password, Environment.MachineName)
            : await client.Login(email.Trim(), password, Environment.MachineName);
        // Beim Wechsel werden die Daten des anderen Kontos lokal entfernt.
        if (confirmSwitch) _db.ClearSynced();
        // After this the key must be opened through Unlock before sealed records are pushed or
        // encrypted records applied.
        MasterKey = null;
        _db.SetMeta("cloud_base", client.BaseUrl);
        _db.SetMeta("cloud_token", session.Token);
        _db.SetMeta("cloud_email", email.Trim());
        // LoginWouldSwitch compares the next login's email against this value.
        _db.SetMeta("cloud_owner", email.Trim());
        await Sync();
    }

    public async Task SignOut()
    {
        // If Logout throws, the token and key stay as they were.
        await Client().Logout();
        _db.DeleteMeta("cloud_token");
        MasterKey = null;
    }

    public Task<CloudAccountInfo> Account() => Client().Account();

    /// <summary>Jeden lokalen Datensatz als CloudRecord-JSON in eine Datei unter Dokumente; ihr Pfad, sonst null.</summary>
    public string? BackupForSwitch() => DataExport.Backup(LocalRecords(-1, seal: false));

    // MARK: — Sync

    /// <summary>
    /// Schiebt die Änderungen seit dem letzten Lauf und wendet die gezogenen an. Der erste Lauf zieht
    /// nur, und der Serverstand gewinnt: so ist ein schon eingerichtetes E2EE bekannt, bevor etwas
    /// hinausgeht. Gesperrt wird nur gezogen.
    /// </summary>
    public async Task<CloudSyncResult?> Sync()
    {
        if (!SignedIn) return null;
        // A missing cursor reads as -1 and marks the first run.
        long cursor = long.Parse(_db.Meta("cloud_cursor") ?? "-1", CultureInfo.InvariantCulture);
        // The first run pulls from 0 with force, so server versions replace local ones regardless
        // of time and a vault record is stored before anything is pushed.
        if (cursor < 0) cursor = (await Exchange(0, [], force: true)).Cursor;
        // Taken before the records are collected, so a change made during the run gets a later
        // time and goes out on the next run.
        double startedAt = Database.Now;
        // A missing push time reads as -1, so every record with a time above -1 counts as changed
        // and goes out.
        double pushedAt = double.Parse(_db.Meta("cloud_pushed_at") ?? "-1", CultureInfo.InvariantCulture);
        var outgoing = Locked ? [] : LocalRecords(pushedAt, seal: true);
        // Ist hier noch kein Tresor bekannt, wird erst gezogen: hat das Konto inzwischen E2EE, geht nichts im Klartext hinaus.
        var pulled = E2EEEnabled ? null : await Exchange(cursor, [], force: false);
        // Locked is evaluated again here: if the pull above just revealed a vault, the unsealed
        // records from the previous step are replaced by an empty list and nothing goes out in
        // plaintext.
        var result = await Exchange(pulled?.Cursor ?? cursor, Locked ? [] : outgoing, force: false);
        // The push time advances only when not locked, so records held back while locked still go
        // out after unlocking.
        if (!Locked) _db.SetMeta("cloud_pushed_at", startedAt.ToString("R", CultureInfo.InvariantCulture));
        // When two exchanges ran, the caller gets the records of both.
        return pulled == null ? result : result with { Records = [.. pulled.Records, .. result.Records] };
    }

    private async Task<CloudSyncResult> Exchange(long cursor, List<CloudRecord> outgoing, bool force)
    {
        var result = await Client().Sync(cursor, outgoing);
        // Update times are read per kind before anything is applied, so Apply compares against the
        // local state from before this exchange.
        var times = Kinds.ToDictionary(k => k, _db.UpdatedTimes);
        _db.Transaction(() =>
        {
            foreach (var r in result.Records) Apply(r, force, times);
        });
        // The cursor is stored only after the records were applied.
        _db.SetMeta("cloud_cursor", result.Cursor.ToString(CultureInfo.InvariantCulture));
        return result;
    }

    /// <summary>Alles, was seit <paramref name="since"/> geändert oder gelöscht wurde.</summary>
    private List<CloudRecord> LocalRecords(double since, bool seal)
    {
        var list = new List<CloudRecord>();
        void Add(string kind, string id, double updated, Dictionary<string, object?> data)
        {
            // With since -1, as in BackupForSwitch, every record passes.
            if (updated <= since) return;
            // Sealed only when asked and a key is open; otherwise the data goes out as plain
            // fields.
            list.Add(new CloudRecord(kind, id, updated, false, seal && MasterKey != null ? CloudCrypto.Encrypt(data, MasterKey, kind, id) : data));
        }
        // Notes and credentials carry their own update time; these three kinds take theirs from
        // the database's update times.
        var times = new[] { "notebook", "todo", "event" }.ToDictionary(k => k, _db.UpdatedTimes);
        foreach (var nb in _db.Notebooks())
            Add("notebook", nb.Id, times["notebook"][nb.Id], new()
            {
                ["name"] = nb.Name, ["color"] = nb.ColorHex, ["folder_id"] = nb.FolderId, ["position"] = nb.Position, ["avatar"] = nb.Avatar,
            });
        var notes = _db.Notes();
        // The position is the index in the returned list order, and Apply hands it back to the
        // upsert.
        for (int i = 0; i < notes.Count; i++)
            Add("note", notes[i].Id, notes[i].Updated, new()
            {
                ["title"] = notes[i].Title, ["notebook_id"] = notes[i].NotebookId, ["tags"] = notes[i].Tags, ["body"] = notes[i].Body,
                ["type"] = notes[i].Type, ["created"] = notes[i].Created, ["hide_preview"] = notes[i].HidePreview, ["position"] = i,
            });
        var todos = _db.Todos();
        for (int i = 0; i < todos.Count; i++)
            Add("todo", todos[i].Id, times["todo"][todos[i].Id], new()
            {
                ["text"] = todos[i].Text, ["done"] = todos[i].Done, ["due"] = todos[i].Due, ["prio"] = Raw.Of(todos[i].Prio),
                ["tag"] = todos[i].Tag, ["group"] = Raw.Of(todos[i].Group), ["hide_preview"] = todos[i].HidePreview, ["position"] = i,
            });
        var events = _db.Events();
        for (int i = 0; i < events.Count; i++)
            Add("event", events[i].Id, times["event"][events[i].Id], new()
            {
                ["time"] = events[i].Time, ["title"] = events[i].Title, ["color"] = events[i].ColorHex, ["weekday"] = events[i].Weekday, ["position"] = i,
            });
        // Credential blobs go out as stored, sealed once more with CloudCrypto when sealing
        // applies.
        foreach (var (id, blob, updated) in _db.CredentialBlobs())
            Add("credential", id, updated, new() { ["blob"] = blob });
        // Tombstones carry no data and are never sealed.
        foreach (var (kind, id, updated) in _db.Tombstones(since))
            list.Add(new CloudRecord(kind, id, updated, true, []));
        return list;
    }

    private void Apply(CloudRecord r, bool force, Dictionary<string, Dictionary<string, double>> times)
    {
        if (r.Kind == VaultKind)
        {
            // The vault record skips the time check, and a deleted vault record changes nothing.
            if (!r.Deleted) _db.SetMeta("cloud_vault", r.Str("vault"));
            return;
        }
        if (!Kinds.Contains(r.Kind)) return;
        // Eine neuere lokale Fassung gewinnt; sie geht beim nächsten Lauf hinaus.
        if (!force && times[r.Kind].TryGetValue(r.Id, out double mine) && mine > r.Updated) return;
        if (r.Deleted) { _db.Remove(r.Kind, r.Id); return; }
        var data = r.Data;
        if (CloudCrypto.IsEncrypted(data))
        {
            // Was sich nicht öffnen lässt, wird übersprungen, nicht gelöscht.
            if (MasterKey == null || CloudCrypto.Decrypt(data, MasterKey, r.Kind, r.Id) is not { } open) return;
            data = open;
        }
        // Wraps the opened data so Str, Int and Dbl read the decrypted fields.
        var d = new CloudRecord(r.Kind, r.Id, r.Updated, false, data);
        switch (r.Kind)
        {
            case "notebook":
                _db.UpsertNotebook(new Notebook
                {
                    Id = r.Id, Name = d.Str("name"), ColorHex = d.Str("color"), FolderId = d.Str("folder_id"),
                    Position = d.Int("position"), Avatar = d.Str("avatar"),
                }, r.Updated);
                break;
            case "note":
                _db.UpsertNote(new Note
                {
                    Id = r.Id, Title = d.Str("title"), NotebookId = d.Str("notebook_id"), Body = d.Str("body"),
                    Tags = CloudRecord.AsStringList(d.Data.GetValueOrDefault("tags")), Type = d.Str("type"),
                    Created = d.Dbl("created"), Updated = r.Updated, HidePreview = d.Int("hide_preview") != 0,
                }, d.Int("position"));
                break;
            case "todo":
                _db.UpsertTodo(new Todo
                {
                    Id = r.Id, Text = d.Str("text"), Done = d.Int("done") != 0, Due = d.Str("due"), Prio = Raw.ToPriority(d.Str("prio")),
                    Tag = d.Str("tag"), Group = Raw.ToGroup(d.Str("group")), HidePreview = d.Int("hide_preview") != 0,
                }, d.Int("position"), r.Updated);
                break;
            case "event":
                _db.UpsertEvent(new PlannerEvent
                {
                    Id = r.Id, Time = d.Str("time"), Title = d.Str("title"), ColorHex = d.Str("color"), Weekday = d.Int("weekday"),
                }, d.Int("position"), r.Updated);
                break;
            case "credential":
                _db.UpsertCredentialBlob(r.Id, d.Str("blob"), r.Updated);
                break;
        }
    }

    // MARK: — E2EE

    private CloudCrypto.Vault? StoredVault =>
        _db.Meta("cloud_vault") is { } json ? CloudCrypto.Vault.FromJson(JsonNode.Parse(json)) : null;

    /// <summary>Richtet E2EE ein; das Vault-Dokument reist als Datensatz mit. Gibt den gruppierten Wiederherstellungsschlüssel zurück.</summary>
    public async Task<string> SetupE2EE(string passphrase)
    {
        // Yields the vault document, the master key and the recovery key shown to the user.
        var (vault, mk, recovery) = CloudCrypto.CreateVault(passphrase);
        await PublishVault(vault);
        MasterKey = mk;
        // Alles geht einmal versiegelt neu hinaus.
        _db.DeleteMeta("cloud_pushed_at");
        await Sync();
        return recovery;
    }

    private async Task PublishVault(CloudCrypto.Vault vault)
    {
        string json = vault.ToJson().ToJsonString();
        // Without sign-in the vault is only stored locally.
        if (SignedIn)
            await Client().Sync(long.Parse(_db.Meta("cloud_cursor") ?? "0", CultureInfo.InvariantCulture),
                [new CloudRecord(VaultKind, VaultKind, Database.Now, false, new() { ["vault"] = json })]);
        _db.SetMeta("cloud_vault", json);
    }

    public Task<bool> UnlockE2EE(string passphrase) => Unlock(v => CloudCrypto.Unlock(v, passphrase));

    public Task<bool> UnlockE2EEWithRecoveryKey(string recoveryKey) => Unlock(v => CloudCrypto.UnlockWithRecoveryKey(v, recoveryKey));

    private async Task<bool> Unlock(Func<CloudCrypto.Vault, byte[]?> open)
    {
        // Angemeldet gilt der aktuelle Tresor des Kontos, etwa nach einer Passphrase-Änderung anderswo.
        await Sync();
        // The key is set only when the vault exists and the opener returns a key.
        if (StoredVault is not { } vault || open(vault) is not { } mk) return false;
        MasterKey = mk;
        // Was gesperrt übersprungen wurde, jetzt noch einmal ziehen.
        if (SignedIn) await Exchange(0, [], force: false);
        // Pushes what was held back while locked, since the push time did not advance then.
        await Sync();
        return true;
    }

    public async Task<bool> ChangeE2EEPassphrase(string passphrase)
    {
        // Needs an open key and a stored vault; the changed vault document is published and
        // replaces the stored one.
        if (MasterKey == null || StoredVault is not { } vault) return false;
        await PublishVault(CloudCrypto.ChangePassphrase(vault, MasterKey, passphrase));
        return true;
    }
}
