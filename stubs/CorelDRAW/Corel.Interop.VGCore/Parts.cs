// Stand-in for CorelDRAW (the host program): shape ranges and the parts of a shape the project
// reaches (fill, outline, text story, curve sub-paths, PowerClip, bitmap trace, contour effect).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    /// <summary>A 1-based list of shapes, enumerable with foreach.</summary>
    public class ShapeRange : ShapeBase, IEnumerable
    {
        private readonly Application _app;
        private readonly List<Shape> _items;

        internal ShapeRange(Application app, IEnumerable<Shape> items = null)
        {
            _app = app;
            _items = items?.ToList() ?? new List<Shape>();
        }

        internal override IEnumerable<Shape> Members => _items.Where(s => s.OwnerLayer != null || s.Home != null);
        internal override Document Doc => _items.FirstOrDefault(s => s.OwnerLayer != null)?.OwnerLayer.Doc ?? _app?.Active;

        public int Count => _items.Count;
        public Shape Item(int index) => _items[index - 1];
        public void Add(object shape) { if (!_items.Contains((Shape)shape)) _items.Add((Shape)shape); }
        public ShapeRange Duplicate() => new ShapeRange(_app, Stacked.Select(s => s.Duplicate()).ToList());
        public IEnumerator GetEnumerator() => _items.ToList().GetEnumerator();
    }

    public class Fill
    {
        public Fill() => UniformColor = new Color { Assigned = () => IsUniform = true };
        internal bool IsUniform;
        public Color UniformColor { get; }
        public void ApplyNoFill() => IsUniform = false;
        public void ApplyUniformFill(object color) => UniformColor.CopyFrom((Color)color);
        internal void CopyFrom(Fill other) { UniformColor.CopyFrom(other.UniformColor); IsUniform = other.IsUniform; }
    }

    public class Outline
    {
        private readonly Shape _shape;
        internal double WidthInches = 0.003;
        internal Outline(Shape shape) => _shape = shape;

        /// <summary>Pen width in the document's unit; 0 is no outline.</summary>
        public double Width { get => Units.Out(_shape.Doc, WidthInches); set => WidthInches = Math.Max(0, Units.In(_shape.Doc, value)); }
        public Color Color { get; } = new Color();
        public bool BehindFill { get; set; }
        public void SetNoOutline() => WidthInches = 0;

        /// <summary>Turns the outline into an object of its own in front of the shape, which keeps no outline.</summary>
        public Shape ConvertToObject()
        {
            var stroke = _shape.Duplicate();
            stroke.Fill.ApplyNoFill();
            stroke.Clip.Clear();
            stroke.Name = _shape.Name;
            SetNoOutline();
            return stroke;
        }

        public void SetProperties(double width, object style, double widthScale, double angleScale, Cmyk100 color, PenStyle penStyle)
        {
            // Only the width and colour are applied here; style, both scales and pen style are
            // ignored, while CorelDRAW's SetProperties applies each property it is given.
            Width = width;
            Color.CMYKAssign(color.C, color.M, color.Y, color.K);
        }
        internal void CopyFrom(Outline other) { WidthInches = other.WidthInches; Color.CopyFrom(other.Color); BehindFill = other.BehindFill; }
    }

    public class Cmyk100
    {
        public Cmyk100(int c, int m, int y, int k) { C = c; M = m; Y = y; K = k; }
        public int C { get; }
        public int M { get; }
        public int Y { get; }
        public int K { get; }
    }

    public enum PenStyle { Solid }

    public class TextObject
    {
        private readonly Shape _shape;
        internal TextObject(Shape shape) => _shape = shape;

        /// <summary>The text story; assigning a string replaces its text.</summary>
        public object Story { get => _shape.Story; set => _shape.Story.Text = Convert.ToString(value); }
    }

    /// <summary>An artistic text's characters; the shape's box follows the text, size (points) and weight.</summary>
    public class TextStory
    {
        private readonly Shape _shape;
        private string _text = "";
        private bool _bold;
        internal double Points = 24;
        internal TextStory(Shape shape) => _shape = shape;

        public string Text { get => _text; set { _text = value ?? ""; Fit(); } }
        public bool Bold { get => _bold; set { _bold = value; Fit(); } }
        public double Size { get => Points; set { Points = Math.Max(0.1, value); Fit(); } }
        internal string Font = "Arial";
        public override string ToString() => _text;

        internal TextStory CloneFor(Shape shape) => new TextStory(shape) { _text = _text, _bold = _bold, Points = Points, Font = Font };

        /// <summary>Measures the text and resizes the box about its bottom-left corner (about its centre once rotated).</summary>
        private void Fit()
        {
            var (l, b, _, _) = _shape.OwnBox();
            var (w, h) = Render.MeasureText(_text, Font, Points, _bold);
            _shape.W = w; _shape.H = h;
            if (_shape.Angle == 0) { _shape.Cx = l + w / 2; _shape.Cy = b + h / 2; }
            _shape.Doc?.Touch();
        }
    }

    /// <summary>A curve's sub-paths: one per joined piece, or the curve's own outline.</summary>
    public class Curve : IEnumerable
    {
        private readonly Shape _shape;
        internal Curve(Shape shape) => _shape = shape;
        public Curve SubPaths => this;
        private List<SubPath> List => _shape.Children == null ? new List<SubPath> { new SubPath(_shape, null) } : _shape.Children.Select(c => new SubPath(_shape, c)).ToList();
        public int Count => List.Count;
        public SubPath Item(int index) => List[index - 1];
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public class SubPath
    {
        private readonly Shape _curve, _piece;
        internal SubPath(Shape curve, Shape piece) { _curve = curve; _piece = piece; }

        public double Area
        {
            get
            {
                var s = _piece ?? _curve;
                var (l, b, r, t) = s.OwnBox();
                double w = Units.Out(_curve.Doc, r - l), h = Units.Out(_curve.Doc, t - b);
                return s.Kind == ShapeKind.Ellipse || s.Round ? Math.PI * w * h / 4 : w * h;
            }
        }

        /// <summary>A piece lying inside another piece of the same curve runs the other way (a hole).</summary>
        public bool IsClockwise
        {
            get
            {
                // Direction here comes only from box nesting, and a curve with no joined pieces
                // always counts as clockwise, whereas CorelDRAW reads the direction from the order
                // of the path's nodes.
                if (_piece == null) return true;
                var (l, b, r, t) = _piece.OwnBox();
                return !_curve.Children.Any(o => o != _piece && o.OwnBox() is var x && x.l <= l && x.b <= b && x.r >= r && x.t >= t && (x.r - x.l) * (x.t - x.b) > (r - l) * (t - b));
            }
        }

        public void Delete()
        {
            if (_piece == null) { _curve.Detach(); return; }
            _curve.Children.Remove(_piece);
        }
    }

    public class PowerClip
    {
        private readonly Shape _container;
        internal PowerClip(Shape container) => _container = container;
        public Shapes Shapes => new Shapes(() => _container.Clip);
    }

    public class BitmapData
    {
        private readonly Shape _shape;
        internal BitmapData(Shape shape) => _shape = shape;
        internal System.Drawing.Image Image;

        /// <summary>The file the bitmap came from; setting it loads the pixels into memory.</summary>
        public string File
        {
            get => Source;
            set { Image = Render.LoadImage(value); Source = value; }
        }
        internal string Source;

        public TraceSettings Trace(int traceType, int smoothing = 50, int detail = 50, int colors = 2, int colorMode = 0, int palette = 0,
            bool mergeAdjacent = false, bool removeBackground = false, bool removeEntireBackColor = false)
        {
            if (_shape.Kind != ShapeKind.Bitmap || Image == null) throw new InvalidOperationException("O objeto não é um bitmap.");
            // colorMode, palette and mergeAdjacent are dropped, and Finish reads only
            // RemoveBackground, Colors and DetailLevelPercent, whereas CorelDRAW's trace takes all
            // of its settings into account.
            return new TraceSettings(_shape) { Smoothing = smoothing, DetailLevelPercent = detail, Colors = colors, RemoveBackground = removeBackground, RemoveEntireBackColor = removeEntireBackColor };
        }
    }

    /// <summary>A pending trace of a bitmap: Finish makes one curve per colour area of the bitmap.</summary>
    public class TraceSettings
    {
        private readonly Shape _bitmap;
        internal TraceSettings(Shape bitmap) => _bitmap = bitmap;

        public bool DeleteOriginalObject { get; set; } = true;
        public bool RemoveBackground { get; set; }
        public bool RemoveEntireBackColor { get; set; }
        public bool RemoveOverlap { get; set; }
        public int DetailLevelPercent { get; set; }
        public int Smoothing { get; set; }
        public int Colors { get; set; }

        public ShapeRange Finish()
        {
            var layer = _bitmap.Layer;
            var result = new List<Shape>();
            var box = _bitmap.OwnBox();
            // Smallest first: each goes in just above the bitmap, so smaller areas end up in front of larger ones.
            foreach (var (rect, color) in Enumerable.Reverse(Render.Regions(_bitmap.Bitmap.Image, RemoveBackground, Colors, DetailLevelPercent)))
            {
                double sx = (box.r - box.l) / _bitmap.Bitmap.Image.Width, sy = (box.t - box.b) / _bitmap.Bitmap.Image.Height;
                // Each curve is only the bounding box of its colour area, not a traced outline
                // like the ones CorelDRAW produces.
                var shape = Shape.Leaf(ShapeKind.Curve, box.l + (rect.X + rect.Width / 2.0) * sx, box.t - (rect.Y + rect.Height / 2.0) * sy, rect.Width * sx, rect.Height * sy);
                shape.Fill.UniformColor.RGBAssign(color.R, color.G, color.B);
                shape.Outline.SetNoOutline();
                result.Add(layer.Insert(shape, Math.Max(0, layer.Items.IndexOf(_bitmap))));
            }
            if (DeleteOriginalObject) _bitmap.Detach();
            return new ShapeRange(layer.Doc.App, result);
        }
    }

    /// <summary>A contour around (or inside) a shape.</summary>
    public class Effect
    {
        private readonly Shape _source;
        private readonly double _offset;
        private readonly Color _color;
        internal Effect(Shape source, double offsetInches, Color color) { _source = source; _offset = offsetInches; _color = color; }

        /// <summary>Breaks the contour off its source as a curve of its own.</summary>
        public ShapeRange Separate()
        {
            var (l, b, r, t) = _source.OwnBox();
            double w = Math.Max(0.001, r - l + 2 * _offset), h = Math.Max(0.001, t - b + 2 * _offset);
            var contour = Shape.Leaf(ShapeKind.Curve, (l + r) / 2, (b + t) / 2, w, h);
            contour.Round = _source.Round || _source.Kind == ShapeKind.Ellipse;
            contour.Outline.CopyFrom(_source.Outline);
            if (_color != null) contour.Outline.Color.CopyFrom(_color);
            var layer = _source.Layer;
            layer.Insert(contour, Math.Max(0, layer.Items.IndexOf(_source) + (_offset > 0 ? 1 : 0)));
            return new ShapeRange(layer.Doc.App, new[] { contour });
        }
    }
}
