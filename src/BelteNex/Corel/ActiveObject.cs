using System.Runtime.InteropServices;

namespace BelteNex.Corel;

/// <summary>
/// Raised when the running CorelDRAW cannot be reached or has nothing to work on. The message is
/// shown to the user as it is.
/// </summary>
internal sealed class CorelUnavailableException : Exception
{
    public CorelUnavailableException(string message, Exception? inner = null) : base(message, inner) { }
}

/// <summary>
/// Attaches to an application registered in the running object table, by ProgID.
/// </summary>
internal static class ActiveObject
{
    [DllImport("ole32.dll", PreserveSig = false)]
    private static extern void CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string name, out Guid id);
    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(ref Guid id, nint reserved, [MarshalAs(UnmanagedType.IUnknown)] out object app);

    /// <summary>
    /// Any failure (unknown ProgID, nothing running, no COM at all) becomes
    /// CorelUnavailableException.
    /// </summary>
    public static object Get(string progId)
    {
        try
        {
            CLSIDFromProgID(progId, out var clsid);
            GetActiveObject(ref clsid, 0, out var app);
            return app ?? throw new COMException();
        }
        catch (Exception ex)
        {
            throw new CorelUnavailableException("Abra o CorelDRAW antes de usar o BelteNex.", ex);
        }
    }
}
