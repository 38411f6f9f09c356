// Stand-in for CorelDRAW (the host program): documents, pages and layers of the in-memory model,
// with the IVGDocument/IVGLayer methods that CorelInterop looks up by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public interface IVGDocument
    {
        Filter ExportBitmap(string file, cdrFilter filter, cdrExportRange range, cdrImageType type, int width, int height, double dpiX, double dpiY,
            cdrAntiAliasingType antiAliasing, bool useProfile, bool transparent, bool layers, bool aspect, cdrCompressionType compression, StructPaletteOptions palette, Rect area);
        Filter ExportEx(string file, cdrFilter filter, cdrExportRange range, StructExportOptions options, StructPaletteOptions palette);
        void Export(string file, cdrFilter filter, cdrExportRange range, StructExportOptions options, StructPaletteOptions palette);
        void PublishToPDF(string file);
    }

    public interface IVGLayer
    {
        Filter ImportEx(string file, cdrFilter filter, StructImportOptions options);
    }

    public class Document : IVGDocument
    {
        internal readonly Application App;
        internal readonly List<Page> PageList = new List<Page>();
        internal List<Shape> Selected = new List<Shape>();
        private readonly Stack<(List<Page> pages, List<long> selected)> _undo = new Stack<(List<Page>, List<long>)>();
        private int _unit = (int)cdrUnit.cdrInch;
        private Page _activePage;

        internal Document(Application app, Document source)
        {
            App = app;
            if (source == null)
            {
                var page = new Page(this);
                page.SetSizeInches(210 / 25.4, 297 / 25.4);
                PageList.Add(page);
            }
            else
            {
                PageList.AddRange(source.PageList.Select(p => p.CloneTo(this)));
                _unit = source._unit;
                FullFileName = source.FullFileName;
            }
            _activePage = PageList[0];
        }

        public string FullFileName { get; internal set; } = "";
        public string Name => string.IsNullOrEmpty(FullFileName) ? "Gráfico" + (App.Docs.IndexOf(this) + 1) : System.IO.Path.GetFileName(FullFileName);
        public bool Dirty { get; set; }
        public bool Saved { get => !Dirty; set => Dirty = !value; }
        public PDFSettings PDFSettings { get; } = new PDFSettings();

        /// <summary>The unit (a cdrUnit value, as any number type) coordinates, sizes and outline widths are read and written in.</summary>
        public object Unit
        {
            get => _unit;
            // This stub accepts only inch, millimetre and centimetre and throws ArgumentException
            // for any other cdrUnit, such as points, which CorelDRAW accepts.
            set { int unit = Convert.ToInt32(value); Units.PerInch(unit); _unit = unit; }
        }

        public Page ActivePage => _activePage;
        public Layer ActiveLayer => _activePage.ActiveLayer;
        public Pages Pages => new Pages(PageList);
        internal ShapeRange SelectionRange => new ShapeRange(App, Selected.Where(s => s.Layer != null));

        public void Activate() => App.Active = this;
        public Document Clone()
        {
            var copy = new Document(App, this);
            App.Docs.Add(copy);
            return copy;
        }

        public void Close(object saveChanges = null) => App.Remove(this);
        public void ClearSelection() => Selected.Clear();

        /// <summary>Keeps the document and its selection as they stand, so Undo brings them back.</summary>
        public void BeginCommandGroup(string name = "") => _undo.Push((PageList.Select(p => p.CloneTo(this)).ToList(), Selected.Select(s => s.StaticID).ToList()));
        /// <summary>
        /// EndCommandGroup does nothing here and only BeginCommandGroup saves an undo state. So
        /// Undo goes back to the start of the latest group, and edits made outside a group cannot
        /// be undone; CorelDRAW also undoes single commands.
        /// </summary>
        public void EndCommandGroup() { }

        public void Undo()
        {
            if (_undo.Count == 0) return;
            int index = PageList.IndexOf(_activePage);
            var (pages, selected) = _undo.Pop();
            PageList.Clear();
            PageList.AddRange(pages);
            _activePage = PageList[Math.Max(0, Math.Min(index, PageList.Count - 1))];
            Selected = _activePage.LayerList.SelectMany(l => l.Items).Where(s => selected.Contains(s.StaticID)).ToList();
        }

        internal void Touch() => Dirty = true;

        /// <summary>
        /// This stub ignores the image type, anti-aliasing, compression and area arguments, which
        /// CorelDRAW applies to the exported bitmap.
        /// </summary>
        public Filter ExportBitmap(string file, cdrFilter filter, cdrExportRange range, cdrImageType type, int width, int height, double dpiX, double dpiY,
            cdrAntiAliasingType antiAliasing, bool useProfile, bool transparent, bool layers, bool aspect, cdrCompressionType compression, StructPaletteOptions palette, Rect area)
            => new Filter(() => Render.Export(this, file, filter, range, width, height, dpiX, transparent));

        public Filter ExportEx(string file, cdrFilter filter, cdrExportRange range, StructExportOptions options, StructPaletteOptions palette)
            => new Filter(() => Render.Export(this, file, filter, range, 0, 0, 0, false));

        public void Export(string file, cdrFilter filter, cdrExportRange range, StructExportOptions options, StructPaletteOptions palette)
            => ExportEx(file, filter, range, options, palette).Finish();

        /// <summary>
        /// No PDF is made here: the PDF filter writes a text listing and PDFSettings are not used,
        /// whereas CorelDRAW publishes a real PDF.
        /// </summary>
        public void PublishToPDF(string file) => ExportEx(file, cdrFilter.cdrPDF, cdrExportRange.cdrAllPages, null, null).Finish();
    }

    public class Pages : IEnumerable
    {
        private readonly List<Page> _pages;
        internal Pages(List<Page> pages) => _pages = pages;
        public int Count => _pages.Count;
        public Page Item(int index) => _pages[index - 1];
        public IEnumerator GetEnumerator() => _pages.ToList().GetEnumerator();
    }

    public class Page
    {
        internal readonly Document Doc;
        internal readonly List<Layer> LayerList = new List<Layer>();
        internal double Width, Height;
        private Layer _active;

        internal Page(Document doc, bool withLayer = true)
        {
            Doc = doc;
            if (withLayer) LayerList.Add(_active = new Layer(this));
        }

        public Layer ActiveLayer => _active;
        public Shapes Shapes => new Shapes(() => LayerList.SelectMany(l => l.Items), this);
        public double SizeWidth { get => Units.Out(Doc, Width); set => Width = Units.In(Doc, value); }
        public double SizeHeight { get => Units.Out(Doc, Height); set => Height = Units.In(Doc, value); }
        public void SetSize(double width, double height) { SizeWidth = width; SizeHeight = height; }
        internal void SetSizeInches(double width, double height) { Width = width; Height = height; }

        internal Page CloneTo(Document doc)
        {
            var page = new Page(doc, false) { Width = Width, Height = Height };
            foreach (var layer in LayerList)
            {
                var copy = new Layer(page) { Visible = layer.Visible };
                foreach (var shape in layer.Items) { var clone = shape.CloneFor(true); copy.Items.Add(clone); clone.Attach(copy, copy.Items); }
                page.LayerList.Add(copy);
                if (layer == _active) page._active = copy;
            }
            return page;
        }
    }

    public class Layer : IVGLayer
    {
        internal readonly Page Page;
        /// <summary>Front to back: new shapes go first, as Shapes.Item(1) is the top one.</summary>
        internal readonly List<Shape> Items = new List<Shape>();

        internal Layer(Page page) => Page = page;

        public bool Visible { get; set; } = true;
        public Shapes Shapes => new Shapes(() => Items);
        internal Document Doc => Page.Doc;

        internal Shape Insert(Shape shape, int index = 0)
        {
            Items.Insert(Math.Min(index, Items.Count), shape);
            shape.Attach(this, Items);
            Doc.Touch();
            return shape;
        }

        private Shape Create(ShapeKind kind, double left, double bottom, double width, double height)
        {
            double l = Units.In(Doc, left), b = Units.In(Doc, bottom), w = Units.In(Doc, width), h = Units.In(Doc, height);
            return Insert(Shape.Leaf(kind, l + w / 2, b + h / 2, Math.Abs(w), Math.Abs(h)));
        }

        public Shape CreateRectangle2(double x, double y, double width, double height) => Create(ShapeKind.Rectangle, x, y, width, height);

        public Shape CreateEllipse2(double centerX, double centerY, double radius1, double radius2 = 0, double startAngle = 0, double endAngle = 360, bool pie = false)
            => Create(ShapeKind.Ellipse, centerX - radius1, centerY - (radius2 > 0 ? radius2 : radius1), radius1 * 2, (radius2 > 0 ? radius2 : radius1) * 2);

        public Shape CreateLineSegment(double startX, double startY, double endX, double endY)
        {
            var shape = Create(ShapeKind.Line, Math.Min(startX, endX), Math.Min(startY, endY), Math.Abs(endX - startX), Math.Abs(endY - startY));
            shape.Falling = (endX - startX) * (endY - startY) < 0;
            return shape;
        }

        public Shape CreateArtisticText(double left, double bottom, string text)
        {
            var shape = Insert(Shape.Leaf(ShapeKind.Text, 0, 0, 0, 0));
            shape.Story = new TextStory(shape) { Text = text ?? "" };
            shape.Move(left - shape.LeftX, bottom - shape.BottomY);
            return shape;
        }

        /// <summary>Places copies of what ShapeRange.Copy put on the clipboard and selects them.</summary>
        public void Paste()
        {
            var pasted = Doc.App.Clipboard.Select(s => s.CloneFor(false)).ToList();
            for (int i = pasted.Count - 1; i >= 0; i--) Insert(pasted[i]);
            Doc.Selected = pasted;
        }

        public Filter ImportEx(string file, cdrFilter filter, StructImportOptions options) => new Filter(() => Import(file));

        /// <summary>Places the image at its own size, centred on the page, and selects it; an SVG becomes one curve of its size.</summary>
        private void Import(string file)
        {
            var svg = string.Equals(System.IO.Path.GetExtension(file), ".svg", StringComparison.OrdinalIgnoreCase);
            double w = 0, h = 0;
            if (svg ? !Render.TryReadSvgSize(file, out w, out h) : !Render.TryReadImageSize(file, out w, out h, Doc.App)) throw new InvalidOperationException("Formato de arquivo não suportado para importação: " + file);
            // CorelDRAW brings in an SVG's own objects, while this stub makes a single curve the
            // size of the drawing.
            var shape = Insert(Shape.Leaf(svg ? ShapeKind.Curve : ShapeKind.Bitmap, Page.Width / 2, Page.Height / 2, w, h));
            if (!svg) shape.Bitmap.File = System.IO.Path.GetFullPath(file);
            Doc.Selected = new List<Shape> { shape };
        }
    }

    /// <summary>A 1-based, enumerable view of shapes (a page's, a layer's, a group's or a PowerClip's).</summary>
    public class Shapes : IEnumerable
    {
        private readonly Func<IEnumerable<Shape>> _items;
        private readonly Page _page;
        internal Shapes(Func<IEnumerable<Shape>> items, Page page = null) { _items = items; _page = page; }

        /// <summary>An ellipse through three points, on the page's active layer; it fills the points' bounding box.</summary>
        public Shape AddEllipse(double x1, double y1, double x2, double y2, double x3, double y3, int type = 0)
        {
            double l = Math.Min(x1, Math.Min(x2, x3)), b = Math.Min(y1, Math.Min(y2, y3)), r = Math.Max(x1, Math.Max(x2, x3)), t = Math.Max(y1, Math.Max(y2, y3));
            return _page.ActiveLayer.CreateEllipse2((l + r) / 2, (b + t) / 2, (r - l) / 2, (t - b) / 2);
        }

        public int Count => _items().Count();
        public Shape Item(int index) => _items().ElementAt(index - 1);
        public ShapeRange All => new ShapeRange(null, _items());
        public IEnumerator GetEnumerator() => _items().ToList().GetEnumerator();
    }

    /// <summary>A pending import or export; Finish does it.</summary>
    public class Filter
    {
        private readonly Action _finish;
        internal Filter(Action finish) => _finish = finish;
        public void Finish() => _finish();
    }

    internal static class Units
    {
        internal static double PerInch(int unit) => unit switch
        {
            (int)cdrUnit.cdrInch => 1,
            (int)cdrUnit.cdrMillimeter => 25.4,
            (int)cdrUnit.cdrCentimeter => 2.54,
            _ => throw new ArgumentException("Unidade não suportada: " + unit)
        };

        internal static double Out(Document doc, double inches) => inches * PerInch(doc == null ? 1 : (int)doc.Unit);
        internal static double In(Document doc, double value) => value / PerInch(doc == null ? 1 : (int)doc.Unit);
    }
}
