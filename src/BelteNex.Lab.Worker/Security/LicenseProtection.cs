/*
 * Derives a per-machine hash and keeps a license record encrypted for the current Windows user.
 * MachineFingerprint combines the registry MachineGuid, the system volume's serial number and the
 * OS bitness into one SHA-256 hex string. SecureLicenseStore turns a StoredLicense into JSON,
 * encrypts it through Crypt and writes it to one file, and Load reverses those steps. Crypt copies
 * managed bytes into native DATA_BLOB buffers and frees both the buffer it allocated and the one
 * Windows returned.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using BelteNex.Laboratorio;
using System.Text;
using System.Text.Json;

namespace BelteNex.Security;

/// <summary>Computes a stable machine signature from local immutable machine/disk identifiers.</summary>
internal sealed class MachineFingerprint
{
    /// <summary>
    /// The payload has the form "v1|guid|serial|bitness", with the serial as eight uppercase hex
    /// digits (serial 0x1A2B3C gives "001A2B3C"). The 32-byte digest becomes 64 lowercase hex
    /// characters, so identical inputs always give the same string.
    /// </summary>
    public string GetHash()
    {
        // A missing key or value becomes the empty string, and that empty string is still part of
        // the hashed payload.
        var machineGuid = Microsoft.Win32.Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", "")?.ToString() ?? "";
        var root = Path.GetPathRoot(Environment.SystemDirectory) ?? "C:\\";
        GetVolumeInformation(root, null, 0, out var serial, out _, out _, null, 0);
        var payload = $"v1|{machineGuid.Trim()}|{serial:X8}|{Environment.Is64BitOperatingSystem}";
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(payload))).ToLowerInvariant();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool GetVolumeInformation(string rootPathName, StringBuilder? volumeNameBuffer, int volumeNameSize,
        out uint volumeSerialNumber, out uint maximumComponentLength, out uint fileSystemFlags,
        StringBuilder? fileSystemNameBuffer, int fileSystemNameSize);
}

/// <summary>
/// The whole record is serialized with System.Text.Json. The trailing parameters have defaults, so
/// a record can be built from only the first four values.
/// </summary>
internal sealed record StoredLicense(string Email, string Key, string? Receipt, DateTimeOffset? LastValidatedAt,
    string? RegionCode = null, int OperationsSinceValidation = 0, DateTimeOffset? LastSeenAt = null);

/// <summary>Secure per-user license storage protected by Windows DPAPI.</summary>
internal sealed class SecureLicenseStore
{
    readonly string _file = Path.Combine(RuntimePaths.StoreRoot, "license.dat");

    /// <summary>
    /// A null path keeps the default license.dat under the store root.
    /// </summary>
    public SecureLicenseStore(string? file = null) { if (file is not null) _file = file; }

    /// <summary>
    /// Returns null both when no file exists and when reading, decrypting or parsing fails, so
    /// callers cannot tell those cases apart. One such failure is a file written by another Windows
    /// user, which DPAPI refuses to decrypt.
    /// </summary>
    public StoredLicense? Load()
    {
        if (!File.Exists(_file)) return null;
        try
        {
            var protectedBytes = File.ReadAllBytes(_file);
            var bytes = Unprotect(protectedBytes);
            return JsonSerializer.Deserialize<StoredLicense>(bytes);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the folder first, then overwrites any existing file with the encrypted JSON. IO and
    /// DPAPI exceptions reach the caller.
    /// </summary>
    public void Save(StoredLicense license)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        var data = JsonSerializer.SerializeToUtf8Bytes(license);
        File.WriteAllBytes(_file, Protect(data));
    }

    public void Clear()
    {
        if (File.Exists(_file)) File.Delete(_file);
    }

    static byte[] Protect(byte[] data) => Crypt(data, true);
    static byte[] Unprotect(byte[] data) => Crypt(data, false);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptProtectData(ref DATA_BLOB input, string description, nint entropy, nint reserved,
        nint prompt, int flags, ref DATA_BLOB output);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptUnprotectData(ref DATA_BLOB input, nint description, nint entropy, nint reserved,
        nint prompt, int flags, ref DATA_BLOB output);

    [DllImport("kernel32.dll")]
    static extern nint LocalFree(nint memory);

    /// <summary>
    /// Flags 0 and no entropy bind the data to the current user's DPAPI keys. Only the protect path
    /// stores the fixed description label.
    /// </summary>
    static byte[] Crypt(byte[] data, bool protect)
    {
        var input = new DATA_BLOB(data);
        var output = new DATA_BLOB();
        try
        {
            var ok = protect
                ? CryptProtectData(ref input, "BelteNex", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref output);
            // Reads the error code captured through SetLastError before another call can overwrite
            // it.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Copies the native result into managed memory before the finally block releases that
            // memory.
            var result = new byte[output.cbData]; Marshal.Copy(output.pbData, result, 0, output.cbData);
            return result;
        }
        finally
        {
            input.Free();
            // The output buffer comes from DPAPI and must be released with LocalFree. The input
            // buffer came from AllocHGlobal and is released by Free.
            if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
        }
    }

    /// <summary>
    /// Field order matches the native DATA_BLOB: a byte count followed by a pointer.
    /// </summary>
    struct DATA_BLOB
    {
        public int cbData;
        public nint pbData;

        public DATA_BLOB(byte[] data)
        {
            cbData = data.Length;
            pbData = Marshal.AllocHGlobal(data.Length);
            Marshal.Copy(data, 0, pbData, data.Length);
        }

        public void Free()
        {
            if (pbData != IntPtr.Zero) Marshal.FreeHGlobal(pbData);
            // Zeroing the pointer makes a second Free call do nothing.
            pbData = IntPtr.Zero;
        }
    }
}
