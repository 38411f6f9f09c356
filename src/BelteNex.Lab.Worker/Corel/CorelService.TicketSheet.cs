/*
 * Drives a COM-automated CorelDRAW instance to lay out one ticket sheet per job and export it as a
 * PNG, returning the file path. ProcessAsync sends every call to one lazily created shared
 * service; ProcessInternalAsync then attaches to or starts the application, opens a command group,
 * sizes the page, adds layers and draws counter text, crop marks and separator lines. For
 * "aligned" jobs it also adds a temporary guide rectangle and per-slot counters. The order
 * matters: BuildPage must create the "aligned" layer before the rectangle is drawn on it. The
 * finally block closes the document and ends the command group, whether the job succeeds or fails.
 */
using System.Runtime.InteropServices;
using BelteNex.Lab.Shared;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    /// <summary>
    /// Shared service created on first use; Gate guards only its creation.
    /// </summary>
    private static CorelService? _instance;
    private static readonly object Gate = new();

    public static async Task<string> ProcessAsync(JobOptions options, CancellationToken cancellationToken)
    {
        CorelService service;
        lock (Gate)
        {
            // The lock makes concurrent first calls agree on one instance, but
            // ProcessInternalAsync itself runs outside the lock.
            _instance ??= new CorelService();
            service = _instance;
        }

        // ConfigureAwait(false) lets the continuation run without the caller's synchronization
        // context.
        return await service.ProcessInternalAsync(options, cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> ProcessInternalAsync(JobOptions options, CancellationToken cancellationToken)
    {
        // Yielding returns control to the caller before any blocking COM work starts, so the Corel
        // calls run as a continuation.
        await Task.Yield();

        Directory.CreateDirectory(options.OutputPath);
        // Names are built from time to the second plus a unique suffix, so two jobs finishing in
        // the same second never write to the same file.
        var pngPath = Path.Combine(options.OutputPath, $"output_{DateTime.UtcNow:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.png");

        CoreDrawApplication? app = null;
        dynamic? doc = null;
        object? aligned = null;
        try
        {
            // Each setting below is changed on whatever instance is found, so a user's running
            // CorelDRAW is changed too; only macro dialogs and events are reset in finally.
            app = GetActiveApplicationOrStart();
            app.SuppressMacroSecurityDialogs = true;
            app.EventsEnabled = true;
            app.StatusBarVisible = false;
            app.VisualRefreshRate = vgRefreshRateEnum.vgRefreshRateOptimal;
            app.Interactive = true;
            app.OptimizeFonts = true;

            app.PrintSettings.JobInfo.JobName = options.MachineType;

            // Every edit until EndCommandGroup in finally is grouped under this one command name.
            app.BeginCommandGroup("BelteNex");
            EnsureDocument(app);
            doc = app.ActiveDocument;
            var page = BuildPage(app, options);

            // The countdown text goes on the active layer under the bottom-centre rule ("B"), then
            // moves to its own layer.
            var countdown = CreateCounterText(page, "B", options.TicketCountdown);
            countdown.LayerName = "countdown";

            int[]? orderToDraw = null;
            if (options.MachineType == "aligned")
            {
                // Guide width is half the paper plus the offset, e.g. PaperWidth 30 and
                // AlignOffset 1 give 16.
                var alignWidth = options.PaperWidth / 2.0 + options.AlignOffset;
                aligned = page.Layers["aligned"].CreateRectangle(0, 0, alignWidth, options.PaperHeight);
                orderToDraw = options.TicketAlignedOrderToParse;
            }

            // Shared x offset for separators and counters, e.g. AlignOffset 1 plus Separation 2
            // gives 3.
            var totalWidthCm = options.AlignOffset + options.Separation;

            DrawCropMarks(page, options);

            // orderToDraw is still null here for non-aligned jobs, so their summary text lists no
            // order numbers.
            var allCounterText = BuildAllCounterText(options, orderToDraw);
            var counterText = CreateCounterText(page, "E", allCounterText);
            counterText.LayerName = "vinco";

            DrawSeparators(page, options, orderToDraw, totalWidthCm);

            if (options.MachineType == "aligned")
            {
                DrawCounters(page, options, orderToDraw, totalWidthCm);
            }

            // Active layer is reset before the temporary guide rectangle is removed; the
            // "aligned" layer itself stays, since the counters are drawn on it.
            doc.ActiveLayer = page.Layers[FirstLayerName(page)];
            if (aligned is not null)
            {
                ((dynamic)aligned).Delete();
            }

            // The guide rectangle is already deleted, so it never shows in the export; the path is
            // returned only after Export succeeds.
            doc.Export(pngPath);

            return pngPath;
        }
        finally
        {
            // The document is closed on failure too, so the next job never reuses its shapes and
            // layers.
            try { doc?.Close(); } catch { }
            try
            {
                if (app is not null)
                {
                    app.SuppressMacroSecurityDialogs = false;
                    app.EventsEnabled = false;
                    app.EndCommandGroup();
                }
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Attaches to a running CorelDRAW through the running-object table first. Any failure there,
    /// including an object that won't convert, falls through to starting a new instance from the
    /// ProgID. A missing registration and a failed start both end in InvalidOperationException, the
    /// latter keeping the cause as inner exception.
    /// </summary>
    private static CoreDrawApplication GetActiveApplicationOrStart()
    {
        try
        {
            var active = Marshal.GetActiveObject("CorelDRAW.Application");
            if (TryConvertToApp(active) is { } instance)
            {
                return instance;
            }
        }
        catch
        {
            // Fallback below.
        }

        var type = Type.GetTypeFromProgID("CorelDRAW.Application");
        if (type is null)
        {
            throw new InvalidOperationException("Corel Community CorelDRAW.Application nao foi encontrado.");
        }

        object app;
        try
        {
            app = Activator.CreateInstance(type)!;
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("Falha ao abrir o Corel Community CorelDRAW.Application.", ex);
        }

        var result = TryConvertToApp(app);
        if (result is null)
        {
            throw new InvalidOperationException("Falha ao abrir o Corel Community CorelDRAW.Application.");
        }

        return result;
    }

    /// <summary>
    /// Tries a direct cast first, then wraps the object's IDispatch pointer in the typed interface;
    /// any exception during either step yields null, not a throw.
    /// </summary>
    private static CoreDrawApplication? TryConvertToApp(object value)
    {
        try
        {
            if (value is CoreDrawApplication app)
            {
                return app;
            }

            if (IDispatchBinder.TryGetIDispatch(value) is { } dispatch)
            {
                var converted = Marshal.GetTypedObjectForIUnknown(dispatch, typeof(CoreDrawApplication));
                return converted as CoreDrawApplication;
            }
        }
        catch
        {
            return null;
        }

        return null;
    }

    /// <summary>
    /// Any exception from reading Width is taken to mean there is no usable document, and a new one
    /// is created; the caller then reads ActiveDocument again.
    /// </summary>
    private static void EnsureDocument(CoreDrawApplication app)
    {
        dynamic doc = app.ActiveDocument;
        try
        {
            _ = doc.Width;
        }
        catch
        {
            _ = app.CreateDocument();
        }
    }

    /// <summary>
    /// Resizes the active page to the paper size and adds layers from a two-name argument list; the
    /// later Layers["aligned"] lookup depends on this call.
    /// </summary>
    private static dynamic BuildPage(CoreDrawApplication app, JobOptions options)
    {
        dynamic page = app.ActivePage;
        page.SetSize(options.PaperWidth, options.PaperHeight);

        dynamic args = app.CreateArgumentList();
        args.Add("Calques");
        args.Add("aligned");
        page.AddLayers(2, ref args);
        return page;
    }

    /// <summary>
    /// Creates 20 pt Arial text on the active layer, positions it by anchor code and converts it to
    /// curves. Codes containing T or B offset by half the text height, including "TL", "TR" and
    /// "BR"; only "L" and "R" use half the width. Codes with no case, such as "E", keep their
    /// creation point at 0,0 and get bottom-centre anchoring from CalculateAnchor.
    /// </summary>
    private static dynamic CreateCounterText(dynamic page, string anchor, string text)
    {
        var text_obj = page.Layers[page.ActiveLayer.Name].CreateArtisticText(0, 0, text, CalculateAnchor(anchor), "Arial", 20, false, false);
        // Callers overwrite this layer name, and each assigns its own.
        text_obj.LayerName = "counter";

        var offset = 0.0;
        if (anchor.Contains('T') || anchor.Contains('B'))
        {
            offset = (double)text_obj.SizeHeight / 2;
        }
        else if (anchor.Contains('L') || anchor.Contains('R'))
        {
            offset = (double)text_obj.SizeWidth / 2;
        }

        switch (anchor)
        {
            case "T":
                text_obj.SetAnchorPoint(200, offset);
                break;
            case "TL":
                text_obj.SetAnchorPoint(0, offset);
                break;
            case "TR":
                text_obj.SetAnchorPoint(200, offset);
                break;
            case "L":
                text_obj.SetAnchorPoint(offset, 200);
                break;
            case "R":
                text_obj.SetAnchorPoint(200 - offset, 200);
                break;
            case "BR":
                text_obj.SetAnchorPoint(condBottomRightX(text_obj, anchor, offset), condBottomRightY(text_obj, anchor, offset));
                break;
            case "B":
                text_obj.SetAnchorPoint(condBottomX(text_obj, anchor, offset), condBottomY(text_obj, anchor, offset));
                break;
        }

        // Converting to curves happens after positioning, since SizeHeight and SizeWidth are read
        // from the live text above.
        text_obj.ConvertToCurves();
        return text_obj;
    }

    private static double condBottomX(dynamic text_obj, string anchor, double offset)
    {
        // Called only with "B" in this file, so it yields 100.
        return anchor == "B" ? 100 : (double)text_obj.PositionX + offset;
    }

    private static double condBottomY(dynamic text_obj, string anchor, double offset)
    {
        return 0;
    }

    private static double condBottomRightX(dynamic text_obj, string anchor, double offset)
    {
        return 200;
    }

    private static double condBottomRightY(dynamic text_obj, string anchor, double offset)
    {
        return 0;
    }

    /// <summary>
    /// "BR" maps to middle-right, as "R" does; any unlisted code falls to bottom-centre.
    /// </summary>
    private static int CalculateAnchor(string anchor) => anchor switch
    {
        "T" => cdrAnchor.cdrTopCenter,
        "TL" => cdrAnchor.cdrTopLeft,
        "TR" => cdrAnchor.cdrTopRight,
        "L" => cdrAnchor.cdrMiddleLeft,
        "R" => cdrAnchor.cdrMiddleRight,
        "BR" => cdrAnchor.cdrMiddleRight,
        _ => cdrAnchor.cdrBottomCenter
    };

    /// <summary>
    /// Makes "layer1" active and runs the "ShowLayer" macro with it as argument before drawing, so
    /// the marks land on that layer.
    /// </summary>
    private void DrawCropMarks(dynamic page, JobOptions options)
    {
        dynamic doc = App.ActiveDocument;
        dynamic args = App.CreateArgumentList();
        args.Add(page.Layers["layer1"]);
        doc.ActiveLayer = page.Layers["layer1"];
        App.Run("ShowLayer", ref args);

        // CropSizeMm is converted to centimetres, e.g. 5 mm gives 0.5.
        var cropSize = ((double)options.CropSizeMm) / 10.0;
        // Eight short lines in four pairs; each pair shares its x range with the y endpoints
        // swapped, so the two lines cross. The first four sit near y = -PaperHeight, the last four
        // near y = 0.
        object[] corners =
        {
            Line(0 - options.StrokeHalf - options.PaperWidth, 0 - options.PaperHeight - options.StrokeHalf, 0.05 - cropSize - options.PaperWidth, 0.05 - options.PaperHeight - options.StrokeHalf),
            Line(0 - options.StrokeHalf - options.PaperWidth, 0.05 - options.PaperHeight - options.StrokeHalf, 0.05 - cropSize - options.PaperWidth, 0 - options.PaperHeight - options.StrokeHalf),
            Line(0.05 - options.PaperWidth, 0 - options.PaperHeight - options.StrokeHalf, 0.05 + cropSize - options.PaperWidth, 0.05 - options.PaperHeight - options.StrokeHalf),
            Line(0.05 - options.PaperWidth, 0.05 - options.PaperHeight - options.StrokeHalf, 0.05 + cropSize - options.PaperWidth, 0 - options.PaperHeight - options.StrokeHalf),
            Line(0 - options.StrokeHalf - options.PaperWidth, 0 - options.StrokeHalf, 0.05 - cropSize - options.PaperWidth, 0.05 - options.StrokeHalf),
            Line(0 - options.StrokeHalf - options.PaperWidth, 0.05 - options.StrokeHalf, 0.05 - cropSize - options.PaperWidth, 0 - options.StrokeHalf),
            Line(0.05 - options.PaperWidth, 0 - options.StrokeHalf, 0.05 + cropSize - options.PaperWidth, 0.05 - options.StrokeHalf),
            Line(0.05 - options.PaperWidth, 0.05 - options.StrokeHalf, 0.05 + cropSize - options.PaperWidth, 0 - options.StrokeHalf)
        };

        foreach (var corner in corners)
        {
            dynamic dynamicCorner = corner;
            dynamicCorner.Outline.Width = 0.015;
            dynamicCorner.Outline.Color.CMYKAssign(0, 100, 0, 0);
            dynamicCorner.Outline.Color.RGBAssign(0, 0, 0);
        }
    }

    /// <summary>
    /// Draws six fixed masked lines placed from totalWidthCm, then machine-specific slot lines.
    /// "big" adds a horizontal line at SeparationOffset plus Count vertical lines; "old_modin" adds
    /// the vertical lines shifted by CutOffset and no horizontal one. Any other type gets only the
    /// six fixed lines.
    /// </summary>
    private void DrawSeparators(dynamic page, JobOptions options, int[]? orderToDraw, double totalWidthCm)
    {
        (double X1, double Y1, double X2, double Y2)[] verticalMarks =
        {
            (-options.PaperWidth + totalWidthCm, 0 - options.StrokeHalf, -options.PaperWidth + totalWidthCm, 0.026 - options.PaperHeight),
            (-options.PaperWidth, (0.026 - options.PaperHeight), totalWidthCm - options.Separation - options.PaperWidth, (0.026 - options.PaperHeight)),
            (-options.PaperWidth + totalWidthCm, (0.026 - options.PaperHeight), -options.PaperWidth + totalWidthCm, (0.026 - options.PaperHeight)),
            (totalWidthCm, 0 - options.StrokeHalf, totalWidthCm, options.PaperHeight + options.StrokeHalf),
            (-options.PaperWidth + totalWidthCm, options.PaperHeight - 0.026, -options.PaperWidth + totalWidthCm, options.PaperHeight + options.StrokeHalf),
            (totalWidthCm - options.Separation - options.PaperWidth, options.PaperHeight - 0.026, totalWidthCm - options.PaperWidth, options.PaperHeight - 0.026),
        };

        foreach (var mark in verticalMarks)
        {
            DrawMaskLine(mark.X1, mark.Y1, mark.X2, mark.Y2);
        }

        if (options.MachineType == "big")
        {
            DrawMaskLine(0 - options.StrokeHalf, 0 - options.PaperHeight + options.SeparationOffset, 0.026 - options.PaperWidth, 0 - options.PaperHeight + options.SeparationOffset);

            // The slot lines need no order: only aligned jobs carry one.
            for (var i = 1; i <= options.Count; i++)
            {
                // Each line is moved left by half of 0.021, e.g. PaperWidth 30, Count 2, i 1: 10 -
                // 30 - 0.0105 = -20.0105.
                var xStart = SlotPosition(options.PaperWidth, options.Count, i) - options.PaperWidth - (0.021 / 2);
                DrawMaskLine(xStart, 0, xStart, 0.026 - options.PaperHeight + options.SeparationOffset);
            }
        }
        else if (options.MachineType == "old_modin")
        {
            for (var i = 1; i <= options.Count; i++)
            {
                var xStart = SlotPosition(options.PaperWidth, options.Count, i) - options.PaperWidth - (0.021 / 2) + options.CutOffset;
                DrawMaskLine(xStart, 0, xStart, 0.026 - options.PaperHeight + options.SeparationOffset);
            }
        }
    }

    /// <summary>
    /// Places one rotated counter per slot. orderToDraw must hold at least Count entries, because
    /// entry i-1 is read for slots 1..Count.
    /// </summary>
    private static void DrawCounters(dynamic page, JobOptions options, int[]? orderToDraw, double totalWidthCm)
    {
        if (orderToDraw is null)
        {
            return;
        }

        for (var i = 1; i <= options.Count; i++)
        {
            var count = CreateCounterText(page, "TL", $"{options.TicketOfPiece}/{options.TicketOfPieceYear} {orderToDraw[i - 1]}/{options.TicketOfPieceYear}  {options.TicketProductionDate}");
            dynamic countText = count;
            countText.LayerName = MachineLayerName(options.MachineType);

            // E.g. CutOffsetOld 0.5, totalWidthCm 3, Count 2, i 1: 0.29 + 1 = 1.29; y is fixed at
            // 100.
            count.SetAnchorPoint(((double)options.CutOffsetOld - 0.21) + SlotPosition(totalWidthCm, options.Count, i), 100);
            // The rotation is applied negated, so 90 in the options turns the text by -90.
            count.RotationAngle = options.RotationAngle * -1;
        }
    }

    /// <summary>
    /// Spaces Count slots evenly with equal gaps at both ends, e.g. width 30, count 2: index 1
    /// gives 10, index 2 gives 20.
    /// </summary>
    private static double SlotPosition(double widthCm, int count, int index) => widthCm * index / (count + 1);

    private static string BuildAllCounterText(JobOptions options, int[]? orderToDraw)
    {
        // With order [3, 5] and year 24, the finished text ends "CL:, 3/24, 5/24".
        var result = $"{options.LabName}{options.Client}({options.Customer}) - PROD: {options.TicketProductionDate}, OP: {options.TicketOfPiece}/{options.TicketOfPieceYear}, CL:";
        if (orderToDraw is not null)
        {
            result = string.Concat(result, ", ", string.Join(", ", orderToDraw.Select(x => $"{x}/{options.TicketOfPieceYear}")));
        }

        return result;
    }

    /// <summary>
    /// "big" and any unknown type fall to "layer2".
    /// </summary>
    private static string MachineLayerName(string machineType) => machineType switch
    {
        "aligned" => "aligned",
        "fly" => "old_modin_fly",
        "old_modin" => "old_modin",
        _ => "layer2"
    };

    /// <summary>
    /// Layer collections here are 1-based, so index 1 is the first layer; if Count throws or is
    /// zero the fixed name "Calques" is returned.
    /// </summary>
    private static string FirstLayerName(dynamic page)
    {
        dynamic layers = page.Layers;
        int count;
        try
        {
            count = layers.Count;
        }
        catch
        {
            count = 0;
        }

        return count > 0 ? layers[1].Name : "Calques";
    }

    /// <summary>
    /// Draws the same segment twice: a 0.026-wide line with all CMYK channels at zero, then a
    /// 0.008-wide line at full black on top of it. Each is brought to front in turn, so the thin
    /// line ends uppermost; a failing OrderToFront is ignored and leaves the stacking as drawn.
    /// </summary>
    private void DrawMaskLine(double x1, double y1, double x2, double y2)
    {
        dynamic under = Line(x1, y1, x2, y2);
        under.Outline.Width = 0.026;
        under.Outline.Color.CMYKAssign(0, 0, 0, 0);
        MarkVisualFinish(under);
        try
        {
            under.OrderToFront();
        }
        catch
        {
        }

        dynamic over = Line(x1, y1, x2, y2);
        over.Outline.Width = 0.008;
        over.Outline.Color.CMYKAssign(0, 0, 0, 100);
        MarkVisualFinish(over);
        try
        {
            over.OrderToFront();
        }
        catch
        {
        }
    }
}
