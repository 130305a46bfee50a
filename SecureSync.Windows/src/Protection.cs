using System.IO;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Interop;
using SecureSync.Core;
using Windows.Security.Credentials.UI;

namespace SecureSync.Windows;

/// <summary>DPAPI for the current user, and Windows Hello consent.</summary>
internal static class Protection
{
    public static byte[] Read(string path) => ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser);

    public static void Write(string path, byte[] bytes)
    {
        // Written beside the target and moved over it, so a crash never leaves half a file; a
        // failed write or move removes the temporary file.
        var temporary = path + "." + Guid.NewGuid() + ".tmp";
        try
        {
            File.WriteAllBytes(temporary, ProtectedData.Protect(bytes, null, DataProtectionScope.CurrentUser));
            File.Move(temporary, path, true);
        }
        catch { File.Delete(temporary); throw; }
    }

    /// <summary>The profile's 32-byte storage key, made at random on first use.</summary>
    public static byte[] StorageKey(string profileDirectory)
    {
        var path = Path.Combine(profileDirectory, "storage-key.bin");
        if (File.Exists(path)) return Read(path);
        var key = RandomNumberGenerator.GetBytes(32);
        Write(path, key);
        return key;
    }

    public static async Task Consent(Window owner, string message, CancellationToken ct)
    {
        if (await UserConsentVerifier.CheckAvailabilityAsync().AsTask(ct) != UserConsentVerifierAvailability.Available)
            throw new SyncException("windows_hello_required");
        var result = await UserConsentVerifierInterop.RequestVerificationForWindowAsync(new WindowInteropHelper(owner).EnsureHandle(), message).AsTask(ct);
        if (result != UserConsentVerificationResult.Verified) throw new SyncException("authentication_cancelled");
    }
}
