/*
 * Holds the user's settings with defaults, and a Validate method that throws ArgumentException at
 * the first broken rule. Person describes a peer by id, name, address, port and avatar.
 */
namespace ZenBeam.Core;
public record Preferences
{
    public string BeamWebKey { get; init; } = "";
    public string Name { get; init; } = Environment.UserName;
    public string ReceiveFolder { get; init; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads", "ZenBeam");
    public int Port { get; init; } = 47821;
    public bool Quiet { get; init; }
    public bool OnlyOnline { get; init; }
    public bool DisableMessages { get; init; }
    public bool DisableTransfers { get; init; }
    public bool StartHidden { get; init; }
    public string Avatar { get; init; } = "";
    /// <summary>
    /// Default is 100 × 1024 × 1024 × 1024 = 107,374,182,400 bytes; the L suffix keeps the product
    /// in long so it cannot overflow int.
    /// </summary>
    public long MaxFileBytes { get; init; } = 100L * 1024 * 1024 * 1024;
    public void Validate()
    {
        // An empty key passes, but a non-empty key must be valid and already equal its normalized
        // form.
        if (BeamWebKey is null || (BeamWebKey.Length > 0 && (!BeamWeb.IsValid(BeamWebKey) || BeamWebKey != BeamWeb.Normalize(BeamWebKey))))
            throw new ArgumentException("Invalid BeamWeb key.");
        if (string.IsNullOrWhiteSpace(Name) || Name.Length > 50 || Name.Any(char.IsControl))
            throw new ArgumentException("Choose a name of 1–50 characters.");
        if (!Path.IsPathFullyQualified(ReceiveFolder)) throw new ArgumentException("Choose an absolute receive folder.");
        // Ports below 1024 are rejected as well as those above 65535.
        if (Port is < 1024 or > 65535) throw new ArgumentException("Port must be 1024–65535.");
        if (MaxFileBytes < 1) throw new ArgumentException("File limit must be positive.");
        if (Avatar.Length > 48_000) throw new ArgumentException("Profile image is too large.");
    }
}
public record Person(string Id, string Name, string IP, int Port, string Avatar = "")
{
    /// <summary>
    /// String conversion yields only the name.
    /// </summary>
    public override string ToString() => Name;
}
