/*
 * Places artistic text on the active layer at the origin and shrinks its font step by step until
 * FitsTextBox accepts it.
 */
using Corel.Interop.VGCore;
using System.Text.Json;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Windows.Forms;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private object CreateFittedText(string value, double initialSize, double maxWidth, double maxHeight)
    {
        dynamic text = _app!.ActiveLayer.CreateArtisticText(0, 0, value);
        // The floor is 35% of the start size, clamped to 1.8–3; for example, 10 gives 3.
        double lowerBound = Math.Min(3D, Math.Max(1.8D, initialSize * 0.35D));
        double size = initialSize;
        text.Text.Story.Size = size;
        for (int i = 0; i < 18 && !FitsTextBox(text, maxWidth, maxHeight); i++)
        {
            // A non-positive limit leaves that side unconstrained, with a ratio of 1.
            dynamic widthRatio = maxWidth > 0D
                ? maxWidth / Math.Max(0.001D, Convert.ToDouble(text.SizeWidth))
                : 1D;
            dynamic heightRatio = maxHeight > 0D
                ? maxHeight / Math.Max(0.001D, Convert.ToDouble(text.SizeHeight))
                : 1D;
            dynamic ratio = Math.Min(widthRatio, heightRatio);

            // Each pass cuts the size by at least 8% and at most 55%; for example, a ratio of 0.5
            // gives a factor of 0.48.
            size = (double)Math.Max(lowerBound, size * Math.Min(0.92D, Math.Max(0.45D, ratio * 0.96D)));
            text.Text.Story.Size = size;
            if (size <= lowerBound + 0.01D)
            {
                break;
            }
        }

        return text;
    }
}
