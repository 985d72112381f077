/*
 * Loads an image file from the working folder and shows it scaled to fit inside a document region.
 * LoadImage picks a decoder by extension: SVG/SVGZ through Svg, PSD through SimplePsd, the first
 * PDF page through iTextSharp and Ghostscript, or PNG directly, with DXF/DWG shown through a PNG
 * or PDF preview file. It stores the decoded, rotated bitmap in imageEo, then ScalImg fits it into
 * imageEs, which OnPaint draws. LoadImage does nothing unless imageWasChanged is set and the file
 * exists, so callers must set that flag before calling it.
 */
using System;
using System.IO;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using SMath.GFX;
using SMath.Control;
using SimplePsd;
using Svg;
using iTextSharp;
using iTextSharp.text.pdf;
using GhostscriptSharp.Settings;
using GhostscriptSharp;

namespace ImageEdit
{
    class ImageCanvas : RegionEvaluable 
    {
        /// <summary>
        /// Fitted copy of imageEo produced by ScalImg; OnPaint draws this, never imageEo.
        /// </summary>
        public System.Drawing.Image imageEs;
        /// <summary>
        /// Full-size decoded image after rotation; starts as a blank bitmap matching the default
        /// widht/height and keeps its last value if a decode fails.
        /// </summary>
        public System.Drawing.Image imageEo = new Bitmap(600, 250);
        /// <summary>
        /// Set by Init from the embedded resource and shared by reference with clones.
        /// </summary>
        public System.Drawing.Image imageInit;

        public bool SizeChanged = false;
        /// <summary>
        /// Source dimensions (SVG viewBox, PDF page size in points, PSD or PNG pixels), swapped by
        /// rotateImageEo on quarter turns so they match the rotated orientation.
        /// </summary>
        public int OLDwidht = 0, OLDheight = 0;
        /// <summary>
        /// Cleared at the start of LoadImage and set only once it gets past the early return.
        /// </summary>
        public bool stateOK = false;
        public bool isOld = false;

        /// <summary>
        /// Appended to imageFilePath when the path has no extension, as after Init.
        /// </summary>
        public string f_extension = "";

        /// <summary>
        /// Set when a DXF/DWG preview is found or the extension matches no decoder.
        /// </summary>
        public bool imageEoToXml = false;

        public string select_ext = "*.png";
        /// <summary>
        /// Only "90°", "180°" and "270°" rotate; any other value leaves the image as decoded.
        /// </summary>
        public string select_rotation = "0°";

        /// <summary>
        /// Concatenated directly with a file name in LoadImage, so it must end with a directory
        /// separator.
        /// </summary>
        public string currentDir = "NOT_INITIALIZED";

        public string imageFileName = "NOT_INITIALIZED";
        public string imageFilePath = "";

        public bool newRegion = true;
        public bool editAble = true;
        /// <summary>
        /// LoadImage returns early while this is false; Init clears it.
        /// </summary>
        public bool imageWasChanged = true;

        public bool borderOn = true;

        public string option = "";

        public int widht = 600;
        public int height = 250;

        public int percentBigger = 200;

        /// <summary>
        /// One decoder instance, reused for every PSD load.
        /// </summary>
        CPSD psd = new CPSD();
        public ImageCanvas()
        {
            // Size must be set before anything reads base.Size, such as ScalImg.
            this.Size = new Size(widht, height);
            Init();
        }

        /// <summary>
        /// Copy constructor: shares image object references and copies settings, but gives the
        /// clone its own file in the working folder so the two regions don't write the same file.
        /// </summary>
        public ImageCanvas(ImageCanvas region): base(region)
        {
            imageEo = region.imageEo;
            imageEs = region.imageEs;
            imageInit = region.imageInit;

            f_extension = Path.GetExtension(region.imageFilePath);

            imageEoToXml = region.imageEoToXml;

            select_rotation = region.select_rotation;
            // Falls back to the file name's extension when the path has none.
            if (f_extension == ""){f_extension = Path.GetExtension(region.imageFileName);}

            widht = region.widht;
            height = region.height;

            percentBigger = region.percentBigger;

            imageFileName = Path.GetRandomFileName();
            // Drops the 4-character extension of the random name and adds the source's, e.g.
            // "k3j2lqwe.x1y" becomes "k3j2lqwe.png".
            imageFileName = imageFileName.Substring(0, imageFileName.Length - 4) + f_extension;

            imageFilePath = Path.Combine(GlobalTools.workingFolder, imageFileName);

            newRegion = region.newRegion;
            editAble = region.editAble;
            imageWasChanged = region.imageWasChanged;
            borderOn = region.borderOn;
            stateOK = region.stateOK;
            isOld = region.isOld;
            option = region.option;

            // Overwrites any file at the new path; if the source file is missing the clone has no
            // file until one is written.
            if (File.Exists(region.imageFilePath)) { File.Copy(region.imageFilePath, imageFilePath, true); }

            Invalidate();
        }
        
        public override RegionBase Clone()
        {
            return new ImageCanvas(this);
        }
        
        /// <summary>
        /// Prepares a fresh region: ensures the working folder exists and picks a random file name
        /// without extension. f_extension is still empty during construction, so LoadImage adds the
        /// extension later.
        /// </summary>
        public void Init()
        {
            imageWasChanged = false;
            Directory.CreateDirectory(GlobalTools.workingFolder);
            imageFileName = Path.GetRandomFileName();
            imageFileName = imageFileName.Substring(0, imageFileName.Length - 4);

            imageFilePath = Path.Combine(GlobalTools.workingFolder, imageFileName) + f_extension;

            imageInit = new Bitmap(Image.Properties.Resources.init);
            option = "border=true;";
        }

        /// <summary>
        /// Fits img inside the region keeping its aspect ratio. For a 600x250 region, a 1200x400
        /// image gives k=0.5 and 600x200; a 400x400 image gives height 600 &gt; 250, so k=0.625 and
        /// 250x250. Sizes are truncated to int.
        /// </summary>
        public void ScalImg(System.Drawing.Image img)
        {
            double newWidth = base.Size.Width;
            double k = newWidth / img.Width;
            double newHeight = k * img.Height;
            if (newHeight > base.Size.Height)
            {
                newHeight = base.Size.Height;
                k = newHeight / img.Height;
                newWidth = k * img.Width;
            }

            System.Drawing.Image newImg= new Bitmap((int)newWidth, (int)newHeight);
            using (Graphics g = Graphics.FromImage(newImg))
            {
                g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                g.DrawImage(img, new Rectangle(0, 0, (int)newWidth, (int)newHeight));
            }

            imageEs = newImg;
        }

        /// <summary>
        /// Rotates imageEo in place; quarter turns also swap the stored source width and height.
        /// </summary>
        public void rotateImageEo(string degrees)
        {
            if (degrees == "90°"){imageEo.RotateFlip(RotateFlipType.Rotate90FlipNone); int buf = OLDwidht; OLDwidht = OLDheight; OLDheight = buf;} else
            if (degrees == "180°"){imageEo.RotateFlip(RotateFlipType.Rotate180FlipNone);} else
            if (degrees == "270°"){imageEo.RotateFlip(RotateFlipType.Rotate270FlipNone); int buf = OLDwidht; OLDwidht = OLDheight; OLDheight = buf;}
        }

        public void LoadImage()
        {
            stateOK = false;
            // Covers paths built by Init, which have no extension yet.
            if (Path.GetExtension(imageFilePath) == ""){imageFilePath += f_extension;}
            // Leaves stateOK false and imageEs unchanged.
            if (!File.Exists(imageFilePath) || !imageWasChanged) { return;}
            string imageFilePath_temp = imageFilePath;

            // DXF/DWG are shown through a preview: first a .png then a .pdf beside the file, then
            // the same names in currentDir. If none exists, ".NA" matches no decoder below, so the
            // final else branch runs.
            if (Path.GetExtension(imageFilePath) == ".dxf" || Path.GetExtension(imageFilePath) == ".dwg")
            {
                     if (File.Exists(Path.ChangeExtension(imageFilePath_temp, ".png")))
                        { 
                            imageFilePath_temp = Path.ChangeExtension(imageFilePath_temp, ".png"); 
                            imageEoToXml = true; 
                        } 
                    else
                        if (File.Exists(Path.ChangeExtension(imageFilePath_temp, ".pdf")))
                        { 
                            imageFilePath_temp = Path.ChangeExtension(imageFilePath_temp, ".pdf"); 
                            imageEoToXml = true; 
                        } 
                        else
                            if (File.Exists(currentDir + Path.GetFileNameWithoutExtension(imageFilePath_temp) + ".png"))
                            { 
                                imageFilePath_temp = currentDir + Path.GetFileNameWithoutExtension(imageFilePath_temp) + ".png"; 
                                imageEoToXml = true; 
                            } 
                            else
                                if (File.Exists(currentDir + Path.GetFileNameWithoutExtension(imageFilePath_temp) + ".pdf"))
                                { 
                                    imageFilePath_temp = currentDir + Path.GetFileNameWithoutExtension(imageFilePath_temp) + ".pdf"; 
                                    imageEoToXml = true; 
                                }
                                else
                                {
                                    imageFilePath_temp = Path.ChangeExtension(imageFilePath_temp, ".NA");
                                } 
                
            }

            if (Path.GetExtension(imageFilePath_temp) == ".svg" || Path.GetExtension(imageFilePath_temp) == ".svgz")
            {
                SvgDocument svg;
                try
                {
                    if (Path.GetExtension(imageFilePath_temp) == ".svgz")
                    {
                        // SVGZ is gzip-compressed SVG, so it is decompressed while opening.
                        using (Stream gz = new System.IO.Compression.GZipStream(File.OpenRead(imageFilePath_temp), System.IO.Compression.CompressionMode.Decompress))
                        {
                            svg = SvgDocument.Open<SvgDocument>(gz);
                        }
                    }
                    else
                    {
                        svg = SvgDocument.Open(imageFilePath_temp);
                    }

                    MemoryStream MS = new MemoryStream();
                    // For quarter turns it renders with width and height swapped, so the rotated
                    // result fills the region.
                    if (select_rotation == "90°" || select_rotation == "270°") { svg.Height = this.Size.Width; svg.Width = this.Size.Height; }
                    else { svg.Height = this.Size.Height; svg.Width = this.Size.Width; }
                    OLDheight = Convert.ToInt32(svg.OwnerDocument.ViewBox.Height);
                    OLDwidht = Convert.ToInt32(svg.OwnerDocument.ViewBox.Width);
                    // Renders to PNG in memory and reloads it as a Bitmap.
                    svg.Draw().Save(MS, ImageFormat.Png);
                    MS.Position = 0;
                    imageEo = new Bitmap(System.Drawing.Image.FromStream(MS));
                    rotateImageEo(select_rotation);
                    MS.Flush();
                    MS.Dispose();
                }
                catch { }
            }
            else
            {
                if (Path.GetExtension(imageFilePath_temp).Equals(".psd"))
                {
                    try
                    {
                        // Load returns 0 on success and a negative code for each failure kind.
                        int nResult = psd.Load(imageFilePath_temp);
                        // Only the success branch reads the compression, so every error message
                        // below reports "Unknown".
                        string strCompression = "Unknown";
                        if (nResult == 0)
                        {
                            int nCompression = psd.GetCompression();
                            switch (nCompression)
                            {
                                case 0: strCompression = "Raw data"; break;
                                case 1: strCompression = "RLE"; break;
                                case 2: strCompression = "ZIP without prediction"; break;
                                case 3: strCompression = "ZIP with prediction"; break;
                            }

                            OLDwidht = psd.GetWidth();
                            OLDheight = psd.GetHeight();

                            // Builds the image from a GDI bitmap handle supplied by the decoder.
                            imageEo = System.Drawing.Image.FromHbitmap(psd.GetHBitmap());
                            rotateImageEo(select_rotation);
                        }
                        else if (nResult == -1)
                        {
                            MessageBox.Show("PSD - Cannot open the File. Compression - " + strCompression);
                        }
                        else if (nResult == -2)
                        {
                            MessageBox.Show("PSD - Invalid (or unknown) File Header. Compression - " + strCompression);
                        }
                        else if (nResult == -3)
                        {
                            MessageBox.Show("PSD - Invalid (or unknown) ColourMode Data block. Compression - " + strCompression);
                        }
                        else if (nResult == -4)
                        {
                            MessageBox.Show("PSD - Invalid (or unknown) Image Resource block. Compression - " + strCompression);
                        }
                        else if (nResult == -5)
                        {
                            MessageBox.Show("PSD - Invalid (or unknown) Layer and Mask Information section. Compression - " + strCompression);
                        }
                        else if (nResult == -6)
                        {
                            MessageBox.Show("PSD - Invalid (or unknown) Image Data block. Compression - " + strCompression);
                        }
                    }
                    catch { }
                }
                else
                {
                    if (Path.GetExtension(imageFilePath_temp).Equals(".pdf"))
                    {
                        try
                        {
                            using (PdfReader doc = new PdfReader(imageFilePath_temp))
                            {
                                // Page 1 size in points, also passed to Ghostscript as the output
                                // size.
                                OLDwidht = Convert.ToInt32(doc.GetPageSize(1).Width);
                                OLDheight = Convert.ToInt32(doc.GetPageSize(1).Height);
                            }

                            GhostscriptSharp.GhostscriptSettings settings = new GhostscriptSharp.GhostscriptSettings();
                            settings.Page.AllPages = false;
                            settings.Page.Start = 1;
                            settings.Page.End = 1;
                            settings.Size.Manual = new Size(OLDwidht, OLDheight);
                            settings.Device = GhostscriptSharp.Settings.GhostscriptDevices.png16m;
                            settings.Resolution = new Size(108, 108); 
                            // Ghostscript renders page 1 only, to a temporary PNG named by
                            // appending ".png" to the PDF path; it is read and then deleted.
                            GhostscriptSharp.GhostscriptWrapper.GenerateOutput(imageFilePath_temp, imageFilePath_temp + ".png", settings);
                            using (Stream bmpStream = System.IO.File.Open(imageFilePath_temp + ".png", System.IO.FileMode.Open))
                            {
                                // Copying into a new Bitmap separates the image from the stream,
                                // so the file can be closed and deleted.
                                imageEo = new Bitmap(System.Drawing.Image.FromStream(bmpStream));
                                rotateImageEo(select_rotation);
                            }

                            System.IO.File.Delete(imageFilePath_temp + ".png");
                        }
                        catch { }
                    }
                    else
                    {
                        if (Path.GetExtension(imageFilePath_temp).Equals(".png"))
                        {
                            try
                            {
                                using (var bmpTemp = new FileStream(imageFilePath_temp, FileMode.Open, FileAccess.Read))
                                {
                                    imageEo = new Bitmap(System.Drawing.Image.FromStream(bmpTemp));
                                    rotateImageEo(select_rotation);
                                };

                                // Read after rotation, so these already match the rotated
                                // orientation without a swap.
                                OLDheight = imageEo.Height;
                                OLDwidht = imageEo.Width;

                                SizeChanged = true;
                            }
                            catch { }
                        }
                        else
                        {
                            // No decoder applies; imageEo keeps its previous content.
                            imageEoToXml = true;
                        }
                    }
                }
            }

            // Deletes the preview file that was used, whether it was beside the drawing or in
            // currentDir.
            if (Path.GetExtension(imageFilePath) == ".dxf" || Path.GetExtension(imageFilePath) == ".dwg")
            {
                if (File.Exists(imageFilePath_temp)) { File.Delete(imageFilePath_temp); }
            }

            // Set even when a decoder failed silently, so ScalImg then scales the previous or
            // blank imageEo.
            stateOK = true;
            ScalImg(imageEo);
        }

        /// <summary>
        /// Draws imageEs when loading succeeded or a previous image exists. With neither, it forces
        /// a border and draws usage instructions on a white background.
        /// </summary>
        public override void OnPaint(PaintEventArgs e)
        {
            if (borderOn) { Border = true; } else { Border = false; }
            base.OnPaint(e);
            if (stateOK)
            {
                e.Graphics.DrawImage(imageEs, e.ClipRectangle.Location);
            }
            else { 
                if (imageEs != null){
                    e.Graphics.DrawImage(imageEs, e.ClipRectangle.Location);
                }
                else{
                    Border = true;
                    StringFormat sf = new StringFormat();
                    sf.Alignment = StringAlignment.Center;
                    e.Graphics.Clear(Color.White);
                    e.Graphics.DrawString("\n\rRight mouse button - select file type - doubleclick to create/edit or\n\r" +
                    "\n\rRight mouse button> Import or\n\r" +
                    "\n\rSpecify Matrix or\n\r" +
                    "\n\rSpecify file name",
                    new Font("Tahoma", 12), Brushes.Black,
                    e.ClipRectangle, sf);
                }
            }
        }

        /// <summary>
        /// The region takes no part in evaluation.
        /// </summary>
        public override void OnEvaluation(SMath.Math.Store store)
        {
            return;
        }
    }
}
