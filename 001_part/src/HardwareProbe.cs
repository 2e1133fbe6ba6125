/*
 * Reads the machine's system UUID and baseboard serial through WMI, rejects placeholder values,
 * and prints SHA-256 digests of what remains as JSON. Main either runs a self-test of Normalize
 * and Digest, or queries WMI with Read, cleans each value with Normalize and hashes it with
 * Digest. An unusable UUID fails the whole run with an error JSON and exit code 1, while the board
 * serial is optional.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

internal class HardwareProbe
{
    /// <summary>
    /// Returns null for values shorter than 4 or longer than 128 characters, exact placeholder
    /// strings, or values made only of zeros or only of F. When uuid is true the value must also
    /// parse as a GUID.
    /// </summary>
    private static string Normalize(string value, bool uuid)
    {
        if (value == null)
        {
            return null;
        }
        var trimmed = value.Trim().ToUpperInvariant();
        // Hyphens and spaces are dropped only for the all-zero and all-F test, so "0000 0000"
        // compacts to "00000000" and trims to empty.
        var compact = trimmed.Replace("-", "").Replace(" ", "");
        string[] invalid = { "TO BE FILLED BY O.E.M.", "TO BE FILLED BY OEM", "DEFAULT STRING",
            "SYSTEM SERIAL NUMBER", "BASE BOARD SERIAL NUMBER", "UNKNOWN", "NONE", "NOT SPECIFIED",
            "NOT APPLICABLE", "INVALID", "N/A", "OEM", "123456789", "0123456789" };
        if (trimmed.Length < 4 || trimmed.Length > 128)
        {
            return null;
        }
        foreach (var bad in invalid)
        {
            if (trimmed == bad)
            {
                return null;
            }
        }
        if (compact.Trim('0').Length == 0 || compact.Trim('F').Length == 0)
        {
            return null;
        }
        if (uuid)
        {
            Guid guid;
            if (!Guid.TryParse(trimmed, out guid))
            {
                return null;
            }
            // Format "D" gives the 36-character hyphenated form, so lowercase or braced input
            // yields the same uppercase result.
            return guid.ToString("D").ToUpperInvariant();
        }
        return trimmed;
    }

    private static string Digest(string kind, string value)
    {
        using (var sha = SHA256.Create())
        {
            // Hashing the kind with the value makes uuid "A" and board "A" give different digests.
            // The result is 64 lowercase hex characters.
            var bytes = sha.ComputeHash(Encoding.UTF8.GetBytes("zensync:zenbeam:hardware-v2:" + kind + ":" + value));
            return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Only the first WMI result is read, with a six-second timeout. It returns null when there are
    /// no results.
    /// </summary>
    private static string Read(string query, string property)
    {
        using (var searcher = new ManagementObjectSearcher(query))
        {
            searcher.Options.Timeout = TimeSpan.FromSeconds(6);
            using (var results = searcher.Get())
            {
                foreach (ManagementObject item in results)
                {
                    using (item)
                    {
                        return Convert.ToString(item[property]);
                    }
                }
            }
        }
        return null;
    }

    private static int Main(string[] args)
    {
        try
        {
            // Returns 1 at the first failing check.
            if (args.Length == 1 && args[0] == "--self-test")
            {
                if (Normalize("00000000-0000-0000-0000-000000000000", true) != null
                    || Normalize("FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", true) != null
                    || Normalize("To be filled by O.E.M.", false) != null
                    || Normalize("invalid", false) != null
                    || Normalize("123456789", false) != null)
                {
                    return 1;
                }
                if (Normalize("aabbccdd-1234-1234-1234-123456789abc", true) != "AABBCCDD-1234-1234-1234-123456789ABC")
                {
                    return 1;
                }
                if (Digest("uuid", "A") == Digest("board", "A") || Digest("uuid", "A").Length != 64)
                {
                    return 1;
                }
                Console.WriteLine("Hardware normalization and domain separation passed.");
                return 0;
            }
            var uuid = Normalize(Read("SELECT UUID FROM Win32_ComputerSystemProduct", "UUID"), true);
            if (uuid == null)
            {
                // Lands in the outer catch, which prints the error code.
                throw new Exception();
            }
            string board = null;
            try
            {
                // Board query or parse failures are swallowed, leaving board null.
                board = Normalize(Read("SELECT SerialNumber FROM Win32_BaseBoard", "SerialNumber"), false);
            }
            catch
            {
            }
            var result = new Dictionary<string, string>();
            result["system_uuid_digest"] = Digest("uuid", uuid);
            if (board != null)
            {
                result["board_serial_digest"] = Digest("board", board);
            }
            Console.WriteLine(new JavaScriptSerializer().Serialize(new ProbeResult<Dictionary<string, string>>(result)));
            return 0;
        }
        catch
        {
            Console.WriteLine("{\"code\":\"DEVICE_ID_UNAVAILABLE\"}");
            return 1;
        }
    }
}
