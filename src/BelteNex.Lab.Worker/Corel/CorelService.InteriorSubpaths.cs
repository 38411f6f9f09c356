using System;

namespace BelteNex.Corel;

/// <summary>
/// Automação do CorelDRAW.
/// </summary>
internal sealed partial class CorelService
{
    // Remove os subcaminhos internos: mantém apenas os anéis com a mesma orientação do maior anel.
        internal static void RemoveInteriorSubpaths(dynamic shape)
        {
            try
            {
                dynamic subPaths = shape.Curve.SubPaths;
                var count = Convert.ToInt32(subPaths.Count);
                // With zero or one sub-path there is no hole to remove.
                if (count <= 1) return;
                // maior subpath por área como anel de referência
                dynamic reference = subPaths.Item(1);
                var largestArea = Math.Abs(Convert.ToDouble(reference.Area));
                for (int k = 2; k <= count; k++)
                {
                    dynamic subPath = subPaths.Item(k);
                    var area = Math.Abs(Convert.ToDouble(subPath.Area));
                    // Strict comparison keeps the earliest ring when areas tie.
                    if (area > largestArea) { reference = subPath; largestArea = area; }
                }
                var clockwise = Convert.ToBoolean(reference.IsClockwise);
                // Walk backwards so deleting a sub-path does not shift the 1-based indexes still
                // to be visited.
                for (var i = count; i >= 1; i--)
                {
                    dynamic ring = subPaths.Item(i);
                    // anéis com orientação oposta à do referência são furos internos
                    if (Convert.ToBoolean(ring.IsClockwise) != clockwise)
                        ring.Delete();
                }
            }
            catch { }
        }
}
