// Stand-in for CorelDRAW (the host program): the editor's executable. It only opens a plain, empty
// editor window; the automation model lives in Corel.Interop.VGCore.
using System.Reflection;

[assembly: AssemblyTitle("CorelDRAW")]
[assembly: AssemblyProduct("CorelDRAW Graphics Suite 2022 (substituto)")]
[assembly: AssemblyVersion("24.0.0.0")]
[assembly: AssemblyFileVersion("24.0.0.1")]

namespace CorelDRW;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        Application.EnableVisualStyles();
        string title = args.Length > 0 ? Path.GetFileName(args[0]) : "Sem título";
        Application.Run(new Form { Text = "CorelDRAW - " + title, Width = 1024, Height = 720, BackColor = Color.White });
    }
}
