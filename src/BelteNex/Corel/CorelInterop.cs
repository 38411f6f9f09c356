/*
 * Calls CorelDRAW's VGCore automation methods (ExportBitmap, ImportEx, ExportEx, Export,
 * PublishToPDF) through reflection rather than compile-time references. Each public method reads
 * the running application's VersionMajor and loads the matching Corel.Interop.VGCore assembly with
 * LoadForVersion. It then finds the method on the interop interface type and builds the argument
 * array, turning plain integers into that method's own enum parameter types. Most methods catch
 * TargetInvocationException and rethrow its inner exception, so callers see the COM or Corel error
 * itself rather than the reflection wrapper.
 */
namespace BelteNex.Corel;

/// <summary>
/// Carrega o Interop VGCore no runtime correspondente à versão instalada do CorelDRAW.
/// </summary>
internal static class CorelInterop
{
    public static object ExportTransparentPng(object app, object document, string file, int width, int height, int dpi)
    {
        // The version comes from the live application object, so the interop assembly that gets
        // loaded matches the running CorelDRAW and not whatever install was found first.
        int version = Convert.ToInt32(((dynamic)app).VersionMajor);
        var assembly = LoadForVersion(version);
        var documentType = assembly.GetType("Corel.Interop.VGCore.IVGDocument", true)!;
        var method = documentType.GetMethod("ExportBitmap") ?? throw new MissingMethodException("Corel ExportBitmap method not found.");
        var parameters = method.GetParameters();
        // Converts an integer into the enum type declared for parameter index of ExportBitmap, so
        // the call needs no compile-time reference to the interop enums; the index must match the
        // positions in the argument list below.
        object EnumAt(int index, int value) => Enum.ToObject(parameters[index].ParameterType, value);
        // Same argument layout as ExportBitmap below, but the filter is fixed to PNG, the color
        // mode is always RGB, and position 10 is true instead of false. There is no try/catch
        // here, so a failure inside Corel reaches the caller wrapped in TargetInvocationException.
        return method.Invoke(document,
        [
            file,
            EnumAt(1, 802),      // cdrPNG
            EnumAt(2, 2),
            EnumAt(3, 4),        // cdrRGBColorImage
            width,
            height,
            dpi,
            dpi,
            EnumAt(8, 1),
            false,
            true,
            true,
            false,
            EnumAt(13, 0),
            ((dynamic)app).CreateStructPaletteOptions(),
            ((dynamic)app).CreateRect(0d, 0d, 0d, 0d)
        ])!;
    }

    /// <summary>
    /// Passes filter 802, the same value the PNG export uses. Because the filter is nonzero,
    /// ImportFile does not unwrap failures for this call.
    /// </summary>
    public static object ImportPng(object app, object layer, string file) =>
        ImportFile((dynamic)app, layer, file, 802);

    /// <summary>
    /// filter 0 is the default; it is converted to ImportEx's filter enum at parameter index 1.
    /// </summary>
    public static object ImportFile(object app, object layer, string file, int filter = 0)
    {
        var version = Convert.ToInt32(((dynamic)app).VersionMajor);
        var layerType = LoadForVersion(version).GetType("Corel.Interop.VGCore.IVGLayer", throwOnError: true);
        var method = layerType.GetMethod("ImportEx") ?? throw new MissingMethodException("Corel ImportEx method not found.");
        var parameters = method.GetParameters();
        try
        {
            return method.Invoke(layer, new object[]
            {
                file,
                Enum.ToObject(parameters[1].ParameterType, filter),
                ((dynamic)app).CreateStructImportOptions()
            });
        }
        catch (System.Reflection.TargetInvocationException ex) when (filter == 0 && ex.InnerException is not null)
        {
            // The inner exception is unwrapped only when filter is 0. With any other filter, such
            // as the 802 from ImportPng, the TargetInvocationException itself propagates.
            throw ex.InnerException;
        }
    }

    public static object ExportPdf(object app, object document, string file, bool currentPage = false)
    {
        int version = Convert.ToInt32(((dynamic)app).VersionMajor);
        var assembly = LoadForVersion(version);
        var documentType = assembly.GetType("Corel.Interop.VGCore.IVGDocument", true)!;
        var method = documentType.GetMethod("ExportEx") ?? throw new MissingMethodException("Corel ExportEx method not found.");
        var parameters = method.GetParameters();
        object EnumAt(int index, int value) => Enum.ToObject(parameters[index].ParameterType, value);
        // The export options struct is created by the application and has UseColorProfile set
        // before it is passed as the fourth argument to ExportEx.
        var options = ((dynamic)app).CreateStructExportOptions();
        options.UseColorProfile = true;
        try
        {
            // The third enum is 1 when currentPage is true and 2 otherwise, so the page range
            // depends only on that flag. ExportEx's return value is passed back to the caller.
            return method.Invoke(document,
            [
                file,
                EnumAt(1, 1333),
                EnumAt(2, currentPage ? 1 : 2),
                options,
                ((dynamic)app).CreateStructPaletteOptions()
            ])!;
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
    }

    /// <summary>
    /// Gera uma cópia completa em PDF do documento aberto.
    /// </summary>
    public static void PublishPdf(object app, object document, string file)
    {
        // Tries late binding first with a single argument. A RuntimeBinderException, for example
        // when the method needs more parameters, falls through to the reflection path below. Any
        // other exception propagates.
        try
        {
            ((dynamic)document).PublishToPDF(file);
            return;
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException) { }
        int version = Convert.ToInt32(((dynamic)app).VersionMajor);
        var documentType = LoadForVersion(version).GetType("Corel.Interop.VGCore.IVGDocument", true)!;
        var method = documentType.GetMethod("PublishToPDF") ?? throw new MissingMethodException("Corel PublishToPDF method not found.");
        try
        {
            var parameters = method.GetParameters();
            // With one parameter only the file is passed. Otherwise index 0 gets the file, and
            // every other parameter gets its declared default or Type.Missing so COM applies its
            // own default.
            object?[] arguments = parameters.Length == 1
                ? [file]
                : [.. parameters.Select((parameter, index) => index == 0 ? file : parameter.HasDefaultValue ? parameter.DefaultValue : Type.Missing)];
            method.Invoke(document, arguments);
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
    }

    /// <summary>
    /// Same arguments as ExportPdf, but it calls Export instead of ExportEx and discards the
    /// result.
    /// </summary>
    public static void ExportPdfDirect(object app, object document, string file, bool currentPage = false)
    {
        var version = Convert.ToInt32(((dynamic)app).VersionMajor);
        var assembly = LoadForVersion(version);
        var documentType = assembly.GetType("Corel.Interop.VGCore.IVGDocument", throwOnError: true);
        var method = documentType.GetMethod("Export") ?? throw new MissingMethodException("Corel Export method not found.");
        var parameters = method.GetParameters();
        object EnumAt(int index, int value) => Enum.ToObject(parameters[index].ParameterType, value);
        var options = ((dynamic)app).CreateStructExportOptions();
        options.UseColorProfile = true;
        try
        {
            method.Invoke(document, new object[]
            {
                file,
                EnumAt(1, 1333),
                EnumAt(2, currentPage ? 1 : 2),
                options,
                ((dynamic)app).CreateStructPaletteOptions()
            });
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
    }

    public static object ExportBitmap(object app, object document, string file, int width, int height, int dpi,
        bool cmyk = false, ProductionFormat format = ProductionFormat.Jpeg)
    {
        var version = Convert.ToInt32(((dynamic)app).VersionMajor);
        var assembly = LoadForVersion(version);
        var documentType = assembly.GetType("Corel.Interop.VGCore.IVGDocument", throwOnError: true);
        var method = documentType.GetMethod("ExportBitmap") ?? throw new MissingMethodException("Corel ExportBitmap method not found.");
        var parameters = method.GetParameters();
        object EnumAt(int index, int value) => Enum.ToObject(parameters[index].ParameterType, value);
        // Any format other than Tiff, including the default Jpeg, selects filter 774.
        int filter = format == ProductionFormat.Tiff ? 772 : 774; // cdrTIFF / cdrJPEG
        object[] arguments =
        [
            file,
            EnumAt(1, filter),
            EnumAt(2, 2),
            EnumAt(3, cmyk ? 5 : 4), // cdrCMYKColorImage / cdrRGBColorImage
            width,
            height,
            dpi,
            dpi,
            EnumAt(8, 1),
            false,
            false,
            true,
            false,
            EnumAt(13, 0),
            ((dynamic)app).CreateStructPaletteOptions(),
            ((dynamic)app).CreateRect(0d, 0d, 0d, 0d)
        ];
        try
        {
            // The returned object comes straight from Corel's ExportBitmap; the null-forgiving
            // operator asserts it is non-null without checking.
            return method.Invoke(document, arguments)!;
        }
        catch (System.Reflection.TargetInvocationException ex) when (ex.InnerException is not null)
        {
            throw ex.InnerException;
        }
    }

    private static System.Reflection.Assembly LoadForVersion(int versionMajor)
    {
        // VersionMajor is mapped to the suite's year folder; for example, version 25 gives 25 +
        // 1998 = 2023, so the path contains "CorelDRAW Graphics Suite 2023".
        var year = versionMajor + 1998;
        var exact = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Corel", $"CorelDRAW Graphics Suite {year}", "Programs64", "Assemblies", "Corel.Interop.VGCore.dll");
        if (File.Exists(exact)) return System.Reflection.Assembly.LoadFrom(exact);

        var installDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Corel");
        // The fallback searches every subfolder of Program Files\Corel and takes the first
        // Corel.Interop.VGCore.dll, in enumeration order, whose path contains "Programs64" in any
        // letter case. It may therefore load an assembly from a different installed version.
        var fallback = Directory.Exists(installDirectory)
            ? Directory.EnumerateFiles(installDirectory, "Corel.Interop.VGCore.dll", SearchOption.AllDirectories)
                .FirstOrDefault(path => path.Contains("Programs64", StringComparison.OrdinalIgnoreCase))
            : null;
        // A FileNotFoundException is thrown when the Corel folder is missing or no matching file
        // is found. The assembly is loaded again on every public call.
        return fallback is null
            ? throw new FileNotFoundException("Biblioteca de automação do CorelDRAW não encontrada.")
            : System.Reflection.Assembly.LoadFrom(fallback);
    }
}
