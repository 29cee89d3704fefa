/*
 * Provides end-to-end encryption for cloud sync with AES-GCM. PBKDF2 stretches a passphrase into a
 * key-encryption key, and that key seals a random 32-byte master key inside a Vault document. The
 * Vault also holds a verifier and a second copy of the master key, sealed under a key derived from
 * a random recovery secret. Once CreateVault, Unlock or UnlockWithRecoveryKey returns the master
 * key, Encrypt/Decrypt and SealFile/OpenFile use HKDF to derive a separate key for each kind and
 * id. Kind and id are also bound as associated data, so a ciphertext opens only under the same
 * kind and id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanbelix.Core.Sync;

/// <summary>
/// Ende-zu-Ende-Verschlüsselung für die Cloud-Synchronisation.
/// Das Passwort verlässt das Gerät nie und wird nie gespeichert – gelesen werden kann
/// ausschließlich mit dem Passwort oder dem Wiederherstellungsschlüssel.
///
/// Passwort ──PBKDF2(SHA-256, 210k)──▶ KEK ──AES-GCM──▶ zufälliger Master-Key (MK)
///                                               Der Schlüssel eines Datensatzes wird
///                                               per HKDF aus MK + Typ + ID abgeleitet.
/// </summary>
public static class CloudCrypto
{
    /// <summary>
    /// Used only for new vaults and passphrase changes; Unlock uses the count stored in the vault,
    /// so existing vaults still open if this value changes.
    /// </summary>
    public const int KdfIterations = 210000;
    public const int SaltLength = 16;
    public const int EnvelopeVersion = 1;

    private const int NonceLength = 12; // AES‑GCM Standard‑Nonce
    private const int TagLength = 16;   // AES‑GCM Authentifizierungs-Tag
    private const string BlobKind = "blob"; // HKDF-Kind für Datei-Verschlüsselung

    /// <summary>
    /// Known plaintext sealed under the master key; Unlock requires it to open to exactly these
    /// bytes before it accepts an unwrapped key.
    /// </summary>
    static readonly byte[] VerifyConstant = Encoding.UTF8.GetBytes("lanbelix-e2ee-verify");

    // --- Primitive ---

    public static byte[] RandomBytes(int count)
        => RandomNumberGenerator.GetBytes(count);

    /// <summary>
    /// The default output of 32 bytes is an AES-256 key.
    /// </summary>
    public static byte[] Pbkdf2(string passphrase, byte[] salt, int iterations, int keyLength = 32)
        => Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(passphrase), salt, iterations, HashAlgorithmName.SHA256, keyLength);

    /// <summary>
    /// No salt is used; the info string alone separates keys derived from the same input, yielding
    /// 32 bytes.
    /// </summary>
    static byte[] Hkdf(byte[] ikm, string info)
        => HKDF.DeriveKey(HashAlgorithmName.SHA256, ikm, 32, salt: null, info: Encoding.UTF8.GetBytes(info));

    /// <summary>Verschlüsselt mit ausgegliedertem Tag: nonce(12) ‖ ct ‖ tag(16).</summary>
    public static byte[] Seal(byte[] plaintext, byte[] key, byte[] aad)
    {
        // A fresh random nonce for each call means sealing the same data twice gives different
        // output. The output is always 28 bytes longer than the input, so a 32-byte master key
        // becomes 60 bytes.
        byte[] nonce = RandomBytes(NonceLength);
        var ct = new byte[plaintext.Length];
        var tag = new byte[TagLength];
        using var gcm = new AesGcm(key, TagLength);
        gcm.Encrypt(nonce, plaintext, ct, tag, aad);
        var combined = new byte[NonceLength + ct.Length + TagLength];
        Buffer.BlockCopy(nonce, 0, combined, 0, NonceLength);
        Buffer.BlockCopy(ct, 0, combined, NonceLength, ct.Length);
        Buffer.BlockCopy(tag, 0, combined, NonceLength + ct.Length, TagLength);
        return combined;
    }

    /// <summary>Gibt null zurück bei falschem Schlüssel oder veränderten Daten (Authentifizierung).</summary>
    public static byte[]? Open(byte[] combined, byte[] key, byte[] aad)
    {
        // Anything under 28 bytes cannot hold a nonce and tag; an empty plaintext seals to exactly
        // 28 bytes.
        if (combined.Length < NonceLength + TagLength) return null;
        var nonce = combined[..NonceLength];
        var tag = combined[^TagLength..];
        var ct = combined[NonceLength..^TagLength];
        var plain = new byte[ct.Length];
        try
        {
            using var gcm = new AesGcm(key, TagLength);
            gcm.Decrypt(nonce, ct, tag, plain, aad);
            return plain;
        }
        catch (CryptographicException)
        {
            // Both exception types map to null, so a wrong key, tampered bytes and malformed input
            // all look the same to callers.
            return null;
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    /// <summary>
    /// Its own info string keeps this key distinct from any record key derived from the master key.
    /// </summary>
    static byte[] RecoveryWrapKey(byte[] recoveryRaw)
        => Hkdf(recoveryRaw, "lanbelix/e2ee/recovery");

    // --- Vault ---

    /// <summary>Das Vault‑Dokument. Alles darin ist Nicht‑Geheimnis.</summary>
    public sealed class Vault
    {
        /// <summary>
        /// Defaults are empty arrays; FromJson replaces them only when salt, wrappedMK and verifier
        /// all decode.
        /// </summary>
        public byte[] Salt { get; set; } = Array.Empty<byte>();
        public int Iterations { get; set; } = KdfIterations;
        public byte[] WrappedMk { get; set; } = Array.Empty<byte>();
        public byte[] Verifier { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// Optional; when absent, UnlockWithRecoveryKey returns null.
        /// </summary>
        public byte[]? Recovery { get; set; }

        public JsonObject ToJson()
        {
            var o = new JsonObject
            {
                ["v"] = 1,
                ["kdf"] = "PBKDF2-SHA256",
                ["iters"] = Iterations,
                ["salt"] = Convert.ToBase64String(Salt),
                ["wrappedMK"] = Convert.ToBase64String(WrappedMk),
                ["verifier"] = Convert.ToBase64String(Verifier),
            };
            // The key is left out when null, and FromJson then reads the missing key back as null.
            if (Recovery != null) o["recovery"] = Convert.ToBase64String(Recovery);
            return o;
        }

        public static Vault? FromJson(JsonNode? node)
        {
            // Returns null for a non-object, a missing or non-Base64 salt, wrappedMK or verifier,
            // or an iters value that is not a number.
            if (node is not JsonObject o) return null;
            var salt = B64(o["salt"]);
            var wrapped = B64(o["wrappedMK"]);
            var verifier = B64(o["verifier"]);
            if (salt == null || wrapped == null || verifier == null
                || o["iters"]?.GetValueKind() != JsonValueKind.Number) return null;
            return new Vault
            {
                Salt = salt,
                Iterations = o["iters"]!.GetValue<int>(),
                WrappedMk = wrapped,
                Verifier = verifier,
                Recovery = B64(o["recovery"]),
            };
        }

        static byte[]? B64(JsonNode? n)
        {
            // Missing or non-string nodes and invalid Base64 all yield null, which lets FromJson
            // check required fields with one null test.
            if (n?.GetValueKind() != JsonValueKind.String) return null;
            try { return Convert.FromBase64String(n.GetValue<string>()); }
            catch (FormatException) { return null; }
        }
    }

    /// <summary>Legt ein neues Vault an. Liefert Vault, frischen MK und den Recovery‑Code.</summary>
    public static (Vault vault, byte[] mk, string recoveryKeyGrouped) CreateVault(string passphrase)
    {
        // Each of the three seals uses its own associated-data label ("wrap", "verify",
        // "recovery"), so a blob opens only in its own role.
        byte[] salt = RandomBytes(SaltLength);
        byte[] kek = Pbkdf2(passphrase, salt, KdfIterations);
        byte[] mk = RandomBytes(32);
        byte[] recoveryRaw = RandomBytes(32);
        var vault = new Vault
        {
            Salt = salt,
            Iterations = KdfIterations,
            WrappedMk = Seal(mk, kek, Encoding.UTF8.GetBytes("wrap")),
            Verifier = Seal(VerifyConstant, mk, Encoding.UTF8.GetBytes("verify")),
            Recovery = Seal(mk, RecoveryWrapKey(recoveryRaw), Encoding.UTF8.GetBytes("recovery")),
        };
        // The raw recovery secret is not stored in the vault; this grouped code is the only copy
        // returned: 52 characters in 13 groups of 4.
        return (vault, mk, Base32.EncodeGrouped(recoveryRaw));
    }

    /// <summary>Liefert den MK bei richtigem Passwort, sonst null.</summary>
    public static byte[]? Unlock(Vault vault, string passphrase)
    {
        // Uses the salt and iteration count stored in the vault, not the current defaults.
        byte[] kek = Pbkdf2(passphrase, vault.Salt, vault.Iterations);
        byte[]? mk = Open(vault.WrappedMk, kek, Encoding.UTF8.GetBytes("wrap"));
        // A wrong passphrase gives a different KEK, the GCM tag check fails, and Open returns
        // null.
        if (mk == null) return null;
        byte[]? check = Open(vault.Verifier, mk, Encoding.UTF8.GetBytes("verify"));
        // Second check: the unwrapped key must also open the verifier to the exact constant.
        return check != null && check.AsSpan().SequenceEqual(VerifyConstant) ? mk : null;
    }

    public static byte[]? UnlockWithRecoveryKey(Vault vault, string recoveryKey)
    {
        // Decode accepts lowercase, dashes and spaces; a mistyped but valid code yields a
        // different HKDF key, so Open fails and returns null.
        byte[]? raw = Base32.Decode(recoveryKey);
        if (raw == null || vault.Recovery == null) return null;
        return Open(vault.Recovery, RecoveryWrapKey(raw), Encoding.UTF8.GetBytes("recovery"));
    }

    /// <summary>Neues Passwort, gleicher MK → Daten bleiben lesbar.</summary>
    public static Vault ChangePassphrase(Vault vault, byte[] mk, string newPassphrase)
    {
        // Only the passphrase wrap changes, with a fresh salt and the current iteration count; the
        // verifier and recovery copy depend only on the master key, so the old recovery code keeps
        // working.
        byte[] salt = RandomBytes(SaltLength);
        byte[] kek = Pbkdf2(newPassphrase, salt, KdfIterations);
        return new Vault
        {
            Salt = salt,
            Iterations = KdfIterations,
            WrappedMk = Seal(mk, kek, Encoding.UTF8.GetBytes("wrap")),
            Verifier = vault.Verifier,
            Recovery = vault.Recovery,
        };
    }

    // --- Verschlüsselungshülle für Datensätze ---

    public static byte[] RecordKey(byte[] mk, string kind, string id)
        => Hkdf(mk, "lanbelix/record/v1/" + kind + "/" + id);

    /// <summary>
    /// Builds "v1", 0x1F, kind, 0x1F, id as UTF-8; for kind "note" and id "42" that is v1␟note␟42,
    /// which binds the ciphertext to this exact record.
    /// </summary>
    public static byte[] RecordAad(string kind, string id)
    {
        // "v1" ␟ kind ␟ id mit Trenner 0x1F.
        var b = new List<byte>();
        b.AddRange(Encoding.UTF8.GetBytes("v1"));
        b.Add(0x1F);
        b.AddRange(Encoding.UTF8.GetBytes(kind));
        b.Add(0x1F);
        b.AddRange(Encoding.UTF8.GetBytes(id));
        return b.ToArray();
    }

    /// <summary>Kapselt die Nutzdaten: JSON → AES‑GCM als opake Hülle <c>{"e2ee":1,"alg":"A256GCM","ct":"…"}</c>.</summary>
    public static Dictionary<string, object?> Encrypt(Dictionary<string, object?> data, byte[] mk, string kind, string id)
    {
        byte[] json;
        try
        {
            json = JsonSerializer.SerializeToUtf8Bytes(ToJson(data));
        }
        catch (JsonException)
        {
            // If serializing fails, an empty JSON object is sealed instead of the data.
            json = Encoding.UTF8.GetBytes("{}");
        }
        // The result holds only the version, algorithm name and Base64 ciphertext, so no plaintext
        // field names remain.
        byte[] sealed_ = Seal(json, RecordKey(mk, kind, id), RecordAad(kind, id));
        return new Dictionary<string, object?>
        {
            ["e2ee"] = EnvelopeVersion,
            ["alg"] = "A256GCM",
            ["ct"] = Convert.ToBase64String(sealed_),
        };
    }

    /// <summary>Entnimmt fremde/unlesbare Hüllen → null (Aufrufer überspringt, statt zu löschen).</summary>
    public static Dictionary<string, object?>? Decrypt(Dictionary<string, object?> envelope, byte[] mk, string kind, string id)
    {
        // Every failure below returns null rather than throwing, including a wrong key and another
        // record's ciphertext.
        if (!IsEncrypted(envelope)) return null;
        if (!envelope.TryGetValue("ct", out object? ctObj)) return null;
        // The ciphertext may arrive as a plain string or as a JSON string node, depending on how
        // the envelope was deserialized.
        string? b64 = ctObj switch
        {
            string s => s,
            JsonNode n when n.GetValueKind() == JsonValueKind.String => n.GetValue<string>(),
            _ => null,
        };
        if (b64 == null) return null;
        byte[] combined;
        try
        {
            combined = Convert.FromBase64String(b64);
        }
        catch (FormatException)
        {
            return null;
        }
        byte[]? plain = Open(combined, RecordKey(mk, kind, id), RecordAad(kind, id));
        if (plain == null) return null;
        try
        {
            // Valid JSON that is not an object, such as an array, is also rejected.
            if (JsonNode.Parse(plain) is not JsonObject obj) return null;
            var result = new Dictionary<string, object?>();
            // DeepClone detaches each value from the parsed object, since a JsonNode can have only
            // one parent; values come back as JsonNode, not primitives.
            foreach (var (k, v) in obj) result[k] = v?.DeepClone();
            return result;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // --- Datei-Verschlüsselung ---

    public static byte[] SealFile(byte[] data, byte[] mk, string blobId)
        => Seal(data, RecordKey(mk, BlobKind, blobId), RecordAad(BlobKind, blobId));

    /// <summary>
    /// Needs the same blobId used in SealFile, because the blob key and associated data are both
    /// derived from it.
    /// </summary>
    public static byte[]? OpenFile(byte[] combined, byte[] mk, string blobId)
        => Open(combined, RecordKey(mk, BlobKind, blobId), RecordAad(BlobKind, blobId));

    /// <summary>
    /// Produces 32 lowercase hex characters without dashes.
    /// </summary>
    public static string NewBlobId() => Guid.NewGuid().ToString("N").ToLowerInvariant();

    public static bool IsEncrypted(Dictionary<string, object?> data)
    {
        if (!data.TryGetValue("e2ee", out object? v)) return false;
        // Accepts the number 1 in each runtime shape the envelope may hold. Doubles are truncated,
        // so 1.5 also counts.
        return (v is int i && i == 1) || (v is long l && l == 1) || (v is double d && (int)d == 1)
            || (v is JsonNode { } node && node.GetValueKind() == JsonValueKind.Number && (int)node.GetValue<double>() == 1)
            || (v is JsonElement e && e.ValueKind == JsonValueKind.Number && e.GetInt32() == 1);
    }

    static JsonObject ToJson(Dictionary<string, object?> data)
    {
        var obj = new JsonObject();
        foreach (var (key, value) in data)
        {
            // Supported types map directly, string lists become arrays, and JSON values are cloned
            // or reparsed. Anything else becomes an invariant-culture string, so a decimal 1.5
            // becomes "1.5".
            obj[key] = value switch
            {
                null => null,
                string s => JsonValue.Create(s),
                int i => JsonValue.Create(i),
                long l => JsonValue.Create(l),
                bool b => JsonValue.Create(b),
                double d => JsonValue.Create(d),
                IEnumerable<string> list => new JsonArray(list.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray()),
                JsonNode n => n.DeepClone(),
                JsonElement e => JsonNode.Parse(e.GetRawText()),
                _ => JsonValue.Create(Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)),
            };
        }
        return obj;
    }
}
