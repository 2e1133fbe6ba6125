/*
 * Declares an IOException for protected data this Windows account cannot unlock, a Vault record
 * holding a certificate, code and people, and a record for history entries.
 */
namespace ZenBeam.Core;

public sealed class ProtectedDataUnavailableException : IOException
{
    public ProtectedDataUnavailableException(Exception inner)
        : base("This app folder contains protected data that this Windows account cannot unlock. It may have been copied from another PC/account, or the protected file may be damaged.", inner)
    {
    }
}

record Vault(string Certificate, string Code, List<Person> People);

/// <summary>
/// Callers may leave out Path and Group, which then default to an empty string and null.
/// </summary>
public record HistoryEntry(DateTimeOffset Time, string PersonId, string Name, string Kind, string Text, string Path = "", GroupConversation? Group = null);
