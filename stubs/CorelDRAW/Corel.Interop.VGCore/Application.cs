// Stand-in for CorelDRAW (the host program): the application object the project attaches to, its
// documents and the small value objects (colours, option structs) the automation calls pass around.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Corel.Interop.VGCore
{
    public class Application
    {
        internal readonly List<Document> Docs = new List<Document>();
        internal Document Active;
        internal List<Shape> Clipboard = new List<Shape>();
        internal long NextId = 1;
        /// <summary>Resolution of the bitmaps this session exported, by full path; files re-saved without it come back at that size.</summary>
        internal readonly Dictionary<string, (int w, int h, double dpi)> Exported = new Dictionary<string, (int w, int h, double dpi)>(StringComparer.OrdinalIgnoreCase);

        public Application() => Documents = new Documents(this);

        /// <summary>
        /// Fixed at 24 in this stub, whereas CorelDRAW reports the major version of the program
        /// that is actually running.
        /// </summary>
        public int VersionMajor => 24;
        /// <summary>
        /// This stub only stores the value, whereas in CorelDRAW setting it to true suspends screen
        /// updates while automation runs.
        /// </summary>
        public bool Optimization { get; set; }
        public Documents Documents { get; }
        public CommandBars CommandBars { get; } = new CommandBars();
        public Window ActiveWindow => Active == null ? null : new Window();
        public Document ActiveDocument => Active;
        public Page ActivePage => Active?.ActivePage;
        public Layer ActiveLayer => Active?.ActiveLayer;
        public ShapeRange ActiveSelectionRange => Active?.SelectionRange ?? new ShapeRange(this);

        public Document CreateDocument()
        {
            var doc = new Document(this, null);
            Docs.Add(doc);
            Active = doc;
            return doc;
        }

        /// <summary>Opens a file as a document: an image becomes a page of its size holding it; any other file an empty page under that name.</summary>
        public Document OpenDocument(string fileName)
        {
            if (!System.IO.File.Exists(fileName)) throw new System.IO.FileNotFoundException("Arquivo não encontrado.", fileName);
            var doc = CreateDocument();
            doc.FullFileName = System.IO.Path.GetFullPath(fileName);
            if (Render.TryReadImageSize(fileName, out var w, out var h, this))
            {
                doc.ActivePage.SetSizeInches(w, h);
                var shape = doc.ActiveLayer.Insert(Shape.Leaf(ShapeKind.Bitmap, w / 2, h / 2, w, h));
                shape.Bitmap.File = doc.FullFileName;
            }
            doc.Dirty = false;
            return doc;
        }

        public ShapeRange CreateShapeRange() => new ShapeRange(this);
        public Color CreateColor() => new Color();
        public Color CreateCMYKColor(int c, int m, int y, int k) { var color = new Color(); color.CMYKAssign(c, m, y, k); return color; }
        public StructPaletteOptions CreateStructPaletteOptions() => new StructPaletteOptions();
        public StructImportOptions CreateStructImportOptions() => new StructImportOptions();
        public StructExportOptions CreateStructExportOptions() => new StructExportOptions();
        /// <summary>
        /// The four arguments are ignored and an empty Rect comes back, unlike CorelDRAW, which
        /// builds a rectangle with the given position and size.
        /// </summary>
        public Rect CreateRect(double x, double y, double width, double height) => new Rect();

        internal void Remove(Document doc)
        {
            Docs.Remove(doc);
            if (Active == doc) Active = Docs.LastOrDefault();
        }
    }

    public class Documents : IEnumerable
    {
        private readonly Application _app;
        internal Documents(Application app) => _app = app;
        public int Count => _app.Docs.Count;
        public Document Item(int index) => _app.Docs[index - 1];
        public Document Add() => _app.CreateDocument();
        public IEnumerator GetEnumerator() => _app.Docs.ToList().GetEnumerator();
    }

    /// <summary>The editor's menus. The stand-in has no menus: a menu command runs as a no-op.</summary>
    public class CommandBars
    {
        public CommandBar this[string name] => new CommandBar();
    }

    public class CommandBar
    {
        public CommandBarControl FindControl(int tbrIndex = 0, int Id = 0) => new CommandBarControl();
    }

    public class CommandBarControl
    {
        public void Execute() { }
    }

    public class Window
    {
        /// <summary>
        /// Does nothing in this stub, whereas CorelDRAW redraws the window.
        /// </summary>
        public void Refresh() { }
    }

    /// <summary>A colour keeps the CMYK (0-100) or RGB (0-255) values assigned to it.</summary>
    public class Color
    {
        internal bool IsCMYK = true;
        internal int CMYKCyan, CMYKMagenta, CMYKYellow, CMYKBlack = 100, RGBRed, RGBGreen, RGBBlue;

        internal Action Assigned;

        public void CMYKAssign(int c, int m, int y, int k)
        {
            Assigned?.Invoke();
            IsCMYK = true; CMYKCyan = c; CMYKMagenta = m; CMYKYellow = y; CMYKBlack = k;
        }

        internal void RGBAssign(int r, int g, int b)
        {
            Assigned?.Invoke();
            IsCMYK = false; RGBRed = r; RGBGreen = g; RGBBlue = b;
        }

        internal void CopyFrom(Color other)
        {
            if (other.IsCMYK) CMYKAssign(other.CMYKCyan, other.CMYKMagenta, other.CMYKYellow, other.CMYKBlack);
            else RGBAssign(other.RGBRed, other.RGBGreen, other.RGBBlue);
        }

        internal System.Drawing.Color ToDrawing()
        {
            if (!IsCMYK) return System.Drawing.Color.FromArgb(RGBRed, RGBGreen, RGBBlue);
            int Channel(int v) => (int)Math.Round(255 * (1 - Clamp(v) / 100d) * (1 - Clamp(CMYKBlack) / 100d));
            return System.Drawing.Color.FromArgb(Channel(CMYKCyan), Channel(CMYKMagenta), Channel(CMYKYellow));
        }

        private static int Clamp(int v) => Math.Max(0, Math.Min(100, v));
        public override string ToString() => IsCMYK ? $"CMYK({CMYKCyan},{CMYKMagenta},{CMYKYellow},{CMYKBlack})" : $"RGB({RGBRed},{RGBGreen},{RGBBlue})";
    }

    public class StructPaletteOptions { }
    public class StructImportOptions { }

    public class StructExportOptions
    {
        public bool UseColorProfile { get; set; }
    }

    public class PDFSettings
    {
        public bool UseColorProfile { get; set; }
        public bool EmbedFonts { get; set; }
        public bool SubsetFonts { get; set; }
    }

    /// <summary>An export area; an empty one (all the project passes) exports the whole range.</summary>
    public class Rect { }
}
