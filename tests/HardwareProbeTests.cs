/*
 * Runs the hardware probe as a child process under mono, pointed at a temporary folder of firmware
 * values. On success it must print one JSON line with digests of the normalized system UUID and
 * board serial. Otherwise it must print DEVICE_ID_UNAVAILABLE with exit code 1.
 */
using System.Diagnostics;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;

namespace ZenBeam.Tests;

public class HardwareProbeTests
{
    static (int Code, string Output) Run(string? dmi, params string[] args)
    {
        // The probe's path comes from assembly metadata under the key HardwareProbe.
        var exe = typeof(HardwareProbeTests).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "HardwareProbe").Value!;
        var start = new ProcessStartInfo("mono", [exe, .. args]) { RedirectStandardOutput = true };
        if (dmi != null) start.Environment["DMI_ID_DIR"] = dmi;
        using var process = Process.Start(start)!;
        // Output is read to the end before waiting, so a full pipe cannot block the child.
        var output = process.StandardOutput.ReadToEnd().Trim();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    static string Dmi(string? uuid, string? board)
    {
        var folder = Directory.CreateTempSubdirectory("dmi-").FullName;
        // Values end in a newline, as the sysfs files do; a null value leaves its file out.
        if (uuid != null) File.WriteAllText(Path.Combine(folder, "product_uuid"), uuid + "\n");
        if (board != null) File.WriteAllText(Path.Combine(folder, "board_serial"), board + "\n");
        return folder;
    }

    /// <summary>
    /// Builds the expected digest: SHA-256 over the prefixed text in UTF-8, as lowercase hex.
    /// </summary>
    static string Digest(string text) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes("zensync:zenbeam:hardware-v2:" + text)));

    [Fact]
    public void SelfTestPasses() => Assert.Equal((0, "Hardware normalization and domain separation passed."), Run(null, "--self-test"));

    [Fact]
    public void ProbePrintsBothDigestsOfNormalizedValues()
    {
        // Expected normalization: braces dropped and letters upper-cased for the UUID, spaces
        // trimmed and letters upper-cased for the serial.
        var (code, output) = Run(Dmi("{4c4c4544-0042-3510-8052-b4c04f4b4d32}", " abc-123 "));
        Assert.Equal(0, code);
        Assert.Equal("{\"code\":\"OK\",\"result\":{\"system_uuid_digest\":\"" + Digest("uuid:4C4C4544-0042-3510-8052-B4C04F4B4D32")
            + "\",\"board_serial_digest\":\"" + Digest("board:ABC-123") + "\"}}", output);
    }

    [Fact]
    public void PlaceholderBoardSerialDropsItsField()
    {
        var (code, output) = Run(Dmi("4C4C4544-0042-3510-8052-B4C04F4B4D32", "To be filled by O.E.M."));
        Assert.Equal((0, "{\"code\":\"OK\",\"result\":{\"system_uuid_digest\":\"" + Digest("uuid:4C4C4544-0042-3510-8052-B4C04F4B4D32") + "\"}}"), (code, output));
    }

    [Theory]
    [InlineData("00000000-0000-0000-0000-000000000000")]
    [InlineData(null)]
    public void MissingOrPlaceholderUuidIsUnavailable(string? uuid) => Assert.Equal((1, "{\"code\":\"DEVICE_ID_UNAVAILABLE\"}"), Run(Dmi(uuid, "ABC12345")));
}
