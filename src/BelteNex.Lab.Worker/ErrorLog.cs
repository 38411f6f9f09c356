/*
 * Appends the UTC time, exception type, message and full exception text to beltenex.log in the
 * per-user store folder, and swallows every failure so logging never throws.
 */
namespace BelteNex;

internal static class ErrorLog
{
    public static void Write(Exception exception)
    {
        try
        {
            string root = Laboratorio.RuntimePaths.StoreRoot;
            Directory.CreateDirectory(root);
            File.AppendAllText(Path.Combine(root, "beltenex.log"), $"{DateTimeOffset.UtcNow:O} | {exception.GetType().Name} | {exception.Message}{Environment.NewLine}{exception}{Environment.NewLine}");
        }
        catch
        {
            // Local logging cannot participate in the flow that already failed.
        }
    }
}
