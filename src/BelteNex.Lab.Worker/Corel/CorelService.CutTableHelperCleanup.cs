/*
 * Deletes every shape on the active page that IsCutTableHelper accepts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private void DeleteAllCutTableHelpers()
    {
        // Matches are collected first so deletions don't change the collection while it is being
        // indexed.
        var helpers = new List<dynamic>();
        dynamic all = _app.ActivePage.Shapes.All;
        for (int i = 1; i <= Convert.ToInt32(all.Count); i++)
        {
            dynamic shape = all.Item(i);
            if (IsCutTableHelper(shape))
                helpers.Add(shape);
        }
        // A failed delete is ignored and the remaining helpers are still deleted.
        foreach (dynamic helper in helpers) { try { helper.Delete(); } catch { } }
    }
}
