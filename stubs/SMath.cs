// A plain stand-in for SMath Studio's plug-in API (the host program is served by no registry):
// only the members that the ImageEdit plug-in and the example host call. The math evaluates only
// what a user types into an image region: a quoted text, a number or a matrix such as [0,128;255,64].
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using SMath.Control;
using SMath.Manager;
using SMath.Math.Numeric;

namespace SMath.Manager
{
    public class AssemblyInfo
    {
        /// <summary>
        /// This stub ignores all three arguments, while SMath's AssemblyInfo keeps name, version
        /// and GUID.
        /// </summary>
        public AssemblyInfo(string name, Version version, Guid guid) { }
    }

    public static class GlobalParams
    {
        public static string SettingsDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SMath Studio") + Path.DirectorySeparatorChar;
    }

    // One term holds the text a user typed into a region's placeholder.
    public class Term
    {
        public string Text;
        public Term(string text) { Text = text; }
    }
}

namespace SMath.Math.Numeric
{
    public abstract class BaseEntry
    {
        public abstract double ToDouble();
    }

    // As in SMath, a text evaluates to a TDouble that holds the text.
    public class TDouble : BaseEntry
    {
        public double D;
        public string Text;
        public override double ToDouble() { return D; }
    }

    public class TNumber
    {
        public BaseEntry obj;
        public TNumber(BaseEntry entry) { obj = entry; }
    }

    public class TMatrix : BaseEntry
    {
        public TNumber[,] unit;
        public override double ToDouble() { throw new InvalidCastException("A matrix is no number."); }
    }
}

namespace SMath.Math
{
    public class Store
    {
        public string FileName;
    }

    public static class Decision
    {
        public static Term[] Preprocessing(Term[] terms, ref Store store)
        {
            return terms.Where(t => !string.IsNullOrWhiteSpace(t.Text)).ToArray();
        }
    }

    public static class Converter
    {
        public static string ToString(Term[] terms)
        {
            return string.Concat(terms.Select(t => t.Text.Trim()));
        }
    }

    public static class Expression
    {
        public static TNumber Calculate(Term[] terms, Store store)
        {
            string text = Converter.ToString(terms);
            if (text.Length > 1 && text[0] == '"' && text[text.Length - 1] == '"')
                return new TNumber(new TDouble { Text = text.Substring(1, text.Length - 2) });
            if (text.StartsWith("[") && text.EndsWith("]"))
            {
                string[][] rows = text.Substring(1, text.Length - 2).Split(';').Select(r => r.Split(',')).ToArray();
                var matrix = new TMatrix { unit = new TNumber[rows.Length, rows[0].Length] };
                for (int r = 0; r < rows.Length; r++)
                {
                    if (rows[r].Length != rows[0].Length) throw new FormatException("Rows of a matrix differ in length.");
                    for (int c = 0; c < rows[r].Length; c++)
                        matrix.unit[r, c] = new TNumber(Number(rows[r][c]));
                }
                return new TNumber(matrix);
            }
            return new TNumber(Number(text));
        }

        private static TDouble Number(string text)
        {
            return new TDouble { D = double.Parse(text.Trim(), CultureInfo.InvariantCulture) };
        }
    }
}

namespace SMath.GFX
{
    // Painting helper of the host: the frame drawn around a region.
    public static class RegionFrame
    {
        public static void Draw(Graphics graphics, Size size)
        {
            graphics.DrawRectangle(Pens.DarkGray, 0, 0, size.Width - 1, size.Height - 1);
        }
    }
}

namespace SMath.Control
{
    public delegate void ButtonAction(MenuButtonArgs args);

    public enum MenuButtonBehavior { RegionRelated }

    public class MenuContext { }

    public class DragAndDropFileType { }

    public class FileParsingContext { }

    public class MenuButtonArgs
    {
        public RegionBase CurrentRegion;
        public MenuButton MenuButton;
    }

    public class MenuButton
    {
        public string Text;
        public ButtonAction Action;
        public object Data;
        public MenuButtonBehavior Behavior;
        public List<MenuButton> Children = new List<MenuButton>();

        public MenuButton(string text) { Text = text; }
        public MenuButton(string text, ButtonAction action) { Text = text; Action = action; }

        public void AppendChild(string text, ButtonAction action)
        {
            Children.Add(new MenuButton(text, action));
        }
    }

    public interface IPlugin : IDisposable
    {
        AssemblyInfo[] Dependences { get; }
        void Initialize();
    }

    public interface IPluginCustomRegion : IPlugin
    {
        RegionBase CreateNew();
        DragAndDropFileType[] DragAndDropFileTypes { get; }
        MenuButton[] GetContextMenuItems(MenuContext context);
        string TagName { get; }
        MenuButton[] MenuItems { get; }
        string[] SupportedClipboardFormats { get; }
    }

    public abstract class RegionBase
    {
        // What the user typed into the region's placeholder.
        public Term[] Terms = new Term[0];
        public event EventHandler EvaluationRequested;

        public virtual Size Size { get; set; }
        public abstract RegionBase Clone();
        public virtual void ToXml(XmlTextWriter writer, FileParsingContext parsingContext) { }
        public virtual void FromXml(XmlTextReader reader, FileParsingContext parsingContext) { }
        public virtual void OnEvaluation(SMath.Math.Store store) { }
        public virtual void OnPaint(PaintEventArgs e) { }
        public virtual void OnMouseDoubleClick(MouseEventArgs e) { }
        protected virtual void OnSizeChanged(MouseEventArgs e) { }

        // The host ends a drag of the region's corner.
        public void Resize(Size size, MouseEventArgs e)
        {
            Size = size;
            OnSizeChanged(e);
        }

        public void RequestForEvaluation()
        {
            EvaluationRequested?.Invoke(this, EventArgs.Empty);
        }
    }

    public abstract class RegionEvaluable : RegionBase
    {
        public bool Border;

        protected RegionEvaluable() { }

        protected RegionEvaluable(RegionEvaluable region)
        {
            Size = region.Size;
            Border = region.Border;
        }

        public override void OnPaint(PaintEventArgs e)
        {
            if (Border) SMath.GFX.RegionFrame.Draw(e.Graphics, Size);
        }

        /// <summary>
        /// Does nothing in this stub, where SMath would have the region repainted; the example host
        /// repaints through RegionView.Refresh instead.
        /// </summary>
        public void Invalidate() { }
    }

    public abstract class RegionHolder<T> : RegionBase where T : RegionEvaluable, new()
    {
        protected T canv;

        protected RegionHolder() { canv = new T(); }

        protected RegionHolder(RegionHolder<T> region)
        {
            canv = (T)region.canv.Clone();
            Terms = region.Terms;
        }

        public T GetCanvas() { return canv; }
        public override Size Size { get { return canv.Size; } set { canv.Size = value; } }
        public override void OnPaint(PaintEventArgs e) { canv.OnPaint(e); }
        public override void OnEvaluation(SMath.Math.Store store) { canv.OnEvaluation(store); }
        public void PrePainter() { }
        public void Invalidate() { canv.Invalidate(); }
        public void CreateHistoryStep(string name) { }
    }
}
