/*
 * Centers a signature on a point, trying an imported logo first and falling back to bold black
 * app-name text fitted to the logo width. Without a preferred logo path, either shape passes
 * through MarkSignatureAsVisualFinish; with one, it is returned as is.
 */
using System.Runtime.CompilerServices;
using BelteNex.Plc;
using Microsoft.Win32;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private dynamic BrandSignatureAt(double centerX, double centerY, double rotationDegrees, JobOptions options)
    {
        // A null BrandSignatureLogoPath leads to the marked result.
        return SignatureAt(centerX, centerY, rotationDegrees, options.BrandSignatureLogoPath);
    }

    private dynamic SignatureAt(double centerX, double centerY, double rotationDegrees, string? preferredLogoPath = null)
    {
        dynamic? logoSignature = TryImportSignatureLogoAt(centerX, centerY, SignatureLogoWidthInches, rotationDegrees, preferredLogoPath);
        if (logoSignature is not null)
        {
            // Only the no-path case gets the visual-finish marking.
            if (preferredLogoPath is not null)
            {
                return logoSignature;
            }

            return MarkSignatureAsVisualFinish(logoSignature, rotationDegrees);
        }

        dynamic signature = Text(
            "BELTENEX APP",
            centerX,
            centerY,
            8.0,
            rotationDegrees,
            // Fitted before the rotation, so the long side stays at the logo width.
            SignatureLogoWidthInches,
            0.45);
        signature.Text.Story.Bold = true;
        // CMYK 0,0,0,100 is solid black.
        signature.Fill.UniformColor.CMYKAssign(0, 0, 0, 100);

        return preferredLogoPath is not null ? signature : MarkSignatureAsVisualFinish(signature, rotationDegrees);
    }
}
