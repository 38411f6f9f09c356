
/*
 * Picks the first existing signature logo from a preferred path or fixed fallbacks, tests whether
 * a non-reseller job has its own logo file, and gathers static IDs of shapes on the active page.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static string ResolveSignatureLogo(string preferredLogoPath)
    {
        var candidates = new List<string>();
        if (!string.IsNullOrWhiteSpace(preferredLogoPath))
            candidates.Add(preferredLogoPath);
        candidates.Add(Path.Combine(AppContext.BaseDirectory, "LOGO MONO NEW.svg"));
        candidates.Add(Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..", "LOGO MONO NEW.svg")));
        // Yields null when no candidate file exists; the first existing path wins.
        return candidates.FirstOrDefault(File.Exists)!;
    }

    private static bool HasCustomerSignature(JobOptions options)
        => !options.IsReseller && !string.IsNullOrWhiteSpace(options.SignatureLogoPath) && File.Exists(options.SignatureLogoPath);

    private HashSet<long> PageShapeIds()
    {
        var ids = new HashSet<long>();
        try
        {
            dynamic shapes = _app.ActivePage.Shapes.All;
            var count = Convert.ToInt32(shapes.Count);
            // Shape items are indexed from 1.
            for (int i = 1; i <= count; i++)
            {
                // Unreadable shapes are skipped; an outer failure returns whatever was collected.
                try { ids.Add(Convert.ToInt64(shapes.Item(i).StaticID)); } catch { }
            }
        }
        catch
        {
        }
        return ids;
    }
}
