using Corel.Interop.VGCore;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BelteNex.Corel
{
    /// <summary>
    /// Serviço encapsulado para todas as operações CorelDRAW.
    /// Usa late-binding (dynamic) para compatibilidade com qualquer versão instalada.
    /// </summary>
    internal sealed partial class CorelService
    {
        private void RestoreSelectionByIds(HashSet<long> shapeIds)
        {
            // An empty set returns before any COM call, leaving the selection as it is.
            if (shapeIds.Count == 0) return;

            try
            {
                // Range que receberá os shapes a serem selecionados novamente
                dynamic range = _app.CreateShapeRange();

                // Obtém todos os shapes da página ativa
                dynamic shapes = _app.ActivePage.Shapes.All;

                // Percorre os shapes e separa os que pertenciam à seleção original
                dynamic shapeCount = Convert.ToInt32(shapes.Count);

                // Shape collections here are 1-based, so k runs from 1 through Count inclusive.
                for (int k = 1; k <= shapeCount; k++)
                {
                    // A shape that throws is skipped, and the remaining shapes are still checked.
                    try
                    {
                        dynamic shape = shapes.Item(k);

                        dynamic staticId = Convert.ToInt64(shape.StaticID);

                        // The binder resolves Contains with a long at runtime.
                        if (shapeIds.Contains(staticId))
                        {
                            range.Add(shape);
                        }
                    }
                    catch { }
                }

                // Clear only when something matched, so if none of the stored shapes still exist
                // the current selection is left untouched.
                if (Convert.ToInt32(range.Count) > 0)
                {
                    _app.ActiveDocument.ClearSelection();
                    range.CreateSelection();
                }
            }
            catch
            {
                // Falha silenciosa; a seleção não é restaurada
            }
        }
    }
}
