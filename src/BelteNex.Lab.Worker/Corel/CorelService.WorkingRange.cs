/*
 * Returns the shapes to work on: the current selection if it has any shapes, otherwise every shape
 * on the active page, which it selects first.
 */
using System;

namespace BelteNex.Corel;

internal sealed partial class CorelService
{
    private dynamic? GetWorkingRange()
    {
        try
        {
            if (_app.Documents.Count == 0)
            {
                throw new CorelUnavailableException("Abra um documento no CorelDRAW antes de executar o fechamento.");
            }
            dynamic? currentSelection = _app.ActiveSelectionRange;
            if (Convert.ToInt32(currentSelection.Count) > 0)
            {
                return currentSelection;
            }
            dynamic? pageShapes = _app.ActivePage.Shapes.All;
            if (Convert.ToInt32(pageShapes.Count) == 0)
            {
                throw new CorelUnavailableException("A página ativa não possui objetos para fechar.");
            }
            // Reading ActiveSelectionRange after selecting means both branches return a selection
            // range, not the page's shape collection.
            pageShapes.CreateSelection();
            return _app.ActiveSelectionRange;
        }
        catch (Microsoft.CSharp.RuntimeBinder.RuntimeBinderException)
        {
            // A failed late-bound member access becomes the service's unavailability error. Errors
            // thrown above are not RuntimeBinderExceptions, so they pass through unchanged.
            throw new CorelUnavailableException("Não foi possível acessar a seleção do CorelDRAW.");
        }
    }
}
