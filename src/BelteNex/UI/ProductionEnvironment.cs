/*
 * Lists the two production environments, Visual and Textile.
 */
using System.Text.Json;

namespace BelteNex.UI;

internal enum ProductionEnvironment
{
    Visual,
    Textile
}
