using System.Text.Json;
using BelteNex.Imaging;
using BelteNex.Visual;

namespace BelteNex.UI;

/// <summary>
/// Visual is the zero value and so the default environment.
/// </summary>
internal enum ProductionEnvironment
{
    Visual,
    Textile
}
