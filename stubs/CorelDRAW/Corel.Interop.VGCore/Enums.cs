// Stand-in for CorelDRAW (the host program): the enumerations of its automation library that the
// project names (cdrUnit) or builds by reflection from method signatures (CorelInterop's Enum.ToObject).
namespace Corel.Interop.VGCore
{
    public enum cdrUnit { cdrInch = 1, cdrMillimeter = 3, cdrCentimeter = 4 }
    public enum cdrFilter { cdrTIFF = 772, cdrJPEG = 774, cdrPNG = 802, cdrPDF = 1333 }
    public enum cdrExportRange { cdrAllPages = 0, cdrCurrentPage = 1, cdrSelection = 2 }
    public enum cdrImageType { cdrRGBColorImage = 4, cdrCMYKColorImage = 5 }
    public enum cdrAntiAliasingType { cdrNoAntiAliasing = 0, cdrNormalAntiAliasing = 1 }
    public enum cdrCompressionType { cdrCompressionNone = 0 }
}
