using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace SyteLorPeds;

/// <summary>
/// The licence record: which peds this device and user installed in which build.
///
/// The text is signed and stored encrypted, both with keys made from the library's own key
/// material and this machine's id, so an edited record or one copied from another PC is refused.
/// </summary>
public sealed class License
{
    const string Header = "LTGPEDS2";
    const string RegistryKeyPath = @"Software\SyteLor\Peds";
    const string RegistryValue = "License";

    // Both keys are derived from this together with HardwareId.Current(); changing it makes every
    // stored record unreadable.
    static readonly byte[] KeyMaterial =
    {
        0x5a, 0x1f, 0xc3, 0x87, 0x2e, 0x94, 0x6b, 0xd0, 0x13, 0xa8, 0x7c, 0x41, 0xee, 0x39, 0x05, 0xb6,
        0x92, 0x4d, 0x70, 0x1a, 0xcf, 0x68, 0x83, 0x2b, 0xf4, 0x57, 0x0e, 0xb9, 0x36, 0xda, 0x61, 0x9c,
    };

    public string DeviceId { get; private set; } = "";
    public long UserId { get; private set; }
    public string BuildId { get; private set; } = "";
    public List<LicensedPed> Peds { get; } = new();

    /// <summary>license.dat in the app's own data folder (the same folder as the app's AppPaths.Root).</summary>
    public static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SyteLor", "Peds", "license.dat");

    /// <summary>
    /// Builds the signed record, stores it encrypted in the file and, on Windows, in the registry,
    /// and returns the plain text.
    /// </summary>
    public static string Write(string deviceId, long userId, string buildId, IEnumerable<LicensedPed> peds)
    {
        var lines = new List<string>
        {
            Header, "d=" + Field(deviceId), "u=" + userId.ToString(CultureInfo.InvariantCulture), "b=" + Field(buildId),
        };
        lines.AddRange(peds.Select(p => "p=" + Field(p.ModelName) + "|" + Field(p.DisplayName) + "|" + Field(p.LegacyModel)));

        // Decoys look like ped lines so the real ones don't stand out once decrypted; they go
        // anywhere after the header.
        var rnd = new Random();
        for (int i = rnd.Next(2, 5); i > 0; i--)
            lines.Insert(rnd.Next(1, lines.Count + 1), "x=" + Decoy(rnd));

        var body = string.Concat(lines.Select(l => l + "\n"));
        var text = body + "s=" + Sign(body) + "\n";

        var stored = Encrypt(text);
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, stored);
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            // The registry copy only backs up the file, so failing to write it is not an error.
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryKeyPath);
                key?.SetValue(RegistryValue, stored);
            }
            catch { }
        }
        return text;
    }

    /// <summary>The stored record (file first, then the registry), or null when none can be read.</summary>
    public static License? Load()
    {
        string? fromFile = null, fromRegistry = null;
        try { if (File.Exists(FilePath)) fromFile = File.ReadAllText(FilePath); } catch { }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryKeyPath);
                fromRegistry = key?.GetValue(RegistryValue) as string;
            }
            catch { }
        }
        // A damaged file still leaves the registry copy to fall back on.
        return (fromFile == null ? null : Parse(fromFile)) ?? (fromRegistry == null ? null : Parse(fromRegistry));
    }

    /// <summary>
    /// Reads a record from its plain text or its stored (encrypted) form. Returns null for anything
    /// that can't be opened or whose signature doesn't match; never throws.
    /// </summary>
    public static License? Parse(string text)
    {
        try
        {
            if (!text.StartsWith(Header, StringComparison.Ordinal)) text = Decrypt(text);

            var lines = text.TrimEnd().Split('\n');
            var last = lines[lines.Length - 1];
            if (lines[0] != Header || !last.StartsWith("s=", StringComparison.Ordinal)) return null;
            var body = string.Concat(lines.Take(lines.Length - 1).Select(l => l + "\n"));
            if (last.Substring(2) != Sign(body)) return null;

            var lic = new License();
            foreach (var line in lines.Skip(1).Take(lines.Length - 2))
            {
                var value = line.Substring(2);
                if (line.StartsWith("d=", StringComparison.Ordinal)) lic.DeviceId = value;
                else if (line.StartsWith("b=", StringComparison.Ordinal)) lic.BuildId = value;
                else if (line.StartsWith("u=", StringComparison.Ordinal))
                    lic.UserId = long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
                else if (line.StartsWith("p=", StringComparison.Ordinal))
                {
                    var f = value.Split('|');
                    if (f.Length != 3) return null;
                    lic.Peds.Add(new LicensedPed { ModelName = f[0], DisplayName = f[1], LegacyModel = f[2] });
                }
                // Anything else, the x= decoys included, is skipped.
            }
            return lic;
        }
        catch { return null; }
    }

    /// <summary>'|' separates a ped's fields, so one inside a name is written as '/'.</summary>
    static string Field(string? s) => (s ?? "").Replace('|', '/');

    static string Decoy(Random rnd)
    {
        string Hex(int n) => string.Concat(Enumerable.Range(0, n).Select(_ => "0123456789abcdef"[rnd.Next(16)]));
        string Word() => (char)('A' + rnd.Next(26)) + string.Concat(Enumerable.Range(0, rnd.Next(3, 8)).Select(_ => (char)('a' + rnd.Next(26))));
        return "p" + Hex(7) + "|" + Word() + " " + Word() + "|" + (rnd.Next(2) == 0 ? Word() : "");
    }

    /// <summary>Separate labels give separate keys for signing and encrypting from the same source.</summary>
    static byte[] Key(string purpose)
    {
        var input = Encoding.UTF8.GetBytes(Header + "/" + purpose + "/")
            .Concat(KeyMaterial).Concat(Encoding.UTF8.GetBytes(HardwareId.Current())).ToArray();
        using var sha = SHA256.Create();
        return sha.ComputeHash(input);
    }

    static string Sign(string body)
    {
        using var hmac = new HMACSHA256(Key("sign"));
        return BitConverter.ToString(hmac.ComputeHash(Encoding.UTF8.GetBytes(body))).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Base64 of a random IV followed by the AES-CBC ciphertext.</summary>
    static string Encrypt(string text)
    {
        using var aes = Aes.Create();
        aes.Key = Key("encrypt");
        var iv = new byte[16];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
        aes.IV = iv;
        var plain = Encoding.UTF8.GetBytes(text);
        using var enc = aes.CreateEncryptor();
        return Convert.ToBase64String(iv.Concat(enc.TransformFinalBlock(plain, 0, plain.Length)).ToArray());
    }

    /// <summary>Throws on bad base64 or a wrong key's padding; Parse turns that into null.</summary>
    static string Decrypt(string stored)
    {
        var data = Convert.FromBase64String(stored.Trim());
        using var aes = Aes.Create();
        aes.Key = Key("encrypt");
        aes.IV = data.Take(16).ToArray();
        using var dec = aes.CreateDecryptor();
        return Encoding.UTF8.GetString(dec.TransformFinalBlock(data, 16, data.Length - 16));
    }
}
