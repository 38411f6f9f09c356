using System;
using Corel.Interop.VGCore;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{

    private object LonaSignatureAt(double centerX, double centerY, string logoPath)
    {
        // Insere a assinatura girada 90° e a ajusta para uma altura fixa de 25 mm, mantendo a proporção.
        dynamic signature = SignatureAt(centerX, centerY, 90, logoPath);
        double width = Convert.ToDouble(signature.SizeWidth);
        // Floored at 0.001 so a zero-height import cannot divide by zero in the width scaling.
        double height = Math.Max(0.001, Convert.ToDouble(signature.SizeHeight));
        // 0.984251968503937 in is 25 mm; the logo was imported rotated 90°, so the size read back
        // already has the turned proportions.
        const double targetHeight = 0.984251968503937;
        signature.SetSize(width * targetHeight / height, targetHeight);
        // SetSize may move the shape, so the center is restored afterwards.
        signature.CenterX = centerX;
        signature.CenterY = centerY;
        return signature;
    }

    private object BrandSignatureAt(double centerX, double centerY, double rotationDegrees, JobOptions options)
    {
        return SignatureAt(centerX, centerY, rotationDegrees, options.BrandSignatureLogoPath);
    }


    private object SignatureAt(double centerX, double centerY, double rotationDegrees, string? preferredLogoPath = null)
    {
        dynamic? logoSignature = TryImportSignatureLogoAt(centerX, centerY, SignatureLogoWidthInches, rotationDegrees, preferredLogoPath);
        if (logoSignature is not null)
        {
            // The labelled frame is added only when no logo path was passed in; callers passing a
            // path get the bare shape.
            return preferredLogoPath is null ? MarkSignatureAsVisualFinish(logoSignature, rotationDegrees) : logoSignature;
        }

        // The text is fitted before it is rotated, so its box keeps the long side at the 40 mm
        // logo width whatever the rotation.
        dynamic text = Text("BELTENEX APP", centerX, centerY, 8, rotationDegrees, SignatureLogoWidthInches, 0.45);
        text.Text.Story.Bold = true;
        text.Fill.UniformColor.CMYKAssign(0, 0, 0, 100);
        return preferredLogoPath is null ? MarkSignatureAsVisualFinish(text, rotationDegrees) : text;
    }
}
