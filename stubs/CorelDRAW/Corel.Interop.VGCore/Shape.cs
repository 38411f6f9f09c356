// Stand-in for CorelDRAW (the host program): shapes and shape ranges with real geometry, kept in
// inches and read/written in the document's Unit, plus their fills, outlines, text, curves and bitmaps.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    internal enum ShapeKind { Rectangle, Ellipse, Line, Text, Curve, Bitmap, Group }

    /// <summary>What a shape and a range of shapes share: the bounding box and the transforms.</summary>
    public abstract class ShapeBase
    {
        internal abstract IEnumerable<Shape> Members { get; }

        /// <summary>The members front to back, as they lie in their layers.</summary>
        internal List<Shape> Stacked => Members.OrderBy(s => s.Layer?.Page.LayerList.IndexOf(s.Layer) ?? 0).ThenBy(s => s.Home?.IndexOf(s) ?? 0).ToList();
        internal abstract Document Doc { get; }

        internal (double l, double b, double r, double t) Box() => Union(Members);

        internal static (double l, double b, double r, double t) Union(IEnumerable<Shape> shapes)
        {
            var boxes = shapes.Select(s => s.OwnBox()).ToList();
            return boxes.Count == 0 ? (0, 0, 0, 0) : (boxes.Min(x => x.l), boxes.Min(x => x.b), boxes.Max(x => x.r), boxes.Max(x => x.t));
        }

        private double Out(double inches) => Units.Out(Doc, inches);
        private double In(double value) => Units.In(Doc, value);

        public double LeftX { get => Out(Box().l); set => Shift(In(value) - Box().l, 0); }
        public double RightX { get => Out(Box().r); set => Shift(In(value) - Box().r, 0); }
        public double BottomY { get => Out(Box().b); set => Shift(0, In(value) - Box().b); }
        public double TopY { get => Out(Box().t); set => Shift(0, In(value) - Box().t); }
        public double CenterX { get { var b = Box(); return Out((b.l + b.r) / 2); } set { var b = Box(); Shift(In(value) - (b.l + b.r) / 2, 0); } }
        public double CenterY { get { var b = Box(); return Out((b.b + b.t) / 2); } set { var b = Box(); Shift(0, In(value) - (b.b + b.t) / 2); } }
        public double SizeWidth { get { var b = Box(); return Out(b.r - b.l); } set => SetSize(value, SizeHeight); }
        public double SizeHeight { get { var b = Box(); return Out(b.t - b.b); } set => SetSize(SizeWidth, value); }

        public bool Visible
        {
            get => Members.All(s => s.ShapeVisible);
            set { foreach (var s in Members) s.ShapeVisible = value; }
        }

        public void Move(double deltaX, double deltaY) => Shift(In(deltaX), In(deltaY));

        /// <summary>Resizes about the centre of the bounding box.</summary>
        public void SetSize(double width, double height)
        {
            var b = Box();
            double w = b.r - b.l, h = b.t - b.b;
            double sx = w > 1e-9 ? In(width) / w : 1, sy = h > 1e-9 ? In(height) / h : 1;
            Scale(sx, sy, (b.l + b.r) / 2, (b.b + b.t) / 2);
        }

        public void Stretch(double stretchX, double stretchY, double centerX = double.NaN, double centerY = double.NaN)
        {
            var b = Box();
            Scale(stretchX, stretchY, double.IsNaN(centerX) ? (b.l + b.r) / 2 : In(centerX), double.IsNaN(centerY) ? (b.b + b.t) / 2 : In(centerY));
        }

        public void Rotate(double angle)
        {
            var b = Box();
            foreach (var s in Members) s.Turn(angle, (b.l + b.r) / 2, (b.b + b.t) / 2);
        }

        internal void Shift(double dx, double dy) { foreach (var s in Members) s.ShiftBy(dx, dy); }
        internal void Scale(double sx, double sy, double px, double py) { foreach (var s in Members) s.ScaleBy(sx, sy, px, py); }

        public void Delete() { foreach (var s in Members.ToList()) s.Detach(); }

        public void CreateSelection() { if (Doc != null) Doc.Selected = Members.ToList(); }

        /// <summary>Puts the shapes inside the container, which then shows them clipped to its outline.</summary>
        public void AddToPowerClip(object target, bool centerInContainer = false)
        {
            // centerInContainer is ignored and the shapes keep their position; CorelDRAW centres
            // them in the container when it is true.
            var container = (Shape)target;
            var items = Stacked;
            foreach (var s in items) s.Detach();
            container.Clip.InsertRange(0, items);
            foreach (var s in items) s.Attach(container.Layer, container.Clip);
        }

        public void ConvertToCurves()
        {
            // Only the kind changes, while the size, story and children stay; CorelDRAW builds
            // real curve nodes from the outline.
            foreach (var s in Members) if (s.Kind != ShapeKind.Group && s.Kind != ShapeKind.Bitmap) { s.Round = s.Round || s.Kind == ShapeKind.Ellipse; s.Kind = ShapeKind.Curve; }
        }

        public void OrderToBack() { foreach (var s in Members.ToList()) s.Reorder(false); }
        public void OrderToFront() { foreach (var s in Members.Reverse().ToList()) s.Reorder(true); }

        public void Copy()
        {
            var app = Doc?.App;
            if (app != null) app.Clipboard = Stacked.Select(s => s.CloneFor(false)).ToList();
        }

        /// <summary>Groups the shapes where the frontmost of them lies.</summary>
        public Shape Group() => Compose(ShapeKind.Group);

        /// <summary>Joins the shapes into one curve that takes the first shape's fill and outline.</summary>
        public Shape Combine() => Members.Count() == 1 && Members.First().Kind == ShapeKind.Curve ? Members.First() : Compose(ShapeKind.Curve);

        internal Shape Compose(ShapeKind kind)
        {
            var items = Stacked;
            if (items.Count == 0) throw new InvalidOperationException("Nenhum objeto para agrupar.");
            var first = items[0];
            var layer = first.Layer ?? Doc?.ActiveLayer;
            int index = first.Home == layer?.Items ? layer.Items.IndexOf(first) : 0;
            // The composite keeps the source shapes as children, so a combined or welded curve
            // here is not one merged path as in CorelDRAW.
            var composite = new Shape(kind) { Children = new List<Shape>() };
            if (kind == ShapeKind.Curve) { composite.Fill.CopyFrom(items[0].Fill); composite.Outline.CopyFrom(items[0].Outline); }
            foreach (var s in items) { s.Detach(); composite.Children.Add(s); }
            return layer.Insert(composite, index);
        }

        /// <summary>Splits every group down to its single shapes, which take the group's place.</summary>
        public ShapeRange UngroupAllEx()
        {
            var result = new List<Shape>();
            foreach (var s in Members.ToList()) result.AddRange(s.Flatten());
            return new ShapeRange(Doc?.App, result);
        }

        /// <summary>A new curve around the outside of the shapes.</summary>
        public Shape CreateBoundary(double x, double y, bool placeOnTop = true, bool deleteSource = false)
        {
            var b = Box();
            var layer = Doc.ActiveLayer;
            // The boundary is a curve the size of the bounding box, centred on it, and x and y go
            // unused; CorelDRAW traces the shapes' outer outline.
            var shape = layer.Insert(Shape.Leaf(ShapeKind.Curve, (b.l + b.r) / 2, (b.b + b.t) / 2, b.r - b.l, b.t - b.b), placeOnTop ? 0 : layer.Items.Count);
            if (deleteSource) Delete();
            return shape;
        }
    }

    public class Shape : ShapeBase
    {
        internal ShapeKind Kind;
        internal double Cx, Cy, W, H, Angle;
        internal bool FlipX, FlipY, Falling, Round;
        internal List<Shape> Children;
        internal List<Shape> Clip = new List<Shape>();
        internal TextStory Story;
        internal Layer OwnerLayer;
        internal List<Shape> Home;
        internal bool ShapeVisible = true;

        internal Shape(ShapeKind kind)
        {
            Kind = kind;
            Fill = new Fill();
            Outline = new Outline(this);
            if (kind == ShapeKind.Text) Fill.UniformColor.CMYKAssign(0, 0, 0, 100);
            if (kind == ShapeKind.Text || kind == ShapeKind.Bitmap || kind == ShapeKind.Group) Outline.WidthInches = 0;
            Bitmap = new BitmapData(this);
        }

        internal static Shape Leaf(ShapeKind kind, double cx, double cy, double w, double h) => new Shape(kind) { Cx = cx, Cy = cy, W = w, H = h };

        internal override IEnumerable<Shape> Members { get { yield return this; } }
        internal override Document Doc => OwnerLayer?.Doc;

        public string Name { get; set; } = "";
        public long StaticID { get; private set; }
        public Layer Layer => OwnerLayer;
        public Fill Fill { get; private set; }
        public Outline Outline { get; private set; }
        public BitmapData Bitmap { get; private set; }
        public Shapes Shapes => new Shapes(() => Children ?? Enumerable.Empty<Shape>());
        public PowerClip PowerClip => new PowerClip(this);
        public TextObject Text => Kind == ShapeKind.Text ? new TextObject(this) : throw new InvalidOperationException("O objeto não é um texto.");
        public Curve Curve => Kind == ShapeKind.Curve ? new Curve(this) : throw new InvalidOperationException("O objeto não é uma curva.");

        public Shape Duplicate()
        {
            var copy = CloneFor(false);
            int index = Home?.IndexOf(this) ?? 0;
            if (Home != null) { Home.Insert(index, copy); copy.Attach(OwnerLayer, Home); }
            return copy;
        }

        /// <summary>Joins another shape to this one; both are replaced by the welded curve.</summary>
        public Shape Weld(object target, bool leaveSource = false, bool leaveTarget = false) => new ShapeRange(Doc?.App, new[] { this, (Shape)target }).Compose(ShapeKind.Curve);

        /// <summary>A contour at the offset: direction 2 (outside) grows the shape, 1 (inside) and 0 (to centre) shrink it.</summary>
        public Effect CreateContour(int direction, double offset, int steps = 1, int blendType = 0, object outlineColor = null, object fillColor = null,
            object fillColor2 = null, int spacingAcceleration = 0, int colorAcceleration = 0, int endCapType = 0, int cornerType = 0, double miterLimit = 15)
            => new Effect(this, (direction == 2 ? 1 : -1) * Units.In(Doc, offset) * Math.Max(1, steps), outlineColor as Color);

        internal (double l, double b, double r, double t) OwnBox()
        {
            if (Children != null && Children.Count > 0) return Union(Children);
            double a = Angle * Math.PI / 180, c = Math.Abs(Math.Cos(a)), s = Math.Abs(Math.Sin(a));
            double bw = W * c + H * s, bh = W * s + H * c;
            return (Cx - bw / 2, Cy - bh / 2, Cx + bw / 2, Cy + bh / 2);
        }

        internal IEnumerable<Shape> Parts => (Children ?? Enumerable.Empty<Shape>()).Concat(Clip);

        internal void ShiftBy(double dx, double dy)
        {
            Cx += dx; Cy += dy;
            foreach (var p in Parts) p.ShiftBy(dx, dy);
            Doc?.Touch();
        }

        internal void ScaleBy(double sx, double sy, double px, double py)
        {
            Cx = px + (Cx - px) * sx; Cy = py + (Cy - py) * sy;
            bool upright = Math.Abs(Math.Sin(Angle * Math.PI / 180)) < 0.7071;
            W *= Math.Abs(upright ? sx : sy); H *= Math.Abs(upright ? sy : sx);
            if (sx < 0) FlipX = !FlipX;
            if (sy < 0) FlipY = !FlipY;
            if (Story != null) Story.Points *= Math.Abs(sy);
            foreach (var p in Parts) p.ScaleBy(sx, sy, px, py);
            Doc?.Touch();
        }

        internal void Turn(double degrees, double px, double py)
        {
            double a = degrees * Math.PI / 180, dx = Cx - px, dy = Cy - py;
            Cx = px + dx * Math.Cos(a) - dy * Math.Sin(a);
            Cy = py + dx * Math.Sin(a) + dy * Math.Cos(a);
            Angle = ((Angle + degrees) % 360 + 360) % 360;
            foreach (var p in Parts) p.Turn(degrees, px, py);
            Doc?.Touch();
        }

        internal void Attach(Layer layer, List<Shape> home = null)
        {
            OwnerLayer = layer;
            if (home != null) Home = home;
            if (StaticID == 0 && layer != null) StaticID = layer.Doc.App.NextId++;
            if (Children != null) foreach (var c in Children) { c.Attach(layer, Children); }
            foreach (var c in Clip) c.Attach(layer, Clip);
        }

        internal void Detach()
        {
            var doc = Doc;
            Home?.Remove(this);
            if (doc != null) { doc.Selected.Remove(this); doc.Touch(); }
            Home = null;
            OwnerLayer = null;
        }

        internal void Reorder(bool front)
        {
            if (Home == null) return;
            Home.Remove(this);
            Home.Insert(front ? 0 : Home.Count, this);
        }

        internal IEnumerable<Shape> Flatten()
        {
            if (Kind != ShapeKind.Group || Children == null) return new[] { this };
            var layer = OwnerLayer;
            var home = Home;
            int index = home?.IndexOf(this) ?? 0;
            var children = Children.ToList();
            Detach();
            var leaves = new List<Shape>();
            foreach (var child in children)
            {
                home?.Insert(index++, child);
                child.Attach(layer, home);
                leaves.AddRange(child.Flatten());
            }
            return leaves;
        }

        /// <summary>A deep copy, placed nowhere yet; it keeps the ids only for a copy of the whole document.</summary>
        internal Shape CloneFor(bool keepIds)
        {
            var copy = (Shape)MemberwiseClone();
            copy.Clip = Clip.Select(c => c.CloneFor(keepIds)).ToList();
            copy.Children = Children?.Select(c => c.CloneFor(keepIds)).ToList();
            copy.Story = Story?.CloneFor(copy);
            copy.Fill = new Fill();
            copy.Fill.CopyFrom(Fill);
            copy.Outline = new Outline(copy);
            copy.Outline.CopyFrom(Outline);
            copy.Bitmap = new BitmapData(copy) { Image = Bitmap.Image, Source = Bitmap.Source };
            if (!keepIds) copy.StaticID = 0;
            copy.OwnerLayer = null; copy.Home = null;
            return copy;
        }
    }
}
