// Stand-in for CorelDRAW (the host program): what its filters do with files. Bitmap exports draw the
// shapes with System.Drawing; other formats (PDF, DXF...) get a plain listing of the exported shapes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace Corel.Interop.VGCore
{
    internal static class Render
    {
        internal static Image LoadImage(string file)
        {
            using var stream = new MemoryStream(File.ReadAllBytes(file));
            using var image = Image.FromStream(stream);
            var copy = new System.Drawing.Bitmap(image);
            copy.SetResolution(image.HorizontalResolution > 0 ? image.HorizontalResolution : 96, image.VerticalResolution > 0 ? image.VerticalResolution : 96);
            return copy;
        }

        /// <summary>An image file's size in inches, from its pixels and resolution.</summary>
        internal static bool TryReadImageSize(string file, out double width, out double height, Application app)
        {
            width = height = 0;
            try
            {
                using var image = LoadImage(file);
                bool known = app.Exported.TryGetValue(Path.GetFullPath(file), out var exported) && exported.w == image.Width && exported.h == image.Height;
                width = image.Width / (known ? exported.dpi : image.HorizontalResolution);
                height = image.Height / (known ? exported.dpi : image.VerticalResolution);
                return true;
            }
            catch (Exception e) when (e is ArgumentException || e is OutOfMemoryException || e is System.Runtime.InteropServices.ExternalException || e is IOException) { return false; }
        }

        private static GraphicsPath TextPath(string text, string font, double points, bool bold)
        {
            var path = new GraphicsPath();
            FontFamily family;
            try { family = new FontFamily(font); } catch (ArgumentException) { family = FontFamily.GenericSansSerif; }
            path.AddString(text, family, (int)(bold ? FontStyle.Bold : FontStyle.Regular), (float)points, PointF.Empty, StringFormat.GenericTypographic);
            return path;
        }

        /// <summary>The glyphs' extent in inches for a text of the given size in points.</summary>
        internal static (double w, double h) MeasureText(string text, string font, double points, bool bold)
        {
            if (string.IsNullOrWhiteSpace(text)) return (0, points / 72);
            using var path = TextPath(text, font, points, bold);
            var bounds = path.GetBounds();
            return (bounds.Width / 72.0, bounds.Height / 72.0);
        }

        /// <summary>
        /// The drawn part of an image and its mean colour: its opaque pixels, and when the background is to go and the
        /// image has no transparent background, those unlike its corner colour.
        /// </summary>
        internal static IEnumerable<(Rectangle rect, System.Drawing.Color color)> Regions(Image image, bool removeBackground)
        {
            var bitmap = (System.Drawing.Bitmap)image;
            var corner = bitmap.GetPixel(0, 0);
            (Rectangle, System.Drawing.Color)? Scan(bool skipCorner)
            {
                int minX = int.MaxValue, minY = int.MaxValue, maxX = -1, maxY = -1;
                long r = 0, g = 0, b = 0, n = 0;
                for (int y = 0; y < bitmap.Height; y++)
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        var p = bitmap.GetPixel(x, y);
                        if (p.A < 128 || skipCorner && Math.Abs(p.R - corner.R) + Math.Abs(p.G - corner.G) + Math.Abs(p.B - corner.B) < 24) continue;
                        minX = Math.Min(minX, x); minY = Math.Min(minY, y); maxX = Math.Max(maxX, x); maxY = Math.Max(maxY, y);
                        r += p.R; g += p.G; b += p.B; n++;
                    }
                return n == 0 ? null : (Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1), System.Drawing.Color.FromArgb((int)(r / n), (int)(g / n), (int)(b / n)));
            }
            var region = (removeBackground && corner.A >= 128 ? Scan(true) : null) ?? Scan(false);
            if (region != null) yield return region.Value;
        }

        internal static void Export(Document doc, string file, cdrFilter filter, cdrExportRange range, int width, int height, double dpi, bool transparent, bool cmyk)
        {
            var page = doc.ActivePage;
            var selected = doc.Selected.Where(s => s.Layer != null).ToList();
            bool selection = range == cdrExportRange.cdrSelection && selected.Count > 0;
            var shapes = selection ? selected : page.LayerList.Where(l => l.Visible).SelectMany(l => l.Items).ToList();
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file)));
            var format = filter switch { cdrFilter.cdrPNG => ImageFormat.Png, cdrFilter.cdrJPEG => ImageFormat.Jpeg, cdrFilter.cdrTIFF => ImageFormat.Tiff, _ => null };
            if (format == null) { File.WriteAllText(file, Listing(doc, filter, range == cdrExportRange.cdrAllPages ? doc.PageList : new List<Page> { page }, selection ? shapes : null), Encoding.UTF8); return; }

            var box = selection ? new ShapeRange(doc.App, shapes).Box() : (0, 0, page.Width, page.Height);
            double w = Math.Max(1e-6, box.Item3 - box.Item1), h = Math.Max(1e-6, box.Item4 - box.Item2);
            if (dpi <= 0) dpi = 300;
            if (width <= 0) width = Math.Max(1, (int)Math.Round(w * dpi));
            if (height <= 0) height = Math.Max(1, (int)Math.Round(h * dpi));
            using var bitmap = new System.Drawing.Bitmap(width, height, PixelFormat.Format32bppArgb);
            bitmap.SetResolution((float)dpi, (float)dpi);
            using (var g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.Clear(transparent && format == ImageFormat.Png ? System.Drawing.Color.Transparent : System.Drawing.Color.White);
                var view = new Matrix();
                view.Translate((float)-box.Item1, (float)-box.Item4, MatrixOrder.Append);
                view.Scale((float)(width / w), (float)(-height / h), MatrixOrder.Append);
                foreach (var shape in Enumerable.Reverse(shapes)) Draw(g, view, shape, null);
            }
            doc.App.Exported[Path.GetFullPath(file)] = (width, height, dpi);
            if (format == ImageFormat.Png) { bitmap.Save(file, format); return; }
            using var opaque = new System.Drawing.Bitmap(width, height, PixelFormat.Format24bppRgb);
            opaque.SetResolution((float)dpi, (float)dpi);
            using (var g = Graphics.FromImage(opaque)) { g.Clear(System.Drawing.Color.White); g.DrawImage(bitmap, 0, 0, width, height); }
            opaque.Save(file, format);
        }

        /// <summary>Draws a shape; a joined curve's pieces take the curve's own fill and outline (style).</summary>
        private static void Draw(Graphics g, Matrix view, Shape shape, Shape style)
        {
            if (!shape.ShapeVisible) return;
            if (shape.Kind == ShapeKind.Group || shape.Children != null && style == null && shape.Kind != ShapeKind.Curve)
            {
                foreach (var child in Enumerable.Reverse(shape.Children ?? new List<Shape>())) Draw(g, view, child, null);
                return;
            }
            if (shape.Children != null)
            {
                foreach (var child in Enumerable.Reverse(shape.Children)) Draw(g, view, child, style ?? shape);
                return;
            }
            style ??= shape;
            var local = view.Clone();
            local.Translate((float)shape.Cx, (float)shape.Cy, MatrixOrder.Prepend);
            local.Rotate((float)shape.Angle, MatrixOrder.Prepend);
            local.Scale(shape.FlipX ? -1 : 1, shape.FlipY ? 1 : -1, MatrixOrder.Prepend);
            var saved = g.Save();
            g.Transform = local;
            float w = (float)shape.W, h = (float)shape.H;
            var box = new RectangleF(-w / 2, -h / 2, w, h);
            using var path = new GraphicsPath();
            if (shape.Kind == ShapeKind.Bitmap && shape.Bitmap.Image != null) g.DrawImage(shape.Bitmap.Image, box);
            else if (shape.Story != null && !string.IsNullOrWhiteSpace(shape.Story.Text))
            {
                using var text = TextPath(shape.Story.Text, shape.Story.Font, shape.Story.Size, shape.Story.Bold);
                var bounds = text.GetBounds();
                var fit = new Matrix();
                fit.Translate(-bounds.X, -bounds.Y, MatrixOrder.Append);
                fit.Scale(bounds.Width > 0 ? w / bounds.Width : 1, bounds.Height > 0 ? h / bounds.Height : 1, MatrixOrder.Append);
                fit.Translate(-w / 2, -h / 2, MatrixOrder.Append);
                text.Transform(fit);
                path.AddPath(text, false);
            }
            else if (shape.Kind == ShapeKind.Line) path.AddLine(-w / 2, shape.Falling ? -h / 2 : h / 2, w / 2, shape.Falling ? h / 2 : -h / 2);
            else if (shape.Kind == ShapeKind.Ellipse || shape.Round) path.AddEllipse(box);
            else path.AddRectangle(box);
            if (style.Fill.IsUniform && shape.Kind != ShapeKind.Line)
                using (var brush = new SolidBrush(style.Fill.UniformColor.ToDrawing())) g.FillPath(brush, path);
            g.Restore(saved);
            if (shape.Clip.Count > 0)
            {
                var clipSaved = g.Save();
                using (var clip = (GraphicsPath)path.Clone())
                {
                    clip.Transform(local);
                    // A square container clips to its bounds; libgdiplus refuses large path regions, so others fall back to them.
                    bool square = shape.Kind != ShapeKind.Ellipse && !shape.Round && shape.Story == null && shape.Angle % 90 == 0;
                    try { if (square) g.SetClip(clip.GetBounds(), CombineMode.Intersect); else g.SetClip(clip, CombineMode.Intersect); }
                    catch (OutOfMemoryException) { try { g.SetClip(clip.GetBounds(), CombineMode.Intersect); } catch (OutOfMemoryException) { } }
                }
                foreach (var inner in Enumerable.Reverse(shape.Clip)) Draw(g, view, inner, null);
                g.Restore(clipSaved);
            }
            if (style.Outline.WidthInches > 0)
            {
                saved = g.Save();
                g.Transform = local;
                float pixel = 1f / Math.Max(1e-6f, Math.Abs(view.Elements[0]));
                using (var pen = new Pen(style.Outline.Color.ToDrawing(), Math.Max((float)style.Outline.WidthInches, pixel))) g.DrawPath(pen, path);
                g.Restore(saved);
            }
        }

        /// <summary>A plain text listing of the exported pages' (or selected) shapes, geometry in inches.</summary>
        private static string Listing(Document doc, cdrFilter filter, List<Page> pages, List<Shape> selection)
        {
            var text = new StringBuilder();
            string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
            text.AppendLine($"CorelDRAW (substituto) - exportação {filter} de {doc.Name}; medidas em polegadas");
            void List(Shape s, string indent)
            {
                if (!s.ShapeVisible) return;
                var (l, b, r, t) = s.OwnBox();
                string fill = s.Fill.IsUniform ? s.Fill.UniformColor.ToString() : "sem";
                text.AppendLine($"{indent}{s.Kind} \"{s.Name}\" x={F(l)} y={F(b)} largura={F(r - l)} altura={F(t - b)} rotação={F(s.Angle)} preenchimento={fill} contorno={F(s.Outline.WidthInches)} {s.Outline.Color}"
                    + (s.Story != null ? $" texto=\"{s.Story.Text}\" tamanho={F(s.Story.Size)}" : "") + (s.Bitmap.File != null ? $" imagem={Path.GetFileName(s.Bitmap.File)}" : ""));
                foreach (var child in s.Parts) List(child, indent + "  ");
            }
            foreach (var page in pages)
            {
                text.AppendLine($"Página {doc.PageList.IndexOf(page) + 1}: {F(page.Width)} x {F(page.Height)}");
                foreach (var shape in selection ?? page.LayerList.Where(l => l.Visible).SelectMany(l => l.Items)) List(shape, "  ");
            }
            return text.ToString();
        }
    }
}
