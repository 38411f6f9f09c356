/*
 * Builds a signature mark in the rectangle (x, y, w, h) by first trying to import a logo and, only
 * when that returns null, drawing a fallback badge of bold "BELTENEX APP" text with an icon to its
 * left. The badge is aligned to the top-right corner, 0.08 in from the edges, and the text shrinks
 * if text plus icon overflow the badge width. The icon pieces and the text are collected in one
 * shape range and grouped. MarkSignatureAsVisualFinish is applied to the result only when no
 * preferred logo path was given.
 */
using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private dynamic Signature(double x, double y, double w, double h, string? preferredLogoPath = null)
    {
        var imported = TryImportSignatureLogo(x, y, w, h, preferredLogoPath);
        if (imported is not null)
        {
            // A caller-supplied logo path means the imported shape is returned unmarked; the drawn
            // badge follows the same rule.
            if (preferredLogoPath is not null)
            {
                return imported;
            }

            return MarkSignatureAsVisualFinish(imported, 0);
        }

        var pad = 0.08;
        var rightX = x + w - pad;
        var topY = y + h - pad;
        // Badge width is 42% of w, clamped to 0.85..1.95; w = 3 gives 1.26, while w = 1 gives
        // 0.42, which rises to 0.85.
        var badgeSize = Math.Max(0.85, Math.Min(w * 0.42, 1.95));

        var header = Text("BELTENEX APP", 0, 0, 10, 0, badgeSize * 0.78, h * 0.22);
        header.Text.Story.Bold = true;
        header.Fill.UniformColor.CMYKAssign(0, 0, 0, 100);

        var textW = Convert.ToDouble(header.SizeWidth);
        var textH = Convert.ToDouble(header.SizeHeight);
        // Icon side is 1.35 times the text height, clamped to 0.16..0.26; textH 0.15 gives 0.2025.
        var iconSize = Math.Min(0.26, Math.Max(0.16, textH * 1.35));
        var gap = 0.045;
        var totalWidth = iconSize + gap + textW;
        // Example: totalWidth 1.5 against badgeSize 1.26 scales the font by 0.84 × 0.96 ≈ 0.81,
        // never below 5.0; the size is then re-read because the shape resized.
        if (totalWidth > badgeSize)
        {
            var scale = badgeSize / totalWidth;
            header.Text.Story.Size = Math.Max(5.0, Convert.ToDouble(header.Text.Story.Size) * scale * 0.96);
            textW = Convert.ToDouble(header.SizeWidth);
            textH = Convert.ToDouble(header.SizeHeight);
            iconSize = Math.Min(0.26, Math.Max(0.16, textH * 1.35));
        }

        header.RightX = rightX;
        // When the icon is taller than the text, the text drops by half the difference so both
        // share a vertical center.
        header.TopY = topY - Math.Max(0, (iconSize - textH) / 2);

        var frameRight = rightX - textW - gap;
        var frameLeft = frameRight - iconSize;
        var frameBottom = topY - iconSize;
        var centerX = (frameLeft + frameRight) / 2;
        var centerY = (topY + frameBottom) / 2;
        var cornerLength = iconSize * 0.28;
        var stroke = Math.Max(0.004, iconSize * 0.035);

        var range = _app.CreateShapeRange();
        range.Add(header);

        // Eight strokes, two per corner, draw bracket corners of the icon square.
        DrawSignatureLine(range, stroke, frameLeft, topY, frameLeft + cornerLength, topY, null);
        DrawSignatureLine(range, stroke, frameLeft, topY, frameLeft, topY - cornerLength, null);
        DrawSignatureLine(range, stroke, frameRight - cornerLength, topY, frameRight, topY, null);
        DrawSignatureLine(range, stroke, frameRight, topY, frameRight, topY - cornerLength, null);
        DrawSignatureLine(range, stroke, frameLeft, frameBottom + cornerLength, frameLeft, frameBottom, null);
        DrawSignatureLine(range, stroke, frameLeft, frameBottom, frameLeft + cornerLength, frameBottom, null);
        DrawSignatureLine(range, stroke, frameRight, frameBottom + cornerLength, frameRight, frameBottom, null);
        DrawSignatureLine(range, stroke, frameRight - cornerLength, frameBottom, frameRight, frameBottom, null);

        var radius = iconSize * 0.25;
        var circle = _app.ActiveLayer.CreateEllipse2(centerX, centerY, radius, radius, 0.0, 360.0, false);
        circle.Fill.ApplyNoFill();
        circle.Outline.Width = stroke;
        circle.Outline.Color.CMYKAssign(0, 0, 0, 100);
        range.Add(circle);

        // These two segments meet at one point to form a check inside the circle, passing stroke ×
        // 1.15 where the corner lines pass null.
        DrawSignatureLine(
            range,
            stroke,
            centerX - radius * 0.55,
            centerY,
            centerX - radius * 0.12,
            centerY - radius * 0.4,
            stroke * 1.15);
        DrawSignatureLine(
            range,
            stroke,
            centerX - radius * 0.12,
            centerY - radius * 0.4,
            centerX + radius * 0.62,
            centerY + radius * 0.48,
            stroke * 1.15);

        if (preferredLogoPath is not null)
        {
            return range.Group();
        }

        return MarkSignatureAsVisualFinish(range.Group(), 0);
    }
}
