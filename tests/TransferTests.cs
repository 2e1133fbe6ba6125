/*
 * Tests file transfers between two paired services. It covers verified delivery with progress on
 * both sides and numbered names for repeated files. It also covers resuming from the receiver's
 * partial file and a corrupt partial failing its checksum and being reset. Size limits, the on/off
 * switch and the names ValidateFileName refuses are checked too.
 */
using System.Collections.Concurrent;
using ZenBeam.Core;

namespace ZenBeam.Tests;

public class TransferTests
{
    [Fact]
    public async Task FileArrivesVerifiedWithProgressAndSecondCopyIsNumbered()
    {
        await using var pair = await Pair.Connect();
        var source = Peers.File(Peers.Folder(), "photo.jpg", 300_000);
        var received = new BlockingCollection<string>();
        var ended = new TaskCompletionSource<(bool, string)>();
        // Progress from both services goes into one queue, with HasActiveTransfers read at the
        // moment of each event.
        var progress = new ConcurrentQueue<(bool Incoming, long Done, long Total, bool Active)>();
        pair.ServiceB.FileReceived += (from, path) => received.Add(path);
        pair.ServiceB.TransferEnded += (id, ok, text) => ended.TrySetResult((ok, text));
        pair.ServiceA.Progress += p => progress.Enqueue((p.Incoming, p.Done, p.Total, pair.ServiceA.HasActiveTransfers));
        pair.ServiceB.Progress += p => progress.Enqueue((p.Incoming, p.Done, p.Total, pair.ServiceB.HasActiveTransfers));
        await pair.ServiceA.SendFile(pair.ToB, source, "t1");
        Assert.Equal((true, "Received · verified"), await ended.Within());
        var first = received.Take();
        Assert.Equal(Path.Combine(pair.B.Settings.ReceiveFolder, "photo.jpg"), first);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(first));
        // Both sides report the full 300,000 bytes while their transfer still counts as active;
        // Incoming tells the sender's event from the receiver's.
        Assert.Contains((false, 300_000L, 300_000L, true), progress);
        Assert.Contains((true, 300_000L, 300_000L, true), progress);
        // Once SendFile returns, A no longer counts any transfer as active.
        Assert.False(pair.ServiceA.HasActiveTransfers);
        await pair.ServiceA.SendFile(pair.ToB, source, "t2");
        // The name is taken, so the second copy gets a number.
        Assert.Equal(Path.Combine(pair.B.Settings.ReceiveFolder, "photo (1).jpg"), received.Take());
    }

    /// <summary>Sends a file and turns transfers off on the sending side once the first bytes are out.</summary>
    static async Task<string> Interrupt(Pair pair)
    {
        var ended = new TaskCompletionSource<bool>();
        pair.ServiceB.TransferEnded += (id, ok, text) => ended.TrySetResult(ok);
        var source = Peers.File(Peers.Folder(), "movie.bin", 2_000_000);
        // Turning transfers off on A after the first bytes leaves the send half done: A throws and
        // B ends the transfer as failed.
        void Stop(TransferProgress p) { if (p.Done > 0) pair.A.SavePreferences(pair.A.Settings with { DisableTransfers = true }); }
        pair.ServiceA.Progress += Stop;
        await Assert.ThrowsAsync<IOException>(() => pair.ServiceA.SendFile(pair.ToB, source, "t1"));
        pair.ServiceA.Progress -= Stop;
        Assert.False(await ended.Within());
        // Re-enabled so the caller can send again.
        pair.A.SavePreferences(pair.A.Settings with { DisableTransfers = false });
        return source;
    }

    [Fact]
    public async Task InterruptedTransferResumesFromItsPartial()
    {
        await using var pair = await Pair.Connect();
        var source = await Interrupt(pair);
        var starts = new ConcurrentQueue<long>();
        pair.ServiceA.Progress += p => starts.Enqueue(p.Done);
        var received = new TaskCompletionSource<string>();
        pair.ServiceB.FileReceived += (from, path) => received.TrySetResult(path);
        await pair.ServiceA.SendFile(pair.ToB, source, "t2");
        // The first progress is past zero and short of the end, so the resend started from the
        // partial.
        Assert.InRange(starts.First(), 1, 2_000_000 - 1);
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(await received.Within()));
    }

    [Fact]
    public async Task CorruptPartialFailsVerificationAndIsReset()
    {
        await using var pair = await Pair.Connect();
        var source = await Interrupt(pair);
        var partial = Directory.GetFiles(Path.Combine(pair.B.Settings.ReceiveFolder, ".zenbeam-partials")).Single();
        // OpenWrite does not truncate, so this changes the first byte and keeps the length.
        using (var stream = File.OpenWrite(partial)) stream.WriteByte(0xFF);
        var error = await Assert.ThrowsAsync<IOException>(() => pair.ServiceA.SendFile(pair.ToB, source, "t2"));
        Assert.Contains("Checksum mismatch", error.Message);
        // After the mismatch the partial is emptied, and the next send starts over and succeeds.
        Assert.Equal(0, new FileInfo(partial).Length);
        var received = new TaskCompletionSource<string>();
        pair.ServiceB.FileReceived += (from, path) => received.TrySetResult(path);
        await pair.ServiceA.SendFile(pair.ToB, source, "t3");
        Assert.Equal(File.ReadAllBytes(source), File.ReadAllBytes(await received.Within()));
    }

    [Fact]
    public async Task OversizedAndDisabledTransfersAreRefused()
    {
        await using var pair = await Pair.Connect();
        var source = Peers.File(Peers.Folder(), "big.bin", 2000);
        pair.B.SavePreferences(pair.B.Settings with { MaxFileBytes = 1999 });
        // A 2000-byte file fails against a 1999-byte limit; at 2000 the next refusal is the
        // disabled switch instead.
        Assert.Contains("Invalid file size", (await Assert.ThrowsAsync<IOException>(() => pair.ServiceA.SendFile(pair.ToB, source, "t1"))).Message);
        pair.B.SavePreferences(pair.B.Settings with { MaxFileBytes = 2000, DisableTransfers = true });
        Assert.Contains("Transfers are disabled on this device", (await Assert.ThrowsAsync<IOException>(() => pair.ServiceA.SendFile(pair.ToB, source, "t2"))).Message);
        pair.A.SavePreferences(pair.A.Settings with { DisableTransfers = true });
        // With A's own switch off, the message asks the user to enable transfers.
        Assert.Contains("Enable them", (await Assert.ThrowsAsync<IOException>(() => pair.ServiceA.SendFile(pair.ToB, source, "t3"))).Message);
        // GetFiles lists only the top level, so a partial in .zenbeam-partials would not count
        // here.
        Assert.Empty(Directory.GetFiles(pair.B.Settings.ReceiveFolder));
    }

    [Theory]
    [InlineData("..")]
    [InlineData("con.txt")]
    [InlineData("COM1.log")]
    [InlineData("notes.")]
    [InlineData("a:b.txt")]
    [InlineData("")]
    public void UnsafeFileNamesAreRefused(string name) => Assert.Throws<IOException>(() => BeamService.ValidateFileName(name));
}
