/*
 * Marks a signature as a visual finish and hands back the same object for further use.
 */
using BelteNex.Models;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private object MarkSignatureAsVisualFinish(object signature, double rotationDegrees)
    {
        try
        {
            // Any exception from marking is swallowed, so the signature is still returned.
            MarkVisualFinish(signature);
        }
        catch
        {
        }

        return signature;
    }
}
