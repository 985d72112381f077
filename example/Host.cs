// The example host: a small window that does for the ImageEdit plug-in what SMath Studio does,
// through the stand-in API of stubs/. Usage: ImageEditHost.exe [worksheet.xml]
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using SMath.Control;
using SMath.Manager;
using SMath.Math;

namespace ImageEditHost
{
    /// <summary>
    /// Keeps the sheet as a top-down list of RegionView panels, one per region, and drives the
    /// plug-in through them. Insert buttons and Paste add views. Calculate, or Enter in an argument
    /// box, pushes each view's argument into its region and evaluates it. Save and Open write and
    /// read each region's argument beside the plug-in's own XML.
    /// </summary>
    public class HostForm : Form
    {
        /// <summary>
        /// One plug-in instance serves every region; it is initialised in the constructor and
        /// disposed when the form closes.
        /// </summary>
        private readonly IPluginCustomRegion plugin = new ImageEdit.Main();
        private readonly FlowLayoutPanel sheet = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoScroll = true };
        /// <summary>
        /// Calculate hands this path to each region as Store.FileName, so it must be set before the
        /// first evaluation; it stays untitled.xml in the working directory until Open or Save
        /// replaces it.
        /// </summary>
        private string worksheet = Path.GetFullPath("untitled.xml");
        /// <summary>
        /// The view last focused, clicked or added; Copy reads it, and it stays null until the
        /// sheet has a region.
        /// </summary>
        private RegionView current;
        /// <summary>
        /// Copy keeps a clone of the region together with its argument text, and Paste clones that
        /// again, so each pasted view owns a region of its own and several pastes never share one.
        /// </summary>
        private RegionBase clipboard;
        private string clipboardArgument;
        /// <summary>
        /// Set when a region raises EvaluationRequested while Open loads it, so that Open can
        /// calculate once after all regions are read.
        /// </summary>
        private bool evaluationRequested;

        [STAThread]
        public static void Main(string[] args)
        {
            Application.Run(new HostForm(args.FirstOrDefault()));
        }

        public HostForm(string path)
        {
            // Initialize runs before MenuItems is read below.
            plugin.Initialize();
            Text = "Example host";
            ClientSize = new Size(680, 700);
            var menu = new MenuStrip();
            var file = new ToolStripMenuItem("File");
            file.DropDownItems.Add(new ToolStripMenuItem("Open...", null, (s, e) => Ask(new OpenFileDialog(), Open)) { ShortcutKeys = Keys.Control | Keys.O });
            file.DropDownItems.Add(new ToolStripMenuItem("Save", null, (s, e) => Save(worksheet)) { ShortcutKeys = Keys.Control | Keys.S });
            file.DropDownItems.Add(new ToolStripMenuItem("Save As...", null, (s, e) => Ask(new SaveFileDialog(), Save)));
            var edit = new ToolStripMenuItem("Edit");
            edit.DropDownItems.Add(new ToolStripMenuItem("Copy", null, (s, e) => { if (current != null) { clipboard = current.Region.Clone(); clipboardArgument = current.Argument.Text; } }));
            edit.DropDownItems.Add(new ToolStripMenuItem("Paste", null, (s, e) => { if (clipboard != null) Add(clipboard.Clone(), clipboardArgument); }));
            var insert = new ToolStripMenuItem("Insert");
            // Each Insert item runs the plug-in's button action with fresh args; a view is added
            // only if the action put a region into CurrentRegion, and that view starts with an
            // empty argument.
            foreach (MenuButton button in plugin.MenuItems)
                insert.DropDownItems.Add(button.Text, null, (s, e) =>
                {
                    var args = new MenuButtonArgs { MenuButton = button };
                    button.Action(args);
                    if (args.CurrentRegion != null) Add(args.CurrentRegion, "");
                });
            menu.Items.AddRange(new ToolStripItem[] { file, edit, insert, new ToolStripMenuItem("Calculate", null, (s, e) => Calculate()) { ShortcutKeys = Keys.F9 } });
            // The sheet is added before the menu: docking lays out the control added last first,
            // so the top-docked menu takes its strip and the filled sheet takes the rest.
            Controls.Add(sheet);
            Controls.Add(menu);
            MainMenuStrip = menu;
            FormClosed += (s, e) => plugin.Dispose();
            // Open runs only after all menus and handlers exist; a relative path is made absolute,
            // so the worksheet path and Store.FileName are always full paths.
            if (path != null) Open(Path.GetFullPath(path));
        }

        /// <summary>
        /// The callback gets the chosen file only when the dialog ends with OK; a cancel does
        /// nothing.
        /// </summary>
        private static void Ask(FileDialog dialog, Action<string> then)
        {
            dialog.Filter = "Worksheets (*.xml)|*.xml";
            if (dialog.ShowDialog() == DialogResult.OK) then(dialog.FileName);
        }

        private void Add(RegionBase region, string argument)
        {
            // The new view becomes current, so a Copy right after Insert or Paste copies the new
            // region.
            var view = new RegionView(this, region) { Argument = { Text = argument } };
            sheet.Controls.Add(view);
            current = view;
        }

        public void Calculate()
        {
            // Regions are evaluated in sheet order, each from the text now in its argument box,
            // wrapped as a single Term; the refresh then resizes the canvas to the Size the region
            // holds after evaluation.
            foreach (RegionView view in sheet.Controls)
            {
                view.Region.Terms = new[] { new Term(view.Argument.Text) };
                view.Region.OnEvaluation(new Store { FileName = worksheet });
                view.Refresh();
            }
        }

        private void Save(string path)
        {
            // Each view becomes one region element: the argument goes in its terms attribute, and
            // inside it an element named after the plug-in's TagName holds whatever the region
            // writes.
            using (var writer = new XmlTextWriter(path, Encoding.UTF8))
            {
                writer.WriteStartElement("worksheet");
                foreach (RegionView view in sheet.Controls)
                {
                    writer.WriteStartElement("region");
                    writer.WriteAttributeString("terms", view.Argument.Text);
                    writer.WriteStartElement(plugin.TagName);
                    view.Region.ToXml(writer, new FileParsingContext());
                    writer.WriteEndElement();
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
            }
            // The worksheet path changes only after the whole file was written without an
            // exception.
            worksheet = path;
        }

        private void Open(string path)
        {
            // The sheet is cleared and the path set before reading, so the loaded regions are
            // evaluated against the new file's folder; a failed read leaves the regions read so
            // far on the sheet.
            sheet.Controls.Clear();
            worksheet = path;
            evaluationRequested = false;
            try
            {
                using (var reader = new XmlTextReader(path))
                {
                    while (reader.Read())
                    {
                        if (reader.NodeType != XmlNodeType.Element || reader.Name != "region") continue;
                        string argument = reader.GetAttribute("terms");
                        reader.ReadToDescendant(plugin.TagName);
                        RegionBase region = plugin.CreateNew();
                        // Terms and the handler are set before FromXml, so the region can see its
                        // argument and ask for evaluation while it loads.
                        region.Terms = new[] { new Term(argument) };
                        region.EvaluationRequested += (s, e) => evaluationRequested = true;
                        region.FromXml(reader, new FileParsingContext());
                        Add(region, argument);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception, from the file or from a region's XML, is shown as a message and
                // stops reading at that point.
                MessageBox.Show(ex.GetType().Name + ": " + ex.Message, "Open");
            }
            // Runs once for the whole sheet, however many regions asked for it.
            if (evaluationRequested) Calculate();
        }

        // One region on the sheet: its argument, and its canvas painted below it.
        private class RegionView : FlowLayoutPanel
        {
            public readonly RegionBase Region;
            public readonly TextBox Argument = new TextBox { Width = 600 };
            private readonly Canvas canvas = new Canvas();
            /// <summary>
            /// True from a left press near the canvas's lower right corner until the button is
            /// released.
            /// </summary>
            private bool resizing;

            public RegionView(HostForm host, RegionBase region)
            {
                Region = region;
                FlowDirection = FlowDirection.TopDown;
                AutoSize = true;
                // Enter recalculates the whole sheet, not only this region; suppressing the key
                // keeps it from reaching the text box.
                Argument.KeyDown += (s, e) => { if (e.KeyCode == Keys.Enter) { e.SuppressKeyPress = true; host.Calculate(); } };
                Argument.Enter += (s, e) => host.current = this;
                // The region paints the whole canvas client area itself; the view draws nothing of
                // its own.
                canvas.Paint += (s, e) => Region.OnPaint(new PaintEventArgs(e.Graphics, canvas.ClientRectangle));
                canvas.MouseDoubleClick += (s, e) => { Region.OnMouseDoubleClick(e); Refresh(); };
                canvas.MouseDown += (s, e) =>
                {
                    host.current = this;
                    // A press counts as on the corner when x > Width-10 and y > Height-10: on a
                    // 600x250 canvas a left press at (595, 245) starts a resize, one at (589, 245)
                    // does not.
                    resizing = e.Button == MouseButtons.Left && e.X > canvas.Width - 10 && e.Y > canvas.Height - 10;
                    if (e.Button == MouseButtons.Right) ContextMenu(host).Show(canvas, e.Location);
                };
                canvas.MouseMove += (s, e) =>
                {
                    canvas.Cursor = resizing || (e.X > canvas.Width - 10 && e.Y > canvas.Height - 10) ? Cursors.SizeNWSE : Cursors.Default;
                    // While dragging, the canvas follows the pointer but never gets smaller than
                    // 10x10; the region learns the new size only on release.
                    if (resizing) canvas.Size = new Size(Math.Max(e.X, 10), Math.Max(e.Y, 10));
                };
                canvas.MouseUp += (s, e) =>
                {
                    if (!resizing) return;
                    resizing = false;
                    // Region.Resize sets the size and lets the region react, then Refresh sets the
                    // canvas to whatever Size the region kept, which may differ from the dragged
                    // size.
                    Region.Resize(canvas.Size, e);
                    Refresh();
                };
                Controls.Add(Argument);
                Controls.Add(canvas);
                Refresh();
            }

            public override void Refresh()
            {
                // Every refresh sizes the canvas from the region, so the region is the one source
                // of its size.
                canvas.Size = Region.Size;
                base.Refresh();
            }

            private ContextMenuStrip ContextMenu(HostForm host)
            {
                var menu = new ContextMenuStrip();
                // The menu is built anew on each right click, from the plug-in's items at that
                // moment.
                menu.Items.AddRange(host.plugin.GetContextMenuItems(new MenuContext()).Select(Item).ToArray());
                return menu;
            }

            private ToolStripItem Item(MenuButton button)
            {
                var item = new ToolStripMenuItem(button.Text);
                // Items with children become submenus and do nothing when clicked themselves;
                // leaves run their action on this view's region and then refresh it.
                if (button.Children.Count > 0)
                    item.DropDownItems.AddRange(button.Children.Select(Item).ToArray());
                else
                    item.Click += (s, e) =>
                    {
                        button.Action(new MenuButtonArgs { CurrentRegion = Region, MenuButton = button });
                        Refresh();
                    };
                return item;
            }
        }

        private class Canvas : Control
        {
            public Canvas()
            {
                // Double buffering keeps the region's painting from flickering while the canvas is
                // dragged to a new size.
                DoubleBuffered = true;
            }
        }
    }
}
