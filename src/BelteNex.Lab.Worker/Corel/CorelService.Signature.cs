/*
 * Runs the visual-finish step on a signature, ignores any failure it raises, and returns the
 * signature.
 */
using CorelDRAW = Corel.Interop.VGCore.Application;
using CorelImage = Corel.Interop.VGCore.Document;
using CorelShape = Corel.Interop.VGCore.Shape;
using CorelRange = Corel.Interop.VGCore.ShapeRange;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        private object MarkSignatureAsVisualFinish(object signature, double rotationDegrees)
        {
            // Any exception from MarkVisualFinish is discarded, so the caller is never interrupted
            // by it.
            try
            {
                // conclui o traco visual para aplicar fills/outline sem erro
                MarkVisualFinish(signature);
            }
            catch
            {
            }

            // The same reference is returned whether or not finishing succeeded.
            return signature;
        }
    }
}
