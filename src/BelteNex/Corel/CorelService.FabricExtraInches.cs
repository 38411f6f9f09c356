/*
 * Converts optional fabric shrink-compensation extras from centimetres to inches for one product,
 * giving zero unless compensation is on, the job's product matches and the extra is positive.
 */
using BelteNex.Models;
using BelteNex.Resources;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        /// <summary>
        /// The negated comparison also turns NaN into zero; for example, 5.08 cm gives 2 inches.
        /// </summary>
        private static double FabricExtraInches(JobOptions options, ProductType product)
            => !options.FabricShrinkCompensation || options.Product != product || !(options.FabricExtraCentimeters > 0d)
                ? 0d
                : options.FabricExtraCentimeters / 2.54;

        /// <summary>
        /// Same rule, applied to the side extra.
        /// </summary>
        private static double FabricSideExtraInches(JobOptions options, ProductType product)
            => !options.FabricShrinkCompensation || options.Product != product || !(options.FabricSideExtraCentimeters > 0d)
                ? 0d
                : options.FabricSideExtraCentimeters / 2.54;
    }
}
