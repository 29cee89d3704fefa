using Lanbelix.Core.Model;
using Lanbelix.Core.Store;

namespace Lanbelix.Core.Services;

/// <summary>
/// Der Passwort-Tresor: jeder Eintrag liegt mit VaultCrypto versiegelt im Fundus, unter dem
/// E2EE-Hauptschlüssel der Cloud. Ohne ihn ist der Tresor gesperrt.
/// </summary>
public sealed class VaultService
{
    private readonly Database _db;
    private readonly CloudService _cloud;

    public VaultService(Database db, CloudService cloud) { _db = db; _cloud = cloud; }

    public bool IsLocked => _cloud.MasterKey == null;

    /// <summary>Die lesbaren Einträge; gesperrt keine.</summary>
    public List<Credential> Credentials()
    {
        if (_cloud.MasterKey is not { } key) return [];
        var list = new List<Credential>();
        foreach (var (id, blob, updated) in _db.CredentialBlobs())
            if (VaultCrypto.Open(blob, key, id) is { } d)
                list.Add(Credential.FromDict(d!, id, updated));
        return list.OrderBy(c => c.Title, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>False, solange der Tresor gesperrt ist.</summary>
    public bool Save(Credential c)
    {
        if (_cloud.MasterKey is not { } key) return false;
        var stored = _db.CredentialBlobs().FirstOrDefault(b => b.Id == c.Id);
        if (stored.Blob is { } blob && VaultCrypto.Open(blob, key, c.Id) is { } old
            && CloudRecord.AsString(old.GetValueOrDefault("password")) != c.Password)
            c.PasswordChanged = Database.Now;
        c.Updated = Database.Now;
        _db.UpsertCredentialBlob(c.Id, VaultCrypto.Seal(c.ToDict()!, key, c.Id), c.Updated);
        return true;
    }

    public void Delete(string id) => _db.Delete("credential", id);

    /// <summary>Ordnernamen mit der Zahl ihrer Einträge.</summary>
    public List<(string Name, int Count)> Folders() => Credentials()
        .Where(c => c.Folder.Trim().Length > 0).GroupBy(c => c.Folder.Trim())
        .Select(g => (g.Key, g.Count())).OrderBy(f => f.Key, StringComparer.CurrentCultureIgnoreCase).ToList();
}
