// Identidade central do BelteNex — v1.0.3 Comunicação Visual

namespace BelteNex.Laboratorio
{
    public static class ProductInfo
    {
        public const string Version = "1.0.3";
        public const string Edition = "Comunicação Visual";
        /// <summary>
        /// Caption repeats Version and Edition as literal text, so all three must change together.
        /// </summary>
        public const string Caption = "BelteNex - Comunicação Visual v1.0.3";
        public const string Channel = "corel-visual";
    }
}
