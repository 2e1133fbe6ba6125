using System.Security.Cryptography;
using System.Net.Sockets;
using System.Net;
using System.Linq;
using System.IO;
using System;

namespace ZenBeam.Core;

/// <summary>
/// Existing-member coordinated group chat. The identity is a hash of
/// sorted member IDs.
/// </summary>
public record GroupConversation(string Id, Person[] Members)
{
    public static GroupConversation Create(IEnumerable<Person> members)
    {
        // Duplicate ids collapse to their first occurrence, and avatars are blanked so they never
        // affect identity or size.
        Person[] normalized = members
            .GroupBy(p => p.Id)
            .Select(g => g.First() with { Avatar = "" }).OrderBy(p => p.Id,
                StringComparer.Ordinal).ToArray();
        // The count is taken after duplicates are removed, so repeated people cannot reach the
        // minimum.
        if (normalized.Length < 3 || normalized.Length > 32)
        {
            throw new IOException("A group needs 3–32 people, including you.");
        }
        return new GroupConversation(Key(normalized), normalized);
    }

    /// <summary>
    /// Ids are re-sorted ordinally here, so the key does not depend on the order of the array
    /// passed in.
    /// </summary>
    private static string Key(Person[] members) =>
        Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(
            string.Join("|", members.Select(p => p.Id)
                .OrderBy(id => id, StringComparer.Ordinal)))));

    /// <summary>
    /// Verify a frame's membership purely by inspection, without reference
    /// to individual neighbor registrations.
    /// </summary>
    public GroupConversation Validate(Person sender, Person receiver)
    {
        if (Members is null || Members.Length < 3 || Members.Length > 32 || Members.Any(p => p is null))
        {
            throw new IOException("Invalid group members.");
        }
        if (Members.Select(p => p.Id).Distinct().Count() != Members.Length
            || !Members.Any(p => p.Id == sender.Id)
            || !Members.Any(p => p.Id == receiver.Id))
        {
            throw new IOException("Sender and recipient must belong to the group.");
        }
        // The sender's own copy replaces its listed entry, and avatars are cleared as in Create so
        // the rehash matches.
        Person[] normalized = Members.Select(p =>
            p.Id == sender.Id ? sender with { Avatar = "" } : p with { Avatar = "" }).ToArray();
        foreach (Person m in normalized)
        {
            // Every member is checked against the fingerprint it carries,
            // and the full sorted list must hash to the identity.
            // No neighbor relation or remembered registration is consulted.
            if (m.Id is null || m.Id.Length != 64 || !m.Id.All(Uri.IsHexDigit))
            {
                throw new IOException("Invalid group identity.");
            }
            Wire.Validate(m, m.Id, m.IP);
            // The receiver's own address is not checked; every other member needs a usable IPv4
            // unicast address.
            if (m.Id != receiver.Id)
            {
                if (!IPAddress.TryParse(m.IP, out var address)
                    || address.AddressFamily != AddressFamily.InterNetwork
                    || address.Equals(IPAddress.Any)
                    || address.Equals(IPAddress.Broadcast))
                {
                    throw new IOException("Invalid group address.");
                }
            }
        }
        // Rehashing the full member list means adding, dropping or swapping any id fails here.
        if (Id != Key(normalized))
        {
            throw new IOException("Group membership does not match its identity.");
        }
        return new GroupConversation(Id, normalized);
    }
}
