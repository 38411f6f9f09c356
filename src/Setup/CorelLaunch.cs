/*
 * Brings a CorelDRAW window up and shows a fixed docker in it. It reuses the first running process
 * whose executable matches the given path and has a window title, or else starts one through the
 * shell. It then polls every 500 ms for up to 60 seconds for the application's COM object, checks
 * that the object belongs to that process and asks it to show the docker. It returns true once the
 * docker reports visible and false on timeout, releasing any COM reference it still holds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
internal static class CorelLaunch
{
    private const string DockerId = "7f6c3da1-a0cb-4bbc-a90a-d06e37c9d871";
    [DllImport("ole32.dll", PreserveSig = false)]
    private static extern void CLSIDFromProgID([MarshalAs(UnmanagedType.LPWStr)] string name, out Guid id);
    [DllImport("oleaut32.dll", PreserveSig = false)]
    private static extern void GetActiveObject(ref Guid id, nint reserved,
        [MarshalAs(UnmanagedType.IUnknown)] out object app);

    internal static async Task<bool> Open(string exe)
    {
        Process? running = null;
        // Only one match is kept, and every other process object is disposed. That includes
        // candidates whose MainModule read throws; the empty catch falls through to Dispose.
        foreach (var candidate in Process.GetProcessesByName("CorelDRW"))
        {
            try
            {
                if (string.Equals(candidate.MainModule?.FileName, exe, StringComparison.OrdinalIgnoreCase)
                    && !string.IsNullOrWhiteSpace(candidate.MainWindowTitle) && running == null)
                {
                    running = candidate;
                    continue;
                }
            }
            catch { }
            candidate.Dispose();
        }
        // The using disposes the tracked process whether it was reused or newly started; a null
        // from Process.Start throws instead.
        using var process = running ??
            Process.Start(new ProcessStartInfo(exe) { UseShellExecute = true })
            ?? throw new IOException("Não foi possível abrir o Corel.");
        object? app = null;
        try
        {
            var until = DateTime.UtcNow.AddSeconds(60);
            while (DateTime.UtcNow < until)
            {
                try
                {
                    if (app == null)
                    {
                        var session = Path.Combine(Environment.GetFolderPath(
                            Environment.SpecialFolder.LocalApplicationData),
                            "BelteNex", "CorelVisual", "active-session.guid");
                        var bound = false;
                        // If the session file yields no GUID, or GetActiveObject fails for it, the
                        // ProgID's class id is used. A COMException there reaches the outer catch
                        // and the next poll tries again.
                        if (File.Exists(session) && Guid.TryParse(File.ReadAllText(session), out var sid))
                        {
                            try
                            {
                                GetActiveObject(ref sid, IntPtr.Zero, out app);
                                bound = true;
                            }
                            catch (COMException)
                            {
                            }
                        }
                        if (!bound)
                        {
                            CLSIDFromProgID("CorelDRAW.Application.24", out var clsid);
                            GetActiveObject(ref clsid, IntPtr.Zero, out app);
                        }
                    }
                    if (app != null)
                    {
                        dynamic corel = app;
                        process.Refresh();
                        // Proceeds only when the COM object belongs to the tracked process,
                        // compared by main window handle, so another instance is never driven;
                        // another instance's object is released so the next poll looks again.
                        if ((long)corel.AppWindow.Handle == process.MainWindowHandle.ToInt64())
                        {
                            // ShowDocker is called again on each poll until IsDockerVisible
                            // confirms it.
                            corel.FrameWork.ShowDocker(DockerId);
                            if (corel.FrameWork.IsDockerVisible(DockerId)) return true;
                        }
                        else
                        {
                            if (Marshal.IsComObject(app)) Marshal.ReleaseComObject(app);
                            app = null;
                        }
                    }
                }
                catch (COMException)
                {
                }
                catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
                {
                }
                await Task.Delay(500);
            }
            return false;
        }
        finally
        {
            // Runs on success, timeout and exceptions alike.
            if (app is { } p && Marshal.IsComObject(p)) Marshal.ReleaseComObject(p);
        }
    }
}
