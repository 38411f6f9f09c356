/// <summary>
/// Sets up visual styles and GDI+ text rendering; these must run before any window is created.
/// </summary>
internal static class ApplicationConfiguration { public static void Initialize(){ System.Windows.Forms.Application.EnableVisualStyles(); System.Windows.Forms.Application.SetCompatibleTextRenderingDefault(false); } }
