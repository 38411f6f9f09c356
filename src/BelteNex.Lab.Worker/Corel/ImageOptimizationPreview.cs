/*
 * Holds before and after file paths plus placement geometry, and disposing it deletes both files.
 */
using System;
using System.IO;

namespace BelteNex.Corel;

internal sealed record ImageOptimizationPreview(string BeforeFile, string AfterFile, double LeftX, double BottomY, double WidthInches, double HeightInches) : IDisposable
{
    public void Dispose()
    {
        // Separate try blocks let the second delete run even if the first one throws, and any
        // error is swallowed.
        try { if (File.Exists(BeforeFile)) File.Delete(BeforeFile); }
        catch { }
        try { if (File.Exists(AfterFile)) File.Delete(AfterFile); }
        catch { }
    }
}
