/*
 * Keeps one secret string per file, encrypted with DPAPI for the current Windows user. Save
 * encodes the text as UTF-8 and encrypts it with Crypt, Load decrypts and decodes it, and Clear
 * deletes the file. Crypt handles native buffers the same way as the license store, but passes
 * this instance's description when protecting. OpenAiKeyStore is a subclass that only supplies its
 * own file name and label.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BelteNex.Security;

/// <summary>Armazena segredo local da aplicação protegido pelo DPAPI do Windows e escopo do usuário.</summary>
internal class SecureTextStore
{
    readonly string _file;
    readonly string _description;

    /// <summary>
    /// The file always lives under the user's LocalApplicationData\BelteNex, unlike the
    /// license store root; description is only a label stored with the protected data.
    /// </summary>
    public SecureTextStore(string fileName, string description)
    {
        _description = description;
        _file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteNex", fileName);
    }

    /// <summary>
    /// Returns null when the file is absent or when decryption or UTF-8 decoding fails, so an
    /// unreadable file looks the same as having no secret.
    /// </summary>
    public string? Load()
    {
        if (!File.Exists(_file)) return null;
        try
        {
            var bytes = File.ReadAllBytes(_file);
            return Encoding.UTF8.GetString(Crypt(bytes, false));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Creates the folder before writing and replaces any previously stored value.
    /// </summary>
    public void Save(string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllBytes(_file, Crypt(Encoding.UTF8.GetBytes(value), true));
    }

    public void Clear()
    {
        if (File.Exists(_file)) File.Delete(_file);
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool CryptProtectData(ref DATA_BLOB input, string description, nint entropy, nint reserved, nint prompt, int flags, ref DATA_BLOB output);

    [DllImport("crypt32.dll", SetLastError = true)]
    static extern bool CryptUnprotectData(ref DATA_BLOB input, nint description, nint entropy, nint reserved, nint prompt, int flags, ref DATA_BLOB output);

    [DllImport("kernel32.dll")]
    static extern nint LocalFree(nint memory);

    /// <summary>
    /// This is an instance method because the protect call needs this store's description; the
    /// unprotect call ignores it.
    /// </summary>
    byte[] Crypt(byte[] data, bool protect)
    {
        var input = new DATA_BLOB(data);
        var output = new DATA_BLOB();
        try
        {
            var ok = protect
                ? CryptProtectData(ref input, _description, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0, ref output);
            // DPAPI failures become a Win32Exception, which Load swallows and Save lets propagate.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[output.cbData];
            Marshal.Copy(output.pbData, result, 0, output.cbData);
            return result;
        }
        finally
        {
            input.Free();
            // The native output is freed with LocalFree only after it has been copied into the
            // managed array above.
            if (output.pbData != IntPtr.Zero) LocalFree(output.pbData);
        }
    }

    /// <summary>
    /// The layout matches the native DATA_BLOB. Free zeroes the pointer, so calling it more than
    /// once is harmless.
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
        public void Free() { if (pbData != IntPtr.Zero) Marshal.FreeHGlobal(pbData); pbData = IntPtr.Zero; }
    }
}

/// <summary>
/// Stores its secret in openai-api-key.dat, in the folder chosen by the base constructor.
/// </summary>
internal sealed class OpenAiKeyStore : SecureTextStore
{
    public OpenAiKeyStore() : base("openai-api-key.dat", "BelteNex OpenAI API Key") { }
}
