/*
 * Converts bytes to and from unpadded RFC 4648 Base32 text so the recovery key can be shown.
 * Encode reads 5 bits at a time from an int bit buffer and writes one character for each.
 * EncodeGrouped adds dashes to that output. Decode reverses it and skips dashes and spaces, so a
 * grouped code decodes unchanged.
 */
using System.Text;

namespace Lanbelix.Core.Sync;

/// <summary>RFC-4648-Base32 (ohne Padding) als Anzeigeformat für den Wiederherstellungsschlüssel.</summary>
public static class Base32
{
    private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

    public static string Encode(byte[] data)
    {
        var sb = new StringBuilder();
        int buffer = 0, bits = 0;
        foreach (byte b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
            {
                bits -= 5;
                sb.Append(Alphabet[(buffer >> bits) & 0x1F]);
            }
        }
        // Leftover bits are zero-padded into one last symbol: 32 bytes are 256 bits, which gives
        // 51 full symbols plus one, so 52 characters.
        if (bits > 0) sb.Append(Alphabet[(buffer << (5 - bits)) & 0x1F]);
        return sb.ToString();
    }

    public static string EncodeGrouped(byte[] data, int group = 4)
    {
        string s = Encode(data);
        var sb = new StringBuilder();
        for (int i = 0; i < s.Length; i++)
        {
            if (i > 0 && i % group == 0) sb.Append('-');
            sb.Append(s[i]);
        }
        return sb.ToString();
    }

    /// <summary>null bei ungültigen Zeichen.</summary>
    public static byte[]? Decode(string s)
    {
        var bytes = new List<byte>();
        int buffer = 0, bits = 0;
        foreach (char ch in s.ToUpperInvariant())
        {
            if (ch == '-' || ch == ' ') continue;
            int val = Alphabet.IndexOf(ch);
            if (val < 0) return null;
            buffer = (buffer << 5) | val;
            bits += 5;
            // If fewer than 8 bits remain at the end, they are dropped.
            if (bits >= 8)
            {
                bits -= 8;
                bytes.Add((byte)((buffer >> bits) & 0xFF));
            }
        }
        return bytes.ToArray();
    }
}
