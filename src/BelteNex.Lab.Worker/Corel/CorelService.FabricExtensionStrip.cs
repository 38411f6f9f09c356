using System;

namespace BelteNex.Corel
{
    internal sealed partial class CorelService
    {
        // Cria uma faixa rect simples no CorelDraw, SOMENTE para enquadramento (compensação).
        // Retorna o objeto de forma criado ou null se falhar.
        private object TryCreateFabricExtensionStrip(
            dynamic selection,
            double x,
            double y,
            double w,
            double h,
            double artworkShiftX,
            double artworkShiftY)
        {
            // Declared outside the try so the catch can delete a strip that was already created
            // when a later step throws; stays null if creating the rectangle itself fails.
            dynamic strip = null;
            dynamic clipShape = null;

            try
            {
                // Cria a faixa na camada ativa, como âncora de recorte
                strip = _app.ActiveLayer.CreateRectangle2(x, y, w, h);


                // Nome simples para diagnóstico (não é contrato de leitura)
                strip.Name = "FP_TECIDO_COMPENSACAO";


                // Estilo visual neutro:
                // como essa faixa NÃO é item real, ela precisa ficar invisível para o operador
                strip.Outline.Width = 0;

                // Tries SetNoOutline first and falls back to ApplyNoOutline, swallowing both
                // failures, so a missing outline call never aborts the strip.
                try
                {
                    strip.Outline.SetNoOutline();
                }
                catch
                {
                    try { strip.Outline.ApplyNoOutline(); } catch { }
                }

                strip.Fill.ApplyNoFill();

                // Duplica a arte para colocar dentro da faixa
                clipShape = selection.Duplicate();

                // Move a cópia para acompanhar o deslocamento da arte
                try
                {
                    clipShape.Move(artworkShiftX, artworkShiftY);
                }
                catch
                {
                    // Fallback when Move throws: shifts the centre by the same offsets, e.g.
                    // CenterX 10 with shift 2 becomes 12.
                    clipShape.CenterX = Convert.ToDouble(clipShape.CenterX) + artworkShiftX;
                    clipShape.CenterY = Convert.ToDouble(clipShape.CenterY) + artworkShiftY;
                }

                // Aplica o PowerClip colocando a cópia dentro da faixa
                clipShape.AddToPowerClip(strip, false);

                // Joga a faixa para trás da arte
                strip.OrderToBack();

                return strip;
            }
            catch
            {
                // Se falhar, tenta limpar as formas criadas e segue sem faixa
                try { clipShape?.Delete(); } catch { }
                try { strip?.Delete(); } catch { }
                // Null tells the caller to carry on without the strip.
                return null;
            }
        }
    }
}
