/*
 * Checks through late-bound COM calls whether a shape, a range or any nested child has a name
 * beginning with a prefix, treating failed calls as no match.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Corel.Interop.VGCore;
using CoreApplication = Corel.Interop.VGCore.Application;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        // ---------------- helpers estáticos ----------------

        private static bool HasOptimizedImage(dynamic range)
        {
            // COM collections here are 1-based.
            for (int i = 1; i <= Convert.ToInt32(range.Count); i++)
            {
                try
                {
                    if (HasNamedShape(range.Item(i), "FP_IMAGEM_OTIMIZADA")) return true;
                }
                catch { /* continua */ }
            }
            // Reached only when no item matched; the range object itself is then checked.
            return HasNamedShape(range, "FP_IMAGEM_OTIMIZADA");
        }

        private static bool HasNamedShape(dynamic shape, string namePrefix)
        {
            try
            {
                string current = Convert.ToString(shape.Name);
                if (current != null
                    && current.StartsWith(namePrefix, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch { /* ignore */ }

            // Runs even if reading the name threw, so unnamed groups still get searched.
            try
            {
                dynamic nested = shape.Shapes;
                for (int i = 1; i <= Convert.ToInt32(nested.Count); i++)
                {
                    // Depth-first; the first match ends the whole search.
                    if (HasNamedShape(nested.Item(i), namePrefix)) return true;
                }
            }
            catch { /* ignore */ }

            return false;
        }
    }
}
