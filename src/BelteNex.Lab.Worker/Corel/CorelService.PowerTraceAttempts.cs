/*
 * Vectorizes a bitmap shape through a late-bound CorelDRAW Trace call, trying a fixed list of
 * argument sets in order until one succeeds.
 */
using System;
using System.Diagnostics;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static object StartPowerTrace(object bitmapShape, short smoothing, short detail, int colors, bool removeBackground)
    {
        // Earlier entries win; colors never changes, and the last three entries turn background
        // removal off.
        var attempts = new[]
        {
            (0, colors, 2, 2, removeBackground),
            (0, colors, 1, 2, removeBackground),
            (2, colors, 2, 2, removeBackground),
            (2, colors, 1, 2, removeBackground),
            (1, colors, 2, 2, removeBackground),
            (0, colors, 2, 0, removeBackground),
            (0, colors, 2, 2, false),
            (2, colors, 2, 2, false),
            (1, colors, 0, 2, false)
        };
        // If every attempt throws, this last failure becomes the inner exception.
        Exception? last = null;
        foreach (var attempt in attempts)
        {
            try
            {
                // Because the call is dynamic, a missing member or a rejected argument also throws
                // here and moves on to the next set.
                return ((dynamic)bitmapShape).Bitmap.Trace(
                    attempt.Item1,
                    smoothing,
                    detail,
                    attempt.Item2,
                    attempt.Item3,
                    attempt.Item4,
                    false,
                    attempt.Item5,
                    true
                );
            }
            catch (Exception ex)
            {
                last = ex;
            }
        }
        throw new InvalidOperationException("O CorelDRAW não aceitou a vetorização automática desta imagem. Tente reduzir a quantidade de cores ou selecione uma imagem bitmap simples.", last);
    }
}
