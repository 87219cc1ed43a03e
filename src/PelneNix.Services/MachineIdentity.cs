using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace PelneNix.Services;

/// <summary>
/// A stable per-machine identifier used to fingerprint a licence to the device it was issued for.
/// SHA-256 of the Windows MachineGuid (Cryptography registry key).
/// </summary>
public static class MachineIdentity
{
    private static string? id;

    public static string Id => id ??= Compute();

    private static string Compute()
    {
        string? guid = null;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            guid = key?.GetValue("MachineGuid") as string;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException or PlatformNotSupportedException) { }

        var basis = string.IsNullOrWhiteSpace(guid) ? Environment.MachineName + "|" + Environment.UserDomainName : guid!;
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("PelneNix.Machine.v1|" + basis)));
    }
}
