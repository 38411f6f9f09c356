/*
 * Splits a selected shape into equal panels along the configured direction, each a copy of the
 * selection clipped to a no-fill rectangle and laid out with a gap between panels. Every panel
 * except the last is one overlap width longer than its share and carries a seam guide and an order
 * label inside that strip. The original is either left in place with the panels stacked below it
 * or hidden so the panels take its place, and the new panels end up selected.
 */
using System;
using System.Linq;
using BelteNex.Security;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void CreateLonaPanels(dynamic selection, JobOptions options, bool keepOriginal)
    {
        dynamic width = Convert.ToDouble(selection.SizeWidth);
        dynamic height = Convert.ToDouble(selection.SizeHeight);
        dynamic leftX = Convert.ToDouble(selection.LeftX);
        dynamic bottomY = Convert.ToDouble(selection.BottomY);

        // A selection with zero or negative width or height creates nothing.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Deve usar exatamente o mesmo tamanho do painel informado no espelho.
        // Sem limitação pela área da página: se o job é maior que o rolo,
        // ele pode atravessar as áreas da mesma forma que já acontecia.
        var vertical = options.LonaPanelDirection == PanelDirection.Vertical;
        dynamic segmentSource = vertical ? width : height;
        dynamic crossSource = vertical ? height : width;

        // Dividing by 2.54 turns centimeters into inches, and each panel is at least 1 inch long.
        var size = Math.Max(1.0, options.LonaPanelSizeCentimeters / 2.54);
        var overlap = Math.Max(0.0, options.LonaPanelOverlapCentimeters / 2.54);
        // For example, a 100-inch length with 150 cm (about 59.06 in) panels gives ceil(1.69) = 2
        // panels.
        int count = Math.Max(1, (int)Math.Ceiling(segmentSource / size));
        // If the job fits in one panel, nothing is created and the original stays as it is.
        if (count <= 1)
        {
            return;
        }

        // Panels share the length equally instead of being full-size plus a remainder, so the
        // 100-inch example gives two 50-inch segments.
        var segmentLength = segmentSource / count;
        // The gap is 2.5% of the length, held between 0.25 and 1.2, so the 100-inch example uses
        // 1.2.
        dynamic gap = Math.Max(0.25, Math.Min(1.2, segmentSource * 0.025));

        // When the original is kept, the panels go one gap below it so they don't cover it.
        dynamic baseBottom = keepOriginal
            ? (bottomY - height - gap)
            : bottomY;
        dynamic panels = _app.CreateShapeRange();

        for (int i = 0; i < count; i++)
        {
            var includeOverlap = i < (count - 1) && overlap > 0;
            dynamic panelLength = segmentLength + (includeOverlap ? overlap : 0);
            // This is where the slice starts on the original; horizontal panels are taken from the
            // bottom upward.
            dynamic offsetSource = (vertical ? leftX : bottomY) + segmentLength * i;
            // Each target step adds segment, overlap and gap: with a 5 cm (1.97 in) overlap in the
            // example, panel 2 starts 53.17 inches after panel 1.
            dynamic targetOffset = (vertical ? leftX : baseBottom) + i * (segmentLength + overlap + gap);
            dynamic left = vertical ? offsetSource : leftX;
            dynamic bottom = vertical ? bottomY : offsetSource;
            dynamic rectWidth = vertical ? panelLength : crossSource;
            dynamic rectHeight = vertical ? crossSource : panelLength;

            dynamic candidate = _app.ActiveLayer.CreateRectangle2(left, bottom, rectWidth, rectHeight);
            candidate.Name = $"FP_LONA_PARTE_{i + 1:00}_DE_{count:00}";
            candidate.Fill.ApplyNoFill();
            candidate.Outline.Width = 0.01;
            candidate.Outline.Color.CMYKAssign(0, 0, 0, 100);

            dynamic slice = selection.Duplicate();
            slice.AddToPowerClip(candidate, false);

            dynamic targetLeft = vertical ? targetOffset : leftX;
            dynamic targetBottom = vertical ? baseBottom : targetOffset;
            try
            {
                // Moving the rectangle carries the clipped slice with it; if Move throws, the
                // position is set directly instead.
                candidate.Move(targetLeft - left, targetBottom - bottom);
            }
            catch
            {
                candidate.LeftX = targetLeft;
                candidate.BottomY = targetBottom;
            }

            dynamic pieces = _app.CreateShapeRange();
            pieces.Add(candidate);

            if (includeOverlap)
            {
                // The label is centered in the overlap strip that follows the segment's own
                // length.
                dynamic labelX = vertical
                    ? (targetLeft + segmentLength + overlap / 2)
                    : (targetLeft + width / 2);
                dynamic labelY = vertical
                    ? (targetBottom + height / 2)
                    : (targetBottom + segmentLength + overlap / 2);
                dynamic seamX = vertical ? (targetLeft + segmentLength) : targetLeft;
                dynamic seamY = vertical ? targetBottom : (targetBottom + segmentLength);

                AddSeamGuide(
                    pieces,
                    seamX,
                    seamY,
                    vertical ? height : width,
                    vertical,
                    options);

                dynamic labelShape = Text(
                    $"{SafeOrder(options.OrderNumber)} - LONA {i + 1:00}/{count:00}",
                    labelX,
                    labelY,
                    8,
                    vertical ? 90 : 0,
                    vertical ? (height * 0.86) : (width * 0.86),
                    Math.Max(0.05, overlap * 0.72));
                labelShape.Name = $"FP_LONA_IDENTIFICACAO_{i + 1:00}";
                try
                {
                    // Rótulo na área de sobreposição, em preto 100% no CMYK.
                    labelShape.Fill.UniformColor.CMYKAssign(0, 0, 0, 100);
                }
                catch
                {
                    // Se a cor falhar em alguma versão, mantém o rótulo
                    // em vez de bloquear o corte inteiro.
                }
                pieces.Add(labelShape);
            }

            // The group is made only when a guide and a label were added; the last panel stays a
            // single rectangle.
            dynamic panel = Convert.ToInt32(pieces.Count) > 1 ? pieces.Group() : candidate;
            panel.Name = $"FP_LONA_PARTE_{i + 1:00}_DE_{count:00}";
            panels.Add(panel);
        }

        if (!keepOriginal)
        {
            try
            {
                // Hiding instead of deleting leaves the original in the file under the panels that
                // now take its place.
                selection.Visible = false;
            }
            catch
            {
                // A peça segue fracionada mesmo se a propriedade no modelo
                // de objeto mudar em outra versão; a remoção é secundária.
            }
        }

        if (Convert.ToInt32(panels.Count) > 0)
        {
            panels.CreateSelection();
        }
    }
}
