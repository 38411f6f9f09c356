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
                dynamic S = shape.Curve.SubPaths;
                var qc = Convert.ToInt32(S.Count);
                // With zero or one sub-path there is no hole to remove.
                if (qc <= 1) return;
                // maior subpath por área como anel de referência
                dynamic refC = S.Item(1);
                var bestA = Math.Abs(Convert.ToDouble(refC.Area));
                for (int k = 2; k <= qc; k++)
                {
                    dynamic c = S.Item(k);
                    var a = Math.Abs(Convert.ToDouble(c.Area));
                    // Strict comparison keeps the earliest ring when areas tie.
                    if (a > bestA) { refC = c; bestA = a; }
                }
                var cw = Convert.ToBoolean(refC.IsClockwise);
                // Walk backwards so deleting a sub-path does not shift the 1-based indexes still
                // to be visited.
                for (var i = qc; i >= 1; i--)
                {
                    dynamic ci = S.Item(i);
                    // anéis com orientação oposta à do referência são furos internos
                    if (Convert.ToBoolean(ci.IsClockwise) != cw)
                        ci.Delete();
                }
            }
            catch { }
        }
}
