/*
 * Positional record pairing done and total counts with a per-second rate and incoming flag.
 */
namespace ZenBeam.Core;

public record TransferProgress(
    string Id,
    Person Person,
    string Name,
    long Done,
    long Total,
    double BytesPerSecond,
    bool Incoming);
