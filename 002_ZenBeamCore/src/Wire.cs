/*
 * Frames JSON-serialized packets on a stream as a 4-byte big-endian length followed by the UTF-8
 * body, with the same 131072-byte cap on both sides, and checks a peer's device profile.
 */
using System.Text.Json;
namespace ZenBeam.Core;
internal static class Wire
{
    public static async Task Write(Stream stream, Packet packet, CancellationToken ct)
    {
        var bytes = JsonSerializer.SerializeToUtf8Bytes(packet);
        // Matches the bound enforced in Read, so nothing written here is rejected by the receiver.
        if (bytes.Length > 131072)
            throw new IOException("Metadata too large.");
        var header = new byte[4];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(header, bytes.Length);
        await stream.WriteAsync(header, ct);
        await stream.WriteAsync(bytes, ct);
    }
    public static async Task<Packet> Read(Stream stream, CancellationToken ct)
    {
        var header = new byte[4];
        await stream.ReadExactlyAsync(header, ct);
        var length = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(header);
        // Checked before allocating, so a bogus header cannot force a huge buffer; e.g. 00 02 00
        // 01 gives 131073 and fails.
        if (length < 1 || length > 131072)
            throw new IOException("Invalid metadata size.");
        var bytes = new byte[length];
        await stream.ReadExactlyAsync(bytes, ct);
        var packet = JsonSerializer.Deserialize<Packet>(bytes) ?? throw new IOException("Invalid metadata.");
        if (packet.Kind is null || packet.Name is null || packet.Text is null || packet.Hash is null)
            throw new IOException("Invalid metadata fields.");
        // An "error" packet is raised with its Text as the message instead of being returned.
        if (packet.Kind == "error")
            throw new IOException(packet.Text);
        return packet;
    }
    public static Person Validate(Person? p, string actualId, string ip)
    {
        if (p is null || p.Id != actualId || string.IsNullOrWhiteSpace(p.Name) || p.Name.Length > 50 || p.Name.Any(char.IsControl) || p.Port is < 1024 or > 65535 ||
            p.Avatar is null || p.Avatar.Length > 48_000)
            throw new IOException("Invalid device profile.");
        // Returns a copy whose IP is replaced with the supplied address.
        return p with { IP = ip };
    }
}
