/*
 * Runs the ImageEdit plug-in under xUnit the way a host would, and checks the canvas fields, files
 * and XML that result. Helpers write PNG, SVG and SVGZ, PSD, PDF (through the gs program) and DXF
 * or DWG files into a fresh temporary folder, and evaluate against a sheet path inside it. Calls
 * that may raise dialogs go through Answer, which queues them to one STA thread while a timer
 * presses the dialogs' buttons. The plug-in instance and its settings folder are shared by every
 * test of the class, and each test instance deletes its own folder on Dispose.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using ImageEdit;
using SMath.Control;
using SMath.Manager;
using SMath.Math;
using Xunit;

// Each test starts a job as the example host does: the "Image" button or CreateNew, the argument,
// OnEvaluation, the context menu's actions, ToXml/FromXml; modal dialogs are answered by a timer.
public class JobTests : IDisposable
{
    /// <summary>
    /// Shared by every test and initialised once, in the static constructor.
    /// </summary>
    private static readonly Main plugin = new Main();
    /// <summary>
    /// Each test instance gets its own random folder under the temp path; Dispose removes it with
    /// all its files.
    /// </summary>
    private readonly string dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    // Windows Forms under Mono keeps to one thread: every dialog runs on this one.
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> ui = new System.Collections.Concurrent.BlockingCollection<Action>();

    static JobTests()
    {
        // The settings folder is moved to a fresh temporary folder before Initialize runs, so the
        // plug-in does not use the user's application data; the trailing slash keeps the separator
        // that GlobalParams' own value ends with.
        GlobalParams.SettingsDirectory = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName + "/";
        plugin.Initialize();
        // A background thread does not keep the test process alive while it waits on the queue;
        // STA is the apartment Windows Forms dialogs need.
        var thread = new System.Threading.Thread(() => { foreach (Action action in ui.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(System.Threading.ApartmentState.STA);
        thread.Start();
    }

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Presses the Insert button named Image, as the host's menu does, and returns the region its
    /// action put into CurrentRegion.
    /// </summary>
    private static ImageRegion Insert()
    {
        var args = new MenuButtonArgs();
        plugin.MenuItems.Single(b => b.Text == "Image").Action(args);
        return (ImageRegion)args.CurrentRegion;
    }

    /// <summary>
    /// A relative file name in the argument resolves against the folder of sheet.xml in dir, which
    /// never has to exist: "pic.png" becomes dir/pic.png.
    /// </summary>
    private ImageRegion Calculate(string argument, ImageRegion region = null)
    {
        region = region ?? Insert();
        region.Terms = new[] { new Term(argument) };
        region.OnEvaluation(new Store { FileName = Path.Combine(dir, "sheet.xml") });
        return region;
    }

    /// <summary>
    /// With child, the named submenu item is run instead; Single fails the test when the text is
    /// missing or repeated.
    /// </summary>
    private static void Menu(ImageRegion region, string text, string child = null)
    {
        MenuButton button = ((IPluginCustomRegion)plugin).GetContextMenuItems(new MenuContext()).Single(b => b.Text == text);
        button = child == null ? button : button.Children.Single(b => b.Text == child);
        button.Action(new MenuButtonArgs { CurrentRegion = region, MenuButton = button });
    }

    // Runs the action; each modal dialog it opens gets fileName (file dialogs), then its `press` button.
    // Returns each dialog's message, or a file dialog's filter.
    private static List<string> Answer(string press, Action action, string fileName = null)
    {
        var seen = new List<string>();
        // Counts the timer ticks each modal form has been open, so every form is answered exactly
        // once, on its tenth tick; later ticks count past 10 and skip it.
        var ticks = new Dictionary<Form, int>();
        Exception error = null;
        var done = new System.Threading.ManualResetEventSlim();
        // The action runs on the UI thread with the timer started first; ticks still arrive while
        // a modal dialog runs its own message loop, which is how the dialog gets answered.
        ui.Add(() =>
        {
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToArray())
                {
                    ticks[form] = ticks.TryGetValue(form, out int seenFor) ? seenFor + 1 : 1;
                    if (ticks[form] != 10) continue;   // answered after a second: Mono's file dialog must settle first
                    // The two private fields are read by reflection, and the one found tells a
                    // message box from a file dialog.
                    FieldInfo message = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                    FileDialog dialog = form.GetType().GetField("owner", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(form) as FileDialog;
                    seen.Add(dialog != null ? dialog.Filter : (string)message.GetValue(form));
                    // The file name goes into the dialog's editable combo box; the exact type
                    // check passes over combo box subclasses on the form.
                    if (dialog != null)
                        form.Controls.OfType<ComboBox>().First(c => c.GetType() == typeof(ComboBox) && c.DropDownStyle == ComboBoxStyle.DropDown).Text = fileName;
                    // The click is posted with BeginInvoke, so it runs after this tick returns
                    // rather than inside the timer handler.
                    form.BeginInvoke((Action)form.Controls.OfType<Button>().First(b => b.Text == press).PerformClick);
                }
            };
            timer.Start();
            try { action(); }
            catch (Exception e) { error = e; }
            finally { timer.Dispose(); done.Set(); }
        });
        // The queued action ends only after all its dialogs have closed, so a dialog nobody
        // answers shows up as this timeout of 30 seconds.
        Assert.True(done.Wait(30000), "a dialog stayed open");
        // An exception of the action is rethrown here on the test thread with its original stack
        // trace.
        if (error != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error).Throw();
        return seen;
    }

    // A picture whose left half is red and right half blue.
    private string Png(string name, int width, int height)
    {
        using (var bitmap = new Bitmap(width, height))
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            g.Clear(Color.Red);
            // The rectangle from width/2 with the full width runs past the bitmap and is clipped,
            // so for a 200x100 picture columns 100 to 199 are blue.
            g.FillRectangle(Brushes.Blue, width / 2, 0, width, height);
            bitmap.Save(Path.Combine(dir, name));
        }
        return Path.Combine(dir, name);
    }

    /// <summary>
    /// ToArgb includes alpha, so Color.Red matches only an opaque red pixel.
    /// </summary>
    private static int Argb(System.Drawing.Image image, int x, int y)
    {
        return ((Bitmap)image).GetPixel(x, y).ToArgb();
    }

    private static string Save(ImageRegion region)
    {
        // Wraps the region's XML as the host does, a region element around one named after
        // TagName, but without the terms attribute.
        var text = new StringWriter();
        using (var writer = new XmlTextWriter(text))
        {
            writer.WriteStartElement("region");
            writer.WriteStartElement(plugin.TagName);
            region.ToXml(writer, new FileParsingContext());
            writer.WriteEndElement();
            writer.WriteEndElement();
        }
        return text.ToString();
    }

    private static ImageRegion Open(string xml)
    {
        var reader = new XmlTextReader(new StringReader(xml));
        // ReadToFollowing puts the reader on the plug-in's element, where FromXml expects to
        // start, as the host's ReadToDescendant does.
        reader.ReadToFollowing(plugin.TagName);
        var region = (ImageRegion)plugin.CreateNew();
        region.FromXml(reader, new FileParsingContext());
        return region;
    }

    [Fact]
    public void InsertGivesAnEmptyRegionWithItsHint()
    {
        ImageRegion region = Insert();
        Assert.Equal(new Size(600, 250), region.GetCanvas().Size);
        Assert.True(region.GetCanvas().borderOn);
        using (var bitmap = new Bitmap(600, 250))
        using (Graphics g = Graphics.FromImage(bitmap))
        {
            region.OnPaint(new PaintEventArgs(g, new Rectangle(0, 0, 600, 250)));
            Assert.Contains(Enumerable.Range(0, 600 * 250), i => bitmap.GetPixel(i % 600, i / 600).R < 100);
        }
    }

    [Fact]
    public void PngScalesToFitKeepingItsAspect()
    {
        // In a 600x250 region a 200x100 picture is limited by height, 250/100 = 2.5, and shows at
        // 500x250; a 400x100 one is limited by width, 600/400 = 1.5, giving 600x150.
        Png("pic.png", 200, 100);
        ImageCanvas high = Calculate("\"pic.png\"").GetCanvas();
        Assert.Equal(Path.Combine(dir, "pic.png"), high.imageFilePath);
        Assert.Equal(new Size(500, 250), high.imageEs.Size);
        Assert.Equal(Color.Red.ToArgb(), Argb(high.imageEs, 10, 10));
        Assert.Equal(Color.Blue.ToArgb(), Argb(high.imageEs, 490, 240));

        // An absolute path outside the sheet's folder is used as it stands.
        string other = Directory.CreateDirectory(Path.Combine(dir, "other")).FullName;
        File.Move(Png("wide.png", 400, 100), Path.Combine(other, "wide.png"));
        ImageCanvas wide = Calculate("\"" + Path.Combine(other, "wide.png") + "\"").GetCanvas();
        Assert.Equal(Path.Combine(other, "wide.png"), wide.imageFilePath);
        Assert.Equal(new Size(600, 150), wide.imageEs.Size);
    }

    [Fact]
    public void SvgAndSvgzRenderAtTheRegionSize()
    {
        string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 300 150\"><rect width=\"300\" height=\"150\" fill=\"#00ff00\"/></svg>";
        File.WriteAllText(Path.Combine(dir, "a.svg"), svg);
        // svg.Length serves as the byte count because the text is plain ASCII, one UTF-8 byte per
        // character.
        using (var gz = new GZipStream(File.Create(Path.Combine(dir, "a.svgz")), CompressionMode.Compress))
            gz.Write(Encoding.UTF8.GetBytes(svg), 0, svg.Length);
        foreach (string name in new[] { "a.svg", "a.svgz" })
        {
            ImageCanvas canvas = Calculate("\"" + name + "\"").GetCanvas();
            // Vector files render at the region's 600x250, while OLDwidht keeps the viewBox width
            // of 300; the centre pixel (300,125) has the fill #00ff00, which is Color.Lime.
            Assert.Equal(new Size(600, 250), canvas.imageEs.Size);
            Assert.Equal(300, canvas.OLDwidht);
            Assert.Equal(Color.Lime.ToArgb(), Argb(canvas.imageEs, 300, 125));
        }
    }

    // An 8-bit PSD of 4x2 pixels: 1 channel (grayscale) or 3 (RGB), raw or PackBits.
    private string Psd(string name, byte[][] planes, bool rle, int cut = 0)
    {
        var data = new List<byte>(Encoding.ASCII.GetBytes("8BPS"));
        Action<long, int> put = (value, count) => { for (int i = count - 1; i >= 0; i--) data.Add((byte)(value >> (8 * i))); };
        // Header: signature, version 1, six reserved bytes, channel count, height 2, width 4,
        // depth 8 and mode 3 (RGB) or 1 (grayscale).
        put(1, 2); put(0, 6); put(planes.Length, 2); put(2, 4); put(4, 4); put(8, 2); put(planes.Length == 3 ? 3 : 1, 2);
        // Colour mode data of length 0, image resources of length 4 followed by four zero bytes,
        // and layer data of length 0; the stub skips these sections and reaches the compression
        // word at offset 42.
        put(0, 4); put(4, 4); put(0, 4); put(0, 4);
        put(rle ? 1 : 0, 2);
        if (rle)
        {
            // Byte counts come first, for each row of each channel: 5 for row 0 (a header byte and
            // four literals) and 2 for row 1. Header 3 copies the next 4 bytes, and header -3
            // repeats the next byte 1-(-3) = 4 times, so row 1 becomes four copies of plane[4].
            foreach (byte[] plane in planes) { put(5, 2); put(2, 2); }
            // row 0 as one literal run of 4, row 1 as a repeat of its first value
            foreach (byte[] plane in planes) { data.Add(3); data.AddRange(plane.Take(4)); data.Add(unchecked((byte)-3)); data.Add(plane[4]); }
        }
        else
            foreach (byte[] plane in planes) data.AddRange(plane);
        // cut drops that many bytes from the end, so the last plane's last row runs short.
        File.WriteAllBytes(Path.Combine(dir, name), data.Take(data.Count - cut).ToArray());
        return "\"" + name + "\"";
    }

    [Fact]
    public void PsdShowsRgbAndGrayRawOrRle()
    {
        byte[] red = { 255, 0, 10, 20, 90, 90, 90, 90 }, green = { 0, 255, 10, 20, 90, 90, 90, 90 }, blue = { 0, 0, 10, 20, 90, 90, 90, 90 };
        System.Drawing.Image raw = Calculate(Psd("raw.psd", new[] { red, green, blue }, false)).GetCanvas().imageEo;
        System.Drawing.Image packed = Calculate(Psd("rle.psd", new[] { red, green, blue }, true)).GetCanvas().imageEo;
        Assert.Equal(new Size(4, 2), raw.Size);
        // Pixel (0,0) takes 255, 0, 0 from the three planes and is red; pixel (1,0) takes 0, 255,
        // 0 and is Lime. The grayscale file uses the green plane alone, so pixel (3,1) is 90 in
        // every colour.
        Assert.Equal(Color.Red.ToArgb(), Argb(raw, 0, 0));
        Assert.Equal(Color.Lime.ToArgb(), Argb(raw, 1, 0));
        for (int i = 0; i < 8; i++)
            Assert.Equal(Argb(raw, i % 4, i / 4), Argb(packed, i % 4, i / 4));
        System.Drawing.Image gray = Calculate(Psd("gray.psd", new[] { green }, true)).GetCanvas().imageEo;
        Assert.Equal(Color.FromArgb(90, 90, 90).ToArgb(), Argb(gray, 3, 1));
    }

    [Fact]
    public void PsdErrorsAreShown()
    {
        File.WriteAllText(Path.Combine(dir, "bad.psd"), "no psd file at all, but long enough to hold a header");
        // The text is longer than the 26-byte header but lacks the 8BPS signature, so loading
        // fails on the header.
        Assert.Equal(new[] { "PSD - Invalid (or unknown) File Header. Compression - Unknown" }, Answer("OK", () => Calculate("\"bad.psd\"")));
        // A raw file cut by 3 bytes runs out of data while the last plane is read, which is
        // reported as an image data error.
        string cut = Psd("cut.psd", new[] { new byte[8], new byte[8], new byte[8] }, false, 3);
        Assert.Equal(new[] { "PSD - Invalid (or unknown) Image Data block. Compression - Unknown" }, Answer("OK", () => Calculate(cut)));
    }

    // A one-page PDF of 144x72 points, its left half blue, made by ghostscript.
    private string Pdf(string name)
    {
        File.WriteAllText(Path.Combine(dir, "page.ps"), "<< /PageSize [144 72] >> setpagedevice 0 0 1 setrgbcolor 0 0 72 72 rectfill showpage");
        Process.Start(new ProcessStartInfo("gs", "-q -dBATCH -dNOPAUSE -sDEVICE=pdfwrite -o " + name + " page.ps") { WorkingDirectory = dir, UseShellExecute = false }).WaitForExit();
        return Path.Combine(dir, name);
    }

    [Fact]
    public void PdfShowsItsFirstPageAt108Dpi()
    {
        Pdf("page.pdf");
        ImageCanvas canvas = Calculate("\"page.pdf\"").GetCanvas();
        // At 108 dpi a page of 144x72 points (2x1 inches) gives 216x108 pixels; x=10 lies in the
        // blue left half, and x=200 lies past pixel 108 on the white part.
        Assert.Equal(new Size(216, 108), canvas.imageEo.Size);
        Assert.Equal(144, canvas.OLDwidht);
        Assert.Equal(Color.Blue.ToArgb(), Argb(canvas.imageEo, 10, 50));
        Assert.Equal(Color.White.ToArgb(), Argb(canvas.imageEo, 200, 50));
    }

    [Fact]
    public void DxfShowsItsPngElseItsPdfElseNothing()
    {
        File.WriteAllText(Path.Combine(dir, "a.dxf"), "0\nEOF");
        File.WriteAllText(Path.Combine(dir, "b.dwg"), "");
        File.WriteAllText(Path.Combine(dir, "c.dxf"), "0\nEOF");
        Png("a.png", 20, 10);
        Pdf("b.pdf");
        // A drawing shows the PNG of the same name beside it, else the PDF, so a.dxf gives 20x10
        // and b.dwg the 216x108 page.
        Assert.Equal(new Size(20, 10), Calculate("\"a.dxf\"").GetCanvas().imageEo.Size);
        Assert.Equal(new Size(216, 108), Calculate("\"b.dwg\"").GetCanvas().imageEo.Size);
        List<string> dialogs = null;
        ImageCanvas none = null;
        dialogs = Answer("OK", () => none = Calculate("\"c.dxf\"").GetCanvas());
        Assert.Empty(dialogs);
        // c.dxf has neither file: no dialog opens and the image is a 600x250 bitmap whose pixels
        // are fully transparent, ARGB 0.
        Assert.Equal(new Size(600, 250), none.imageEo.Size);
        Assert.Equal(0, Argb(none.imageEo, 300, 100));
    }

    [Fact]
    public void NamingANewFileAsksToCreateIt()
    {
        ImageRegion region = Insert();
        Answer("Open", () => Menu(region, "Import..."), Png("pic.png", 20, 10));
        string target = Path.Combine(dir, "new.png");
        // The region first gets pic.png through Import. Cancel at the prompt writes no file; OK
        // copies the imported picture to the new name, and the region then points at it.
        Assert.Equal(new[] { "Create new file at:\n\r" + target }, Answer("Cancel", () => Calculate("\"new.png\"", region)));
        Assert.False(File.Exists(target));
        Answer("OK", () => Calculate("\"new.png\"", region));
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "pic.png")), File.ReadAllBytes(target));
        Assert.Equal(target, region.GetCanvas().imageFilePath);
    }

    [Fact]
    public void MatrixShowsOnePixelPerElement()
    {
        // Each element is one gray pixel: 255 gives white, 64 gives (64,64,64). The 3x2 picture is
        // limited by height, 250/2 = 125, so it shows at 375x250.
        ImageCanvas canvas = Calculate("[0,128,255;64,192,32]").GetCanvas();
        Assert.Equal(new Size(3, 2), canvas.imageEo.Size);
        Assert.Equal(Color.FromArgb(255, 255, 255).ToArgb(), Argb(canvas.imageEo, 2, 0));
        Assert.Equal(Color.FromArgb(64, 64, 64).ToArgb(), Argb(canvas.imageEo, 0, 1));
        Assert.Equal(new Size(375, 250), canvas.imageEs.Size);
    }

    [Fact]
    public void EmptyArgumentOrMissingFolderLeavesTheRegionEditable()
    {
        ImageRegion region = Insert();
        string path = region.GetCanvas().imageFilePath;
        // Neither a blank argument nor a folder that does not exist opens a dialog; the region
        // keeps its file and stays editable.
        Assert.Empty(Answer("OK", () => Calculate("", region)));
        Assert.Empty(Answer("OK", () => Calculate("\"" + Path.Combine(dir, "none", "x.png") + "\"", region)));
        Assert.True(region.GetCanvas().editAble);
        Assert.Equal(path, region.GetCanvas().imageFilePath);
    }

    [Fact]
    public void BlankFileIsCreatedAndOpenedByDoubleClick()
    {
        // The desktop's opener stands in for the associated program: it records the file and edits it.
        Png("edited.png", 30, 10);
        // The script is first in PATH, logs each path it is asked to open, and overwrites opened
        // PNGs with the 30x10 edited.png.
        File.WriteAllText(Path.Combine(dir, "xdg-open"), "#!/bin/sh\ncase \"$1\" in *.png) cp '" + dir + "/edited.png' \"$1\";; esac\nprintf '%s\\n' \"$1\" >> '" + dir + "/opened'\n");
        Process.Start("chmod", "+x " + Path.Combine(dir, "xdg-open")).WaitForExit();
        Environment.SetEnvironmentVariable("PATH", dir + ":" + Environment.GetEnvironmentVariable("PATH"));

        ImageRegion svg = Calculate("");
        Menu(svg, "Blank File Type", "*.svg");
        // The double-click gets null mouse arguments here.
        svg.OnMouseDoubleClick(null);
        Assert.Contains("<svg", File.ReadAllText(svg.GetCanvas().imageFilePath));
        ImageRegion png = Calculate("");
        Menu(png, "Blank File Type", "*.png");
        png.OnMouseDoubleClick(null);
        // The opener runs in processes of its own, so this polls for up to 5 seconds (50 x 100 ms)
        // until both paths are logged.
        for (int i = 0; i < 50 && (!File.Exists(Path.Combine(dir, "opened")) || File.ReadAllLines(Path.Combine(dir, "opened")).Length < 2); i++) System.Threading.Thread.Sleep(100);
        // Both lists are sorted before comparing, since the two openers may finish in either
        // order.
        Assert.Equal(new[] { png.GetCanvas().imageFilePath, svg.GetCanvas().imageFilePath }.OrderBy(f => f), File.ReadAllLines(Path.Combine(dir, "opened")).OrderBy(f => f));
        Assert.StartsWith(GlobalTools.workingFolder, png.GetCanvas().imageFilePath);
        // An empty argument reloads the region's own file, which the opener replaced with the
        // 30x10 picture.
        Calculate("", png);
        Assert.Equal(new Size(30, 10), png.GetCanvas().imageEo.Size);
    }

    [Fact]
    public void ImportedPictureShowsAndStaysThroughSaveAndOpen()
    {
        ImageRegion region = Insert();
        List<string> filters = Answer("Open", () => Menu(region, "Import..."), Png("pic.png", 20, 10));
        // Single also checks that exactly one dialog appeared.
        Assert.Contains("*.svgz", filters.Single());
        Calculate("", region);
        Assert.Equal(new Size(20, 10), region.GetCanvas().imageEo.Size);
        ImageRegion opened = Open(Save(region));
        Assert.Equal(".png", Path.GetExtension(opened.GetCanvas().imageFilePath));
        Assert.Equal(new Size(20, 10), opened.GetCanvas().imageEo.Size);
    }

    [Fact]
    public void ExportCopiesTheRegionsFile()
    {
        File.WriteAllText(Path.Combine(dir, "a.svg"), "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 10 10\"/>");
        ImageRegion svg = Calculate("\"a.svg\"");
        string target = Path.Combine(dir, "out.svg");
        // Export's filter starts with the type of the region's own file, svg here and png below.
        Assert.StartsWith("svg files", Answer("Save", () => Menu(svg, "Export..."), target).Single());
        Assert.Equal(File.ReadAllText(Path.Combine(dir, "a.svg")), File.ReadAllText(target));
        Png("pic.png", 20, 10);
        Assert.StartsWith("png files", Answer("Cancel", () => Menu(Calculate("\"pic.png\""), "Export...")).Single());
    }

    [Fact]
    public void RotationBy90And270SwapsTheOriginalSize()
    {
        Png("pic.png", 20, 10);
        // The rotation is chosen before evaluation: 90° and 270° turn a 20x10 picture into 10x20,
        // both as image and as stored original size, and 180° keeps 20x10.
        foreach (var turn in new[] { Tuple.Create("90\u00B0", 10, 20), Tuple.Create("180\u00B0", 20, 10), Tuple.Create("270\u00B0", 10, 20) })
        {
            ImageRegion region = Insert();
            Menu(region, "Image Rotation", turn.Item1);
            ImageCanvas canvas = Calculate("\"pic.png\"", region).GetCanvas();
            Assert.Equal(new Size(turn.Item2, turn.Item3), canvas.imageEo.Size);
            Assert.Equal(new Size(turn.Item2, turn.Item3), new Size(canvas.OLDwidht, canvas.OLDheight));
        }
    }

    [Fact]
    public void BorderSwitchIsKeptThroughSaveAndOpen()
    {
        Png("pic.png", 20, 10);
        ImageRegion region = Calculate("\"pic.png\"");
        Menu(region, "Switch border on/off");
        string xml = Save(region);
        // The border switch is saved in the option attribute as border=false;.
        Assert.Contains("option=\"border=false;\"", xml);
        Assert.False(Open(xml).GetCanvas().borderOn);
        Menu(region, "Switch border on/off");
        Assert.True(Open(Save(region)).GetCanvas().borderOn);
    }

    [Fact]
    public void ResetAndResize()
    {
        Png("pic.png", 200, 100);
        ImageRegion region = Calculate("\"pic.png\"");
        // Resizing to 300x300 fits the 200x100 picture by width, 300/200 = 1.5, giving 300x150.
        region.Resize(new Size(300, 300), null);
        Assert.Equal(new Size(300, 150), region.GetCanvas().imageEs.Size);
        Menu(region, "Reset to original size");
        // Reset sets the region to the picture's original 200x100.
        Assert.Equal(new Size(200, 100), region.GetCanvas().Size);
    }

    [Fact]
    public void SaveWritesTheFileAndItsAttributes()
    {
        ImageRegion matrix = Calculate("[0,255]");
        Menu(matrix, "Image Rotation", "90\u00B0");
        var element = (XmlElement)new XmlDocument { InnerXml = Save(matrix) }.SelectSingleNode("//imagefile");
        byte[] data = Convert.FromBase64String(element.InnerText);
        // The base64 data holds the file's bytes first, whose count is the lenght attribute, then
        // imageEoLength more bytes.
        Assert.Equal(new FileInfo(matrix.GetCanvas().imageFilePath).Length, long.Parse(element.GetAttribute("lenght")));
        Assert.Equal(data.Length, int.Parse(element.GetAttribute("lenght")) + int.Parse(element.GetAttribute("imageEoLength")));
        // Besides the data, the element keeps the 600x250 size, the option string border=true; and
        // the rotation 90°.
        Assert.Equal("600 250 border=true; 90\u00B0", string.Join(" ", new[] { "width", "height", "option", "select_rotation" }.Select(element.GetAttribute)));

        ImageRegion gone = Insert();
        // A region with no file yet gives a single message starting with Cannot find file:.
        Assert.StartsWith("Cannot find file:", Answer("OK", () => Save(gone)).Single());
    }

    [Fact]
    public void OpenRestoresTheRegionAndRejectsCorruptData()
    {
        Png("pic.png", 20, 10);
        ImageRegion region = Calculate("\"pic.png\"");
        region.Resize(new Size(300, 200), null);
        string xml = Save(region);
        ImageRegion opened = Open(xml);
        // Opening writes the embedded bytes to a new path inside the working folder and restores
        // the 300x200 region size.
        Assert.NotEqual(region.GetCanvas().imageFilePath, opened.GetCanvas().imageFilePath);
        Assert.StartsWith(GlobalTools.workingFolder, opened.GetCanvas().imageFilePath);
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "pic.png")), File.ReadAllBytes(opened.GetCanvas().imageFilePath));
        Assert.Equal(new Size(300, 200), opened.GetCanvas().Size);

        // Without file data only the size comes back.
        Assert.Equal(new Size(320, 240), Open("<region><image width=\"320\" height=\"240\" /></region>").GetCanvas().Size);
        // A negative length, and a leading 9 that makes the length larger than the data, both end
        // in an XmlException.
        Assert.Throws<XmlException>(() => Open(xml.Replace("lenght=\"", "lenght=\"-")));
        Assert.Throws<XmlException>(() => Open(xml.Replace("lenght=\"", "lenght=\"9")));

        // A DXF gone by the time of saving: its shown picture still comes back.
        File.WriteAllText(Path.Combine(dir, "a.dxf"), "0\nEOF");
        Png("a.png", 20, 10);
        ImageRegion cad = Calculate("\"a.dxf\"");
        File.Delete(Path.Combine(dir, "a.dxf"));
        // Saving once the DXF is gone may show a dialog, answered with OK, yet still writes the
        // shown picture, which Open brings back at 20x10.
        Answer("OK", () => xml = Save(cad));
        Assert.Equal(new Size(20, 10), Open(xml).GetCanvas().imageEo.Size);
    }

    [Fact]
    public void CloneHasItsOwnFile()
    {
        Png("pic.png", 20, 10);
        ImageRegion region = Calculate("\"pic.png\"");
        var copy = (ImageRegion)region.Clone();
        // The clone gets a copy of the file under a new path, with equal bytes and equal Terms.
        Assert.NotEqual(region.GetCanvas().imageFilePath, copy.GetCanvas().imageFilePath);
        Assert.Equal(File.ReadAllBytes(region.GetCanvas().imageFilePath), File.ReadAllBytes(copy.GetCanvas().imageFilePath));
        Assert.Equal(region.Terms, copy.Terms);
        // Cloning a region that has no file yet creates no file for the copy.
        Assert.False(File.Exists(((ImageRegion)Insert().Clone()).GetCanvas().imageFilePath));
    }

    [Fact]
    public void DisposeRemovesTheWorkingFolder()
    {
        Insert();
        Assert.True(Directory.Exists(GlobalTools.workingFolder));
        plugin.Dispose();
        // Disposing the plug-in deletes the working folder that region files were put in.
        Assert.False(Directory.Exists(GlobalTools.workingFolder));
    }
}
