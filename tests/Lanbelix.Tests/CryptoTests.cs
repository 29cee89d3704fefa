/*
 * Checks the cloud encryption helpers: creating and unlocking a vault by passphrase or recovery
 * key, per-record sealing, Base32 text and CloudRecord JSON. Bad input is expected to come back as
 * null, not as an exception.
 */
using System.Text.Json.Nodes;
using Lanbelix.Core.Store;
using Lanbelix.Core.Sync;
using Xunit;

namespace Lanbelix.Tests;

public class CryptoTests
{
    [Fact]
    public void VaultUnlocksByPassphraseRecoveryKeyAndAfterChange()
    {
        // CreateVault returns the vault, the master key and a recovery key. The vault is sent
        // through JSON text first, so unlocking works on what would be stored.
        var (vault, mk, recovery) = CloudCrypto.CreateVault("richtig geheim");
        var stored = CloudCrypto.Vault.FromJson(JsonNode.Parse(vault.ToJson().ToJsonString()))!;
        Assert.Equal(mk, CloudCrypto.Unlock(stored, "richtig geheim"));
        Assert.Null(CloudCrypto.Unlock(stored, "falsch"));
        // The recovery key is accepted in lower case; a malformed one gives null.
        Assert.Equal(mk, CloudCrypto.UnlockWithRecoveryKey(stored, recovery.ToLowerInvariant()));
        Assert.Null(CloudCrypto.UnlockWithRecoveryKey(stored, "AAAA-BBBB"));

        // Changing the passphrase rewraps the same master key: the old passphrase stops working
        // and the new one yields mk.
        var changed = CloudCrypto.ChangePassphrase(stored, mk, "neu");
        Assert.Null(CloudCrypto.Unlock(changed, "richtig geheim"));
        Assert.Equal(mk, CloudCrypto.Unlock(changed, "neu"));
        Assert.Null(CloudCrypto.Vault.FromJson(new JsonObject { ["salt"] = "!!" }));
    }

    [Fact]
    public void RecordEncryptionIsBoundToKindAndId()
    {
        var mk = CloudCrypto.RandomBytes(32);
        var data = new Dictionary<string, object?> { ["title"] = "Notiz", ["n"] = 3 };
        // Kind and id are part of the seal, so decrypting under another id or kind gives null.
        var sealedData = CloudCrypto.Encrypt(data, mk, "note", "n1");
        Assert.True(CloudCrypto.IsEncrypted(sealedData));
        Assert.DoesNotContain("Notiz", CloudRecord.CanonicalJson(sealedData));
        var open = CloudCrypto.Decrypt(sealedData, mk, "note", "n1")!;
        Assert.Equal("Notiz", CloudRecord.AsString(open["title"]));
        Assert.Null(CloudCrypto.Decrypt(sealedData, mk, "note", "n2"));
        Assert.Null(CloudCrypto.Decrypt(sealedData, mk, "todo", "n1"));
    }

    [Fact]
    public void Base32RoundTripsAndRejectsForeignCharacters()
    {
        byte[] data = [0, 1, 2, 250, 255, 17, 99];
        string text = Base32.Encode(data);
        Assert.Equal(data, Base32.Decode(text));
        // Decoding accepts the grouped form in lower case.
        Assert.Equal(data, Base32.Decode(Base32.EncodeGrouped(data).ToLowerInvariant()));
        Assert.Null(Base32.Decode("01!"));
    }

    [Fact]
    public void CloudRecordJsonRoundTrip()
    {
        var rec = new CloudRecord("note", "n1", 12.5, false,
            new Dictionary<string, object?> { ["title"] = "T", ["tags"] = new List<string> { "a", "b" }, ["pos"] = 2, ["x"] = true });
        var back = CloudRecord.FromJson(JsonNode.Parse(rec.ToJson().ToJsonString()));
        Assert.Equal(("note", "n1", 12.5, false), (back.Kind, back.Id, back.Updated, back.Deleted));
        Assert.Equal("T", back.Str("title"));
        Assert.Equal(2, back.Int("pos"));
        // Int turns true into 1.
        Assert.Equal(1, back.Int("x"));
        Assert.Equal(new[] { "a", "b" }, CloudRecord.AsStringList(back.Data["tags"]));
        Assert.Equal(CloudRecord.CanonicalJson(rec.Data), CloudRecord.CanonicalJson(back.Data));
        // A tombstone with a numeric deleted:1 reads as deleted and exposes no data, even though
        // its JSON carries some.
        var tomb = CloudRecord.FromJson(JsonNode.Parse("{\"kind\":\"note\",\"id\":\"n1\",\"deleted\":1,\"data\":{\"a\":1}}"));
        Assert.True(tomb.Deleted);
        Assert.Empty(tomb.DataJson());
    }
}
