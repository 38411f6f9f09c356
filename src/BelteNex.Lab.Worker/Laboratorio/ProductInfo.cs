/*
 * Compile-time product strings; Caption spells out the version on its own, so it and Version must
 * change together.
 */
namespace BelteNex.Laboratorio;

public static class ProductInfo
{
    public const string Version = "1.0.3";
    public const string Edition = "Comunicação Visual";
    public const string Caption = "BelteNex - Comunicação Visual v1.0.3";
    public const string Channel = "corel-visual";
}
