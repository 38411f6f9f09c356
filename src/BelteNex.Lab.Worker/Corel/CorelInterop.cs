/*
 * Drives CorelDRAW through its interop assembly, which is loaded at runtime from the install
 * folder matching the running application's major version. Each exporter or importer reads
 * app.VersionMajor, loads the assembly through LoadForVersion, finds a method on the document or
 * layer interface by name and invokes it by reflection. Integer codes are converted into that
 * method's own enum parameter types. The PDF paths first apply best-effort settings through
 * TryConfigurePdfX1a and TrySet, which skip missing properties and swallow errors. Several paths
 * unwrap TargetInvocationException so that callers see the exception Corel itself raised.
 */
using System.Reflection;

namespace BelteNex.Corel;

internal static class CorelInterop
{
    /// <summary>
    /// Builds the sixteen ExportBitmap arguments by position, so their order must match the interop
    /// signature exactly. Enum slots are converted with Enum.ToObject against parameter types read
    /// from the method, and the same dpi fills both resolution slots. Nothing here unwraps errors,
    /// so failures surface as TargetInvocationException.
    /// </summary>
    public static object ExportTransparentPng(
        dynamic app,
        dynamic document,
        string file,
        int width,
        int height,
        int dpi)
    {
        int major = Convert.ToInt32(app.VersionMajor);
        // The assembly is located on every call, and LoadForVersion throws FileNotFoundException
        // when no interop DLL can be found.
        Assembly corelAssembly = LoadForVersion(major);
        // With throwOnError true, GetType throws rather than returning null when the interface is
        // absent, which is what makes the null-forgiving operator hold.
        Type documentType = corelAssembly.GetType("Corel.Interop.VGCore.IVGDocument", true)!;
        MethodInfo method = documentType.GetMethod("ExportBitmap") ?? throw new MissingMethodException("Corel ExportBitmap method not found.");
        var parameters = method.GetParameters();

        object[] args =
        {
            file,
            Enum.ToObject(parameters[1].ParameterType, 802), // PNG
            Enum.ToObject(parameters[2].ParameterType, 2),
            Enum.ToObject(parameters[3].ParameterType, 4),
            width,
            height,
            dpi,
            dpi,
            Enum.ToObject(parameters[8].ParameterType, 1),
            false,
            true, // transparent background
            true,
            false,
            Enum.ToObject(parameters[13].ParameterType, 0),
            app.CreateStructPaletteOptions(),
            app.CreateRect(0d, 0d, 0d, 0d)
        };

        return method.Invoke(document, args)!;
    }

    public static object ImportPng(dynamic app, dynamic layer, string file)
    {
        // Delegates with the PNG filter code, so a failed PNG import keeps its
        // TargetInvocationException wrapper, because ImportFile only unwraps for filter 0.
        return ImportFile(app, layer, file, 802);
    }

    /// <summary>Imports a file into an existing layer.</summary>
    /// <param name="filter">0 = vector/CDR, 802 = PNG.</param>
    public static object ImportFile(dynamic app, dynamic layer, string file, int filter = 0)
    {
        int major = Convert.ToInt32(app.VersionMajor);
        Assembly corelAssembly = LoadForVersion(major);
        Type layerType = corelAssembly.GetType("Corel.Interop.VGCore.IVGLayer", true)!;
        MethodInfo importMethod = layerType.GetMethod("ImportEx") ?? throw new MissingMethodException("Corel ImportEx method not found.");
        var parameters = importMethod.GetParameters();

        // Only filter 0 gets Corel's own exception rethrown. With any other filter, such as 802
        // from ImportPng, the reflection wrapper propagates unchanged.
        try
        {
            object[] args =
            {
                file,
                Enum.ToObject(parameters[1].ParameterType, filter),
                app.CreateStructImportOptions()
            };
            return importMethod.Invoke(layer, args)!;
        }
        catch (TargetInvocationException exception) when (filter == 0 && exception.InnerException is not null)
        {
            throw exception.InnerException;
        }
    }

    public static object ExportPdf(dynamic app, dynamic document, string file, bool currentPage = false)
    {
        // Settings are applied before the export so that ExportEx sees them. Failures there are
        // swallowed, so the export goes ahead regardless.
        TryConfigurePdfX1a(document);
        int major = Convert.ToInt32(app.VersionMajor);
        Assembly corelAssembly = LoadForVersion(major);
        Type documentType = corelAssembly.GetType("Corel.Interop.VGCore.IVGDocument", true)!;
        MethodInfo method = documentType.GetMethod("ExportEx") ?? throw new MissingMethodException("Corel ExportEx method not found.");

        // CorelDRAW's PDF export can inherit the currently selected document color
        // profile.  When that profile is absent/unusable for FOGRA39, Corel writes
        // an OutputIntent whose channel count does not match the page shader
        // (commonly a four-channel CMYK shader paired with a three-channel
        // profile), and Ghostscript/pdfTeX consequently produces magenta artifacts
        // in the final PDF. Keep the FOGRA39 conversion pipeline authoritative.
        dynamic exportOptions = app.CreateStructExportOptions();
        exportOptions.UseColorProfile = false;

        try
        {
            // Both enum arguments take their types from the ExportEx parameters. The page-range
            // value is 1 when currentPage is true and 2 otherwise.
            return method.Invoke(document, new object[]
            {
                file,
                Enum.ToObject(method.GetParameters()[1].ParameterType, 1333),
                Enum.ToObject(method.GetParameters()[2].ParameterType, currentPage ? 1 : 2),
                exportOptions,
                app.CreateStructPaletteOptions()
            })!;
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            // Rethrows Corel's exception in place of the reflection wrapper.
            throw exception.InnerException;
        }
    }

    /// <summary>Publishes a PostScript-oriented PDF, avoiding bitmap recompression by the PDF export filter.</summary>
    public static void PublishPdf(dynamic app, dynamic document, string file)
    {
        TryConfigurePdfX1a(document);
        try
        {
            // The late-bound call is tried first. If the dynamic binder cannot resolve a
            // one-argument PublishToPDF, it throws RuntimeBinderException, which is swallowed so
            // that the reflection path below runs. Any other exception from this call propagates.
            document.PublishToPDF(file);
            return;
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
        }

        int major = Convert.ToInt32(app.VersionMajor);
        Assembly corelAssembly = LoadForVersion(major);
        Type documentType = corelAssembly.GetType("Corel.Interop.VGCore.IVGDocument", true)!;
        MethodInfo method = documentType.GetMethod("PublishToPDF") ?? throw new MissingMethodException("Corel PublishToPDF method not found.");
        try
        {
            var parameters = method.GetParameters();
            // With a single parameter, only the file is passed. Otherwise the file goes first and
            // each later parameter gets its declared default, or Type.Missing when it has none.
            // For example, a signature (file, options, range = 3) yields {file, Type.Missing, 3}.
            object[] arguments = parameters.Length == 1
                ? new object[] { file }
                : parameters.Select((parameter, index) => index == 0 ? file : parameter.HasDefaultValue ? parameter.DefaultValue! : Type.Missing).ToArray();
            method.Invoke(document, arguments);
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            throw exception.InnerException;
        }
    }

    /// <summary>
    /// Exports a PDF using the standard PDF export filter rather than PublishToPDF.
    /// </summary>
    public static void ExportPdfDirect(dynamic app, dynamic document, string file, bool currentPage = false)
    {
        TryConfigurePdfX1a(document);
        int major = Convert.ToInt32(app.VersionMajor);
        Assembly corelAssembly = LoadForVersion(major);
        Type documentType = corelAssembly.GetType("Corel.Interop.VGCore.IVGDocument", true)!;
        // Looks up Export rather than ExportEx but passes the same five arguments, so Invoke
        // throws if Export's signature differs. The return value is discarded.
        MethodInfo exportMethod = documentType.GetMethod("Export") ?? throw new MissingMethodException("Corel Export method not found.");
        ParameterInfo[] parameters = exportMethod.GetParameters();
        dynamic exportOptions = app.CreateStructExportOptions();
        // The document profile is disabled here for the same reason given in ExportPdf.
        exportOptions.UseColorProfile = false;

        try
        {
            exportMethod.Invoke(document, new object[]
            {
                file,
                Enum.ToObject(parameters[1].ParameterType, 1333),
                Enum.ToObject(parameters[2].ParameterType, currentPage ? 1 : 2),
                exportOptions,
                app.CreateStructPaletteOptions()
            });
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            throw exception.InnerException;
        }
    }

    /// <summary>Best-effort PostScript/PDF hints for print-oriented exports.</summary>
    private static void TryConfigurePdfX1a(dynamic document)
    {
        try
        {
            // Reading PDFSettings can itself throw, and the outer catch covers that case. Each
            // TrySet swallows its own failures, so one missing property does not stop the
            // remaining ones.
            object settings = document.PDFSettings;
            TrySet(settings, "UseColorProfile", false);
            TrySet(settings, "EmbedFonts", true);
            TrySet(settings, "SubsetFonts", true);
            TrySet(settings, "BitmapCompression", 0);
            TrySet(settings, "EmbedColorProfile", false);
            TrySet(settings, "EmbedICCProfile", false);
            TrySet(settings, "PreserveColorNumbers", true);
        }
        catch
        {
            // Property names vary by CorelDRAW version.
        }
    }

    /// <summary>
    /// Sets one property by reflection, adapting the value to the property's type where it can, and
    /// silently does nothing on any failure.
    /// </summary>
    private static void TrySet(object target, string property, object value)
    {
        try
        {
            Type type = target.GetType();
            PropertyInfo? pi = type.GetProperty(property);
            // Missing or read-only properties are skipped without error.
            if (pi == null || !pi.CanWrite) return;
            object converted = value;
            if (value is string && pi.PropertyType != typeof(string))
            {
                if (pi.PropertyType.IsEnum)
                {
                    // A string value on an enum property is treated as a request for the PDF/X
                    // member. The first enum name containing X1 or PDFX, case-insensitively, is
                    // parsed and used. If no name matches, converted is still a string and the
                    // method returns without setting anything.
                    foreach (string name in Enum.GetNames(pi.PropertyType))
                    {
                        if (name.Contains("X1", StringComparison.OrdinalIgnoreCase)
                            || name.Contains("PDFX", StringComparison.OrdinalIgnoreCase)
                            || name.Contains("PdfX", StringComparison.OrdinalIgnoreCase))
                        {
                            converted = Enum.Parse(pi.PropertyType, name);
                            break;
                        }
                    }

                    if (converted is string) return;
                }
                else
                {
                    // A string value for a property that is neither string nor enum is dropped.
                    return;
                }
            }
            else if (value is bool flag && pi.PropertyType != typeof(bool))
            {
                // A bool goes to a non-bool property as 1 or 0. For example, EmbedFonts true on an
                // int-typed property becomes 1.
                converted = flag ? 1 : 0;
            }

            // Type mismatches from SetValue fall through to the empty catch.
            pi.SetValue(target, converted);
        }
        catch
        {
        }
    }

    public static object ExportBitmap(dynamic app, dynamic document, string file, int width, int height, int dpi,
        bool cmyk = false, ProductionFormat format = ProductionFormat.Jpeg)
    {
        int major = Convert.ToInt32(app.VersionMajor);
        Assembly corelAssembly = LoadForVersion(major);
        Type documentType = corelAssembly.GetType("Corel.Interop.VGCore.IVGDocument", true)!;
        MethodInfo method = documentType.GetMethod("ExportBitmap") ?? throw new MissingMethodException("Corel ExportBitmap method not found.");
        var parameters = method.GetParameters();
        // Every format other than Tiff gets the JPEG code.
        int filter = format == ProductionFormat.Tiff ? 772 : 774; // Corel cdrTIF / cdrJPEG

        // Uses the same positional layout as ExportTransparentPng, with three differences: the
        // filter, the fourth argument (5 when cmyk is set, otherwise 4), and the
        // transparent-background slot set to false.
        object[] args =
        {
            file,
            Enum.ToObject(parameters[1].ParameterType, filter),
            Enum.ToObject(parameters[2].ParameterType, 2),
            Enum.ToObject(parameters[3].ParameterType, cmyk ? 5 : 4),
            width,
            height,
            dpi,
            dpi,
            Enum.ToObject(parameters[8].ParameterType, 1),
            false,
            false,
            true,
            false,
            Enum.ToObject(parameters[13].ParameterType, 0),
            app.CreateStructPaletteOptions(),
            app.CreateRect(0d, 0d, 0d, 0d)
        };

        try
        {
            return method.Invoke(document, args)!;
        }
        catch (TargetInvocationException exception) when (exception.InnerException is not null)
        {
            throw exception.InnerException;
        }
    }

    private static Assembly LoadForVersion(int versionMajor)
    {
        // The suite folder name carries a year, derived by adding 1998 to the major version.
        int year = versionMajor + 1998;
        string path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            "Corel",
            $"CorelDRAW Graphics Suite {year}",
            "Programs64",
            "Assemblies",
            "Corel.Interop.VGCore.dll");

        // The fast path uses the Programs64 folder of the suite whose name matches the version.
        if (File.Exists(path)) return Assembly.LoadFrom(path);

        string corelRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Corel");
        // The fallback searches every subfolder of Program Files\Corel. It takes whichever interop
        // DLL the enumeration yields first under a path containing Programs64.
        string? discovered = Directory.Exists(corelRoot)
            ? Directory.EnumerateFiles(corelRoot, "Corel.Interop.VGCore.dll", SearchOption.AllDirectories)
                .FirstOrDefault(path => path.Contains("Programs64", StringComparison.OrdinalIgnoreCase))
            : null;

        // If there is no Corel folder or no match, this exception reaches the calling export or
        // import method.
        if (discovered is null) throw new FileNotFoundException("Biblioteca de automação do CorelDRAW não encontrada.");
        return Assembly.LoadFrom(discovered);
    }
}
