/*
 * Picks an icon insertion point: the centre of a non-empty active selection, else half the active
 * page's width and height, else (0, 0) when both lookups throw.
 */
using Microsoft.Win32;
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private (double x, double y) IconInsertCenter()
    {
        try
        {
            dynamic selection = _app.ActiveSelectionRange;
            if (Convert.ToInt32(selection.Count) > 0)
                return (Convert.ToDouble(selection.CenterX), Convert.ToDouble(selection.CenterY));
        }
        catch { }
        try
        {
            dynamic page = _app.ActivePage;
            // For example, a 210 by 297 page gives (105, 148.5).
            return (Convert.ToDouble(page.SizeWidth) / 2.0, Convert.ToDouble(page.SizeHeight) / 2.0);
        }
        catch { return (0, 0); }
    }
}
