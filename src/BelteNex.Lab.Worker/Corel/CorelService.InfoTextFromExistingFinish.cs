/*
 * Computes the finished and final sizes in centimetres from an existing document range and passes
 * both pairs to BuildInfoText. The finished size is the range size converted from inches, and the
 * final size subtracts the margins that apply to the chosen product.
 */
namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private static string BuildInfoTextFromExistingFinish(JobOptions options, dynamic range)
    {
        // Multiplying by 2.54 treats the size as inches. Each size is floored at 0.01 cm, so a
        // zero size or an oversized margin never gives a zero or negative size.
        var widthFinishedCm = Math.Max(0.01, Convert.ToDouble(range.SizeWidth) * 2.54);
        var heightFinishedCm = Math.Max(0.01, Convert.ToDouble(range.SizeHeight) * 2.54);
        var finalWidthCm = widthFinishedCm;
        var finalHeightCm = heightFinishedCm;

        // Products with no case here keep the final size equal to the finished size.
        switch (options.Product)
        {
            case ProductType.Faixa:
                finalWidthCm = Math.Max(0.01, widthFinishedCm - options.BleedCentimeters);
                break;
            case ProductType.Banner:
                finalHeightCm = Math.Max(0.01, heightFinishedCm - options.BleedCentimeters);
                break;
            case ProductType.Lona:
                finalWidthCm = Math.Max(0.01, widthFinishedCm - (options.BleedCentimeters * 2));
                finalHeightCm = Math.Max(0.01, heightFinishedCm - (options.BleedCentimeters * 2));
                break;
            case ProductType.XBanner:
                // Width subtracts the reinforcement only when the mode is Reinforced, but height
                // always subtracts it twice. For example, a height of 200 with a 3 cm
                // reinforcement gives 194.
                finalWidthCm = Math.Max(0.01, widthFinishedCm - (options.XBannerReinforcement == XBannerReinforcementMode.Reinforced ? options.XBannerReinforcementCentimeters * 2 : 0));
                finalHeightCm = Math.Max(0.01, heightFinishedCm - (options.XBannerReinforcementCentimeters * 2));
                break;
            case ProductType.RollUp:
                finalHeightCm = Math.Max(0.01, heightFinishedCm - options.RollUpTopBleedCentimeters - options.RollUpBottomBleedCentimeters);
                break;
            case ProductType.Cavalete:
                // A null per-axis bleed falls back to BleedCentimeters. For example, a width of 60
                // with a bleed of 1 gives 58.
                finalWidthCm = Math.Max(0.01, widthFinishedCm - ((options.HorizontalBleedCentimeters ?? options.BleedCentimeters) * 2));
                finalHeightCm = Math.Max(0.01, heightFinishedCm - ((options.VerticalBleedCentimeters ?? options.BleedCentimeters) * 2));
                break;
        }

        return BuildInfoText(options, finalWidthCm, finalHeightCm, widthFinishedCm, heightFinishedCm);
    }
}
