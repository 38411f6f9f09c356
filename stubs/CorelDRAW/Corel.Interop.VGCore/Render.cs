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

        /// <summary>An SVG's size in inches from its width/height (px when no unit is given), else its viewBox in px.</summary>
        internal static bool TryReadSvgSize(string file, out double width, out double height)
        {
            width = height = 0;
            try
            {
                var root = System.Xml.Linq.XDocument.Load(file).Root;
                var box = ((string)root.Attribute("viewBox") ?? "").Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries);
                width = SvgLength((string)root.Attribute("width")) ?? (box.Length == 4 ? SvgLength(box[2]) : null) ?? 0;
                height = SvgLength((string)root.Attribute("height")) ?? (box.Length == 4 ? SvgLength(box[3]) : null) ?? 0;
                return width > 0 && height > 0;
            }
            catch (Exception e) when (e is System.Xml.XmlException || e is IOException) { return false; }
        }

        private static double? SvgLength(string value)
        {
            value = value?.Trim();
            if (string.IsNullOrEmpty(value) || value.EndsWith("%")) return null;
            var unit = new[] { "px", "in", "cm", "mm", "pt" }.FirstOrDefault(value.EndsWith) ?? "";
            if (!double.TryParse(value.Substring(0, value.Length - unit.Length), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)) return null;
            return number / (unit == "in" ? 1 : unit == "cm" ? 2.54 : unit == "mm" ? 25.4 : unit == "pt" ? 72 : 96);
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
        /// Traces an image in a simple way: its pixels (read at most 400 across) are reduced to the given number of
        /// colours and each connected area of one colour becomes a rectangle (in the image's pixels) of that colour,
        /// largest first; the lower the detail (percent), the larger the specks left out. Transparent pixels, and the
        /// corner colour when the background is to go, are left out.
        /// </summary>
        internal static List<(RectangleF rect, System.Drawing.Color color)> Regions(Image image, bool removeBackground, int colors, int detail)
        {
            // CorelDRAW's tracing gives curves that follow each area's outline, while this stub
            // gives only axis-aligned rectangles.
            double step = Math.Max(1, Math.Max(image.Width, image.Height) / 400.0);
            int w = Math.Max(1, (int)(image.Width / step)), h = Math.Max(1, (int)(image.Height / step));
            var px = new int[w * h];
            using (var small = new System.Drawing.Bitmap(w, h, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(small)) { g.InterpolationMode = InterpolationMode.NearestNeighbor; g.DrawImage(image, 0, 0, w, h); }
                var data = small.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                System.Runtime.InteropServices.Marshal.Copy(data.Scan0, px, 0, px.Length);
                small.UnlockBits(data);
            }
            int corner = px[0];
            int Channel(int p, int shift) => (p >> shift) & 255;
            bool Near(int p, int q) => Math.Abs(Channel(p, 16) - Channel(q, 16)) + Math.Abs(Channel(p, 8) - Channel(q, 8)) + Math.Abs(Channel(p, 0) - Channel(q, 0)) < 24;
            bool Background(int p) => (p >>> 24) < 128 || removeBackground && (corner >>> 24) >= 128 && Near(p, corner);
            var buckets = px.Where(p => !Background(p)).GroupBy(p => (p >> 5 & 7) | (p >> 10 & 56) | (p >> 15 & 448))
                .OrderByDescending(b => b.Count()).Take(Math.Max(1, colors))
                .Select(b => System.Drawing.Color.FromArgb((int)b.Average(p => Channel(p, 16)), (int)b.Average(p => Channel(p, 8)), (int)b.Average(p => Channel(p, 0)))).ToList();
            if (buckets.Count == 0) return removeBackground ? Regions(image, false, colors, detail) : new List<(RectangleF, System.Drawing.Color)>();
            var label = px.Select(p => Background(p) ? -1 : Enumerable.Range(0, buckets.Count)
                .OrderBy(i => Math.Abs(Channel(p, 16) - buckets[i].R) + Math.Abs(Channel(p, 8) - buckets[i].G) + Math.Abs(Channel(p, 0) - buckets[i].B)).First()).ToArray();
            var result = new List<(RectangleF rect, System.Drawing.Color color)>();
            var stack = new Stack<int>();
            for (int start = 0; start < label.Length; start++)
            {
                if (label[start] < 0) continue;
                int colour = label[start], minX = w, minY = h, maxX = 0, maxY = 0, count = 0;
                label[start] = -2;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int i = stack.Pop(), x = i % w, y = i / w;
                    count++;
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x); minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                    foreach (int n in new[] { x > 0 ? i - 1 : -1, x < w - 1 ? i + 1 : -1, y > 0 ? i - w : -1, y < h - 1 ? i + w : -1 })
                        if (n >= 0 && label[n] == colour) { label[n] = -2; stack.Push(n); }
                }
                if (count < Math.Max(1, (100 - Math.Min(100, detail)) * w * h / 20000)) continue;
                double sx = image.Width / (double)w, sy = image.Height / (double)h;
                result.Add((new RectangleF((float)(minX * sx), (float)(minY * sy), (float)((maxX - minX + 1) * sx), (float)((maxY - minY + 1) * sy)), buckets[colour]));
            }
            return result.OrderByDescending(r => r.rect.Width * r.rect.Height).ToList();
        }

        internal static void Export(Document doc, string file, cdrFilter filter, cdrExportRange range, int width, int height, double dpi, bool transparent)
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
            bitmap.Save(file, format);
        }

        /// <summary>Draws a shape; a joined curve's pieces take the curve's own fill and outline (style).</summary>
        private static void Draw(Graphics g, Matrix view, Shape shape, Shape style)
        {
            if (!shape.ShapeVisible) return;
            if (shape.Children != null)
            {
                foreach (var child in Enumerable.Reverse(shape.Children)) Draw(g, view, child, shape.Kind == ShapeKind.Curve ? style ?? shape : style);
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
            // Only uniform fills are painted in this stub. Fountain, pattern and texture fills,
            // which CorelDRAW renders, leave the shape unfilled.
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
