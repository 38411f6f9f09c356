/*
 * Appends a UTC ISO 8601 timestamp, the exception type, its message and the full exception text to
 * beltenex.log under local application data, swallowing any failure so logging never throws.
 */
namespace BelteNex;

internal static class ErrorLog
{
    public static void Write(Exception exception)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteNex");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "beltenex.log"),
                $"{DateTimeOffset.UtcNow:O} | {exception.GetType().Name} | {exception.Message}{Environment.NewLine}{exception}{Environment.NewLine}");
        }
        catch { }
    }
}
