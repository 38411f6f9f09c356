/*
 * Maps a job's product to a license feature key. Before an operation it revalidates the license
 * and throws unless the returned features contain the needed keys.
 */
using BelteNex;
using System.Windows.Forms;
using BelteNex.Corel;
using BelteNex.Licensing;
using BelteNex.Security;

internal static class OperationAccess
{
    /// <summary>
    /// Panelized Lona maps to the adhesive key and other Lona to the grommet key. An unmapped
    /// product throws, which Validate also uses as a check.
    /// </summary>
    public static string Feature(JobOptions o) => o.Product switch
    {
        ProductType.Banner => "visual.banner",
        ProductType.Faixa => "visual.faixa",
        ProductType.Lona when o.LonaPanelize => "visual.adesivo",
        ProductType.XBanner or ProductType.Lona => "visual.lona_ilhos",
        ProductType.Cavalete => "visual.cavalete",
        ProductType.Adesivo => "visual.adesivo",
        ProductType.MesaCorte => "visual.mesa_corte",
        _ => throw new InvalidOperationException("Ferramenta não disponível neste painel.")
    };

    public static async Task Ensure(JobOptions o)
    {
        using var license = new LicenseClient(AppSettings.Load(), new SecureLicenseStore(), new MachineFingerprint());
        var result = await license.RevalidateBeforeOperationAsync();
        if (!result.Allowed) throw new InvalidOperationException(result.Message);
        var features = result.Features ?? license.CurrentFeatures;
        // A cut table with a finish other than Adesivo also needs that finish's own key. The
        // finish is checked as its own product with panelizing off, so Lona maps to
        // visual.lona_ilhos.
        if (o.Product == ProductType.MesaCorte && o.CutTableFinish != ProductType.Adesivo && !features.Contains(Feature(o with { Product = o.CutTableFinish, LonaPanelize = false })))
            throw new InvalidOperationException("Sua licença não permite o acabamento escolhido para a mesa.");
        if (!features.Contains(Feature(o))) throw new InvalidOperationException("Sua licença não permite esta ferramenta.");
    }
}
