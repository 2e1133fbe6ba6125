using System.Security.Cryptography;
using System.Text;

namespace ZenBeam.Core;

/// <summary>All ZenBeam computers sharing one key form this private network.</summary>
public static class BeamWeb
{
    public const string Protocol = "ZenBeam4";
    /// <summary>
    /// Accepts ASCII letters and digits of either case; case is folded later in Normalize, so
    /// "ab12c" and "AB12C" give the same tag.
    /// </summary>
    public static bool IsValid(string? key) => key is { Length: 5 } && key.All(c => char.IsAsciiLetterOrDigit(c));
    public static string Normalize(string? key)
    {
        var value = key?.Trim();
        if (!IsValid(value)) throw new ArgumentException("Enter exactly 5 letters or numbers.");
        return value!.ToUpperInvariant();
    }
    /// <summary>
    /// Picks 5 characters uniformly from a 32-symbol alphabet with no I, O, 0 or 1; the result
    /// always passes IsValid and Normalize leaves it unchanged.
    /// </summary>
    public static string Create() => string.Concat(Enumerable.Range(0, 5).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[RandomNumberGenerator.GetInt32("ABCDEFGHJKLMNPQRSTUVWXYZ23456789".Length)]));
    /// <summary>
    /// The public tag derived from the shared membership key. The key itself is never sent in discovery
    /// packets, and the tag is a salted PBKDF2 hash of 600,000 rounds, so every guess at the key from a
    /// captured tag is costly.
    /// </summary>
    public static string Tag(string key) => Convert.ToHexString(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(Normalize(key)), Encoding.UTF8.GetBytes("ZenBeam.BeamWeb.v1"), 600000, HashAlgorithmName.SHA256, 32));
    public static string RequireTag(string? key)
    {
        // Unlike Normalize, this does not trim, so a key stored with surrounding spaces is refused
        // here.
        if (!IsValid(key)) throw new InvalidOperationException("Create or join a BeamWeb first.");
        return Tag(key!);
    }
    /// <summary>
    /// Both sides must match exactly and the tag must be 64 characters, the hex length of a SHA-256
    /// digest, so an empty supplied tag never matches.
    /// </summary>
    public static bool Matches(string tag, string? supplied) => tag.Length == 64 && string.Equals(tag, supplied, StringComparison.Ordinal);
}
