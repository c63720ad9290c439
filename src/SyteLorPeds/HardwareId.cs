using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace SyteLorPeds;

/// <summary>Names this machine, so a licence record only opens on the PC that wrote it.</summary>
public static class HardwareId
{
    /// <summary>
    /// Windows' MachineGuid, or "" where there is none (any other OS included). Never throws.
    /// </summary>
    public static string Current()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) return "";
        try
        {
            // The 64-bit view is read explicitly: a 32-bit process would otherwise be redirected to
            // WOW6432Node, where MachineGuid is missing.
            using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string ?? "";
        }
        catch { return ""; }
    }
}
