using System.Security.Cryptography;
using Corel.Interop.VGCore;
using BelteNex.Jobs;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private const string AdhesiveShapePrefix = "FP_ADESIVO_";

    private static void StylePanelIdentification(dynamic label)
    {
        label.Fill.UniformColor.CMYKAssign(0, 0, 0, 100);
        label.Outline.Width = 0.015748031496062992;
        label.Outline.Color.CMYKAssign(0, 0, 0, 0);
        label.Outline.BehindFill = true;
    }

    private static string SafeOrder(string order) => string.IsNullOrWhiteSpace(order) ? "SEM PEDIDO" : "PEDIDO: " + order.Trim();

    private void AddSeamGuide(dynamic output, double x, double y, double length, bool vertical, JobOptions options)
    {
        if (options.SeamGuide == SeamGuideMode.None || length <= 0) return;
        // Centimetres are converted to inches, with a floor so that tiny or zero settings still
        // draw visible marks.
        double markLength = Math.Max(0.1, options.SeamGuideMarkLengthCentimeters / 2.54);
        double spacing = Math.Max(0.2, options.SeamGuideDashSpacingCentimeters / 2.54);
        object guideColor = CutColor(options.SeamGuideColor);
        switch (options.SeamGuide)
        {
            case SeamGuideMode.ShortMark:
                // An edge no longer than two mark lengths gets one centred mark, because three
                // would overlap. Otherwise there is one mark at each end and one in the middle,
                // and the end marks sit flush with the edge.
                double[] marks = length <= markLength * 2 ? new[] { length / 2 } :
                    new[] { markLength / 2, length / 2, length - markLength / 2 };
                foreach (double mark in marks)
                {
                    // Each mark is a segment of markLength centred on its offset, along y when
                    // vertical and along x otherwise.
                    Line(output, vertical ? x : x + mark - markLength / 2,
                        vertical ? y + mark - markLength / 2 : y,
                        vertical ? x : x + mark + markLength / 2,
                        vertical ? y + mark + markLength / 2 : y,
                        guideColor, ClosedCurve.outLine);
                }
                break;
            case SeamGuideMode.SolidLine:
                Line(output, x, y, vertical ? x : x + length, vertical ? y + length : y,
                    guideColor, ClosedCurve.outLine);
                break;
            case SeamGuideMode.Dotted:
                // The dot is 3% of the edge, at least 0.08, and never more than 35% of the
                // spacing, so a gap always remains. For example, with a spacing of 0.5 and an edge
                // of 10, the dot is min(0.175, 0.3) = 0.175.
                double dotLength = Math.Min(spacing * 0.35, Math.Max(0.08, length * 0.03));
                for (double mark = 0; mark < length; mark += spacing)
                {
                    // The last dot is clipped so it never runs past the edge.
                    double end = Math.Min(length, mark + dotLength);
                    Line(output, vertical ? x : x + mark, vertical ? y + mark : y,
                        vertical ? x : x + end, vertical ? y + end : y,
                        guideColor, ClosedCurve.outLine);
                }
                break;
        }
    }

    private static bool HasAdhesivePanels(dynamic range)
    {
        // Range items are 1-based, so the loop runs from 1 through Count inclusive.
        for (int index = 1; index <= Convert.ToInt32(range.Count); index++)
        {
            // A shape that throws when inspected is skipped and does not fail the whole check.
            try
            {
                if (HasNamedShape(range.Item(index), AdhesiveShapePrefix)) return true;
            }
            catch
            {
            }
        }
        return false;
    }
}
