/*
 * Encrypts a record payload to a Base64 string and decrypts it back through CloudCrypto, with the
 * record kind fixed to vaultlocal. The id goes into both the derived key and the AAD, so Seal and
 * Open must get the same key and id.
 */
namespace Lanbelix.Core.Store;

using System.Text;
using System.Text.Json.Nodes;
using Lanbelix.Core.Sync;

/// <summary>Vault-Schutz: versiegelt einen Datensatz mit einem pro Datensatz (Art + Id) abgeleiteten
/// Schlüssel; Art und Id gehen zusätzlich als AAD ein.</summary>
public static class VaultCrypto
{
    public const string Kind = "vaultlocal";

    public static string Seal(Dictionary<string, object?> payload, byte[] key, string id)
    {
        var plaintext = Encoding.UTF8.GetBytes(CloudRecord.ToJsonObject(payload).ToJsonString());
        var sealedBytes = CloudCrypto.Seal(plaintext, CloudCrypto.RecordKey(key, Kind, id), CloudCrypto.RecordAad(Kind, id));
        return Convert.ToBase64String(sealedBytes);
    }

    /// <summary>
    /// Returns null for invalid Base64, for a null result from CloudCrypto.Open, for JSON that is
    /// not an object, and for JSON that cannot be parsed.
    /// </summary>
    public static Dictionary<string, object?>? Open(string blob, byte[] key, string id)
    {
        byte[] raw;
        try { raw = Convert.FromBase64String(blob); }
        catch (FormatException) { return null; }
        var plaintext = CloudCrypto.Open(raw, CloudCrypto.RecordKey(key, Kind, id), CloudCrypto.RecordAad(Kind, id));
        if (plaintext == null)
            return null;
        try
        {
            var json = JsonNode.Parse(Encoding.UTF8.GetString(plaintext)) as JsonObject;
            return json != null ? CloudRecord.FromJsonObject(json) : null;
        }
        catch (System.Text.Json.JsonException) { return null; }
    }
}
