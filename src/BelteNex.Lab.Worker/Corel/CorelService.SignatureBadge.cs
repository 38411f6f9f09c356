/*
 * Builds a signature badge inside the box given by x, y, w and h. It first tries to import a logo
 * into that box. If that fails, it draws the bold black text "BELTENEX APP" aligned to the box's
 * inner edge, with a square icon to its left made of corner brackets, a circle and a check mark.
 * All the drawn shapes are collected in one shape range and grouped.
 */
using System;
using Corel.Interop.VGCore;
using System.Text.RegularExpressions;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private object Signature(double x, double y, double w, double h, string? preferredLogoPath = null)
    {
        // Preferimos o logotipo real quando ele existe.
        var importedLogoRange = TryImportSignatureLogo(x, y, w, h, preferredLogoPath);
        if (importedLogoRange is not null)
        {
            // Only the default case, with no preferred path, goes through
            // MarkSignatureAsVisualFinish; a caller-chosen logo is returned as imported.
            return preferredLogoPath is null ? MarkSignatureAsVisualFinish(importedLogoRange, 0) : importedLogoRange;
        }

        var pad = 0.08;
        var right = x + w - pad;
        var bottom = y + h - pad;
        // Clamps w * 0.42 into [0.85, 1.95], so w = 3 gives 1.26; this value later serves as the
        // width budget for icon, gap and text together.
        var fontSize = Math.Max(0.85, Math.Min(w * 0.42, 1.95));

        var text = Text("BELTENEX APP", 0, 0, 10, 0, fontSize * 0.78, h * 0.22);
        text.Text.Story.Bold = true;
        text.Fill.UniformColor.CMYKAssign(0, 0, 0, 100);

        var textW = Convert.ToDouble(text.SizeWidth);
        var textH = Convert.ToDouble(text.SizeHeight);
        var iconSize = Math.Min(0.26, Math.Max(0.16, textH * 1.35));
        var gap = 0.045;
        var needed = iconSize + gap + textW;
        // When the row is too wide, the font shrinks by fontSize / needed with a further 4%
        // margin, but never below size 5. For example, needed 1.5 against 1.2 gives scale 0.8, so
        // size 10 becomes 7.68; the text and icon are then measured again.
        if (needed > fontSize)
        {
            var scale = fontSize / needed;
            text.Text.Story.Size = Math.Max(5.0, Convert.ToDouble(text.Text.Story.Size) * scale * 0.96);
            textW = Convert.ToDouble(text.SizeWidth);
            textH = Convert.ToDouble(text.SizeHeight);
            iconSize = Math.Min(0.26, Math.Max(0.16, textH * 1.35));
        }

        text.RightX = right;
        // bottom (y + h - pad) acts as the top edge; when the icon is taller, the text is lowered
        // to centre it against the icon.
        text.TopY = bottom - Math.Max(0, (iconSize - textH) / 2);

        var iconRight = right - textW - gap;
        var iconLeft = iconRight - iconSize;
        var iconBottom = bottom - iconSize;
        var centerX = (iconLeft + iconRight) / 2;
        var centerY = (bottom + iconBottom) / 2;
        var corner = iconSize * 0.28;
        var stroke = Math.Max(0.004, iconSize * 0.035);

        var range = _app.CreateShapeRange();
        range.Add(text);

        // Eight strokes form L-shaped brackets, two per corner of the icon square, each one corner
        // long.
        AddSignatureStroke(range, stroke, iconLeft, bottom, iconLeft + corner, bottom, null);
        AddSignatureStroke(range, stroke, iconLeft, bottom, iconLeft, bottom - corner, null);
        AddSignatureStroke(range, stroke, iconRight - corner, bottom, iconRight, bottom, null);
        AddSignatureStroke(range, stroke, iconRight, bottom, iconRight, bottom - corner, null);
        AddSignatureStroke(range, stroke, iconLeft, iconBottom + corner, iconLeft, iconBottom, null);
        AddSignatureStroke(range, stroke, iconLeft, iconBottom, iconLeft + corner, iconBottom, null);
        AddSignatureStroke(range, stroke, iconRight, iconBottom + corner, iconRight, iconBottom, null);
        AddSignatureStroke(range, stroke, iconRight - corner, iconBottom, iconRight, iconBottom, null);

        var markSize = iconSize * 0.25;
        // Circle centred in the icon, a quarter of its size; the next two strokes form a slightly
        // thicker check mark.
        var circle = _app.ActiveLayer.CreateEllipse2(centerX, centerY, markSize, markSize, 0.0, 360.0, false);
        circle.Fill.ApplyNoFill();
        circle.Outline.Width = stroke;
        circle.Outline.Color.CMYKAssign(0, 0, 0, 100);
        range.Add(circle);

        AddSignatureStroke(range, stroke, centerX - markSize * 0.55, centerY, centerX - markSize * 0.12, centerY - markSize * 0.4, stroke * 1.15);
        AddSignatureStroke(range, stroke, centerX - markSize * 0.12, centerY - markSize * 0.4, centerX + markSize * 0.62, centerY + markSize * 0.48, stroke * 1.15);

        return preferredLogoPath is null ? MarkSignatureAsVisualFinish(range.Group(), 0) : range.Group();
    }
}
