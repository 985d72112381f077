/*
 * Saves and restores an image region in the worksheet XML, evaluates its expression to choose or
 * generate the picture, and handles resizing. ToXml embeds the image file's bytes and, when
 * flagged, a PNG of imageEo as two base64 payloads inside one "imagefile" element, with their
 * lengths as attributes. FromXml decodes them as one buffer, splits it at the first length and
 * writes the image part to a file under GlobalTools.workingFolder. OnEvaluation turns a numeric
 * result into a file path and a matrix result into a grayscale bitmap. All paths share state
 * through the canvas fields and end by calling LoadImage so the picture is refreshed.
 */
using System;
using System.Drawing;
using System.IO;
using System.Xml;
using SMath.Control;
using SMath.Manager;
using SMath.Math;
using SMath.Math.Numeric;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using GhostscriptSharp;
using Svg;
using Svg.Transforms;

namespace ImageEdit
{
	internal partial class ImageRegion : RegionHolder<ImageCanvas>
	{

        
        /// <summary>
        /// For new-format regions the whole current image file is read into memory and written with
        /// its lengths. For regions flagged isOld, only width and height are written as attributes
        /// of the element that is already open. The base class writes its part afterwards in both
        /// cases.
        /// </summary>
        public override void ToXml(XmlTextWriter writer, FileParsingContext parsingContext)
		{
			if (!this.canv.isOld)
			{
				byte[] write;
				int imageLength = 0;
				byte[] imageEoWrite;
				int imageEoLength;
				// If the file is missing, a one-byte placeholder is kept but imageLength stays 0,
				// so no image bytes are written and FromXml later reads a length of 0.
				if (File.Exists(this.canv.imageFilePath))
				{
					FileInfo f = new FileInfo(this.canv.imageFilePath);
					using (FileStream fs = new FileStream(this.canv.imageFilePath, FileMode.Open, FileAccess.Read))
					{
						BinaryReader br = new BinaryReader(fs);
						write = br.ReadBytes((Int32)f.Length);
						imageLength = write.Length;
					}
				}
				else
				{
					MessageBox.Show("Cannot find file:\n\r" + this.canv.imageFilePath + "\n\rNo picture saved.");
					write = new byte[1];
				}
				// When imageEoToXml is set, the in-memory bitmap is stored as well, always
				// re-encoded as PNG whatever the image file's own format is.
				if (this.canv.imageEoToXml)
				{
					using (MemoryStream imageMS = new MemoryStream())
					{
						this.canv.imageEo.Save(imageMS, System.Drawing.Imaging.ImageFormat.Png);
						imageEoWrite = imageMS.ToArray();
						imageEoLength = imageEoWrite.Length;
					}
				}
				else
				{
					imageEoWrite = new byte[1];
					imageEoLength = 0;
				}
				// These attribute names, including "lenght", are the keys FromXml looks up, so
				// both sides must stay in step.
				writer.WriteStartElement("imagefile");
				writer.WriteAttributeString("filename", this.canv.imageFileName);
				writer.WriteAttributeString("lenght", Convert.ToString(imageLength));
				writer.WriteAttributeString("width", this.canv.Size.Width.ToString());
				writer.WriteAttributeString("height", this.canv.Size.Height.ToString());
				writer.WriteAttributeString("option", this.OptionWriter());
				writer.WriteAttributeString("imageEoLength", Convert.ToString(imageEoLength));
				writer.WriteAttributeString("select_rotation", canv.select_rotation);
				// The two payloads are written back to back in the element's content. FromXml
				// decodes them as one byte stream and splits it using the two length attributes.
				writer.WriteBase64(write, 0, imageLength);
				writer.WriteBase64(imageEoWrite, 0, imageEoLength);
				writer.WriteEndElement();
			}
			else
			{
				writer.WriteAttributeString("width", this.canv.Size.Width.ToString());
				writer.WriteAttributeString("height", this.canv.Size.Height.ToString());
			}
			base.ToXml(writer, parsingContext);
		}



		/// <summary>
		/// Encodes the options as semicolon-terminated key=value entries, at present only the
		/// border flag, giving "border=true;" or "border=false;", which OptionInterpreter parses
		/// back.
		/// </summary>
		public string OptionWriter()
		{
			string optionString = "";
			if (this.canv.borderOn == true)
			{
				optionString = "border=true;";
			}
			else
			{
				optionString = "border=false;";
			}
			return optionString;
		}

		/// <summary>
		/// A missing width attribute on the current element marks the new format, whose data sits
		/// in a nested "imagefile" element. When width is present, the region uses the old layout
		/// (isOld) and only its size is read. In both cases the size is applied, the image is
		/// loaded and the base state is read, then the region is repainted and queued for
		/// evaluation.
		/// </summary>
		public override void FromXml(XmlTextReader reader, FileParsingContext parsingContext)
		{
			this.canv.imageWasChanged = true;
			if (reader.GetAttribute("width") == null)
			{
				byte[] b = new byte[1];
				int imageLength = 0;
				int imageEoLength = 0;
				// Moves the reader forward until it stands on the "imagefile" element so that its
				// attributes can be read.
				while ("imagefile" != reader.Name)
				{
					reader.Read();
				}
				// GetRandomFileName gives a name such as "abcdefgh.xyz". Dropping the last four
				// characters removes ".xyz", and the stored file's extension is then appended,
				// e.g. "abcdefgh" + ".png".
				this.canv.imageFileName = Path.GetRandomFileName();
				this.canv.imageFileName = this.canv.imageFileName.Substring(0, this.canv.imageFileName.Length - 4);
				this.canv.imageFileName = this.canv.imageFileName + Path.GetExtension(reader.GetAttribute("filename"));
				imageLength = Convert.ToInt32(reader.GetAttribute("lenght"));
				this.canv.widht = Convert.ToInt32(reader.GetAttribute("width"));
				this.canv.height = Convert.ToInt32(reader.GetAttribute("height"));
				this.canv.option = reader.GetAttribute("option");
				imageEoLength = Convert.ToInt32(reader.GetAttribute("imageEoLength"));
				// Negative lengths and sums above int.MaxValue are rejected, so total below cannot
				// overflow. Example: 2,000,000,000 and 200,000,000 fail because 2,000,000,000 >
				// 2,147,483,647 − 200,000,000.
				if (imageLength < 0 || imageEoLength < 0 || imageLength > int.MaxValue - imageEoLength)
				{
					throw new XmlException("Invalid image length in worksheet.");
				}
				this.canv.select_rotation = reader.GetAttribute("select_rotation");

				this.OptionInterpreter(this.canv.option);
				if (imageLength + imageEoLength > 0)
				{
					int total = imageLength + imageEoLength;
					using (MemoryStream data = new MemoryStream())
					{
						// Decodes in 4096-byte chunks while the reader is still on the imagefile
						// element. Bytes beyond total are dropped through keep. Example: with
						// total 5000, the first read keeps 4096 and the second keeps 904.
						byte[] buffer = new byte[4096];
						do
						{
							int read;
							while ((read = reader.ReadBase64(buffer, 0, buffer.Length)) > 0)
							{
								int keep = (int)Math.Min(read, total - data.Length);
								data.Write(buffer, 0, keep);
							}
						} while (reader.Name == "imagefile");
						// Fewer bytes than the attributes declare means the payload was cut short,
						// so loading stops with an XmlException.
						if (data.Length < total)
						{
							throw new XmlException("Image data in worksheet is shorter than declared.");
						}
						b = data.ToArray();
					}
					// Only the first imageLength bytes belong to the image file. The rest of the
					// buffer is the PNG of imageEo.
					this.canv.imageFilePath = Path.Combine(GlobalTools.workingFolder, this.canv.imageFileName) + this.canv.f_extension;
					using (var imf = new BinaryWriter(File.Open(this.canv.imageFilePath, FileMode.Create)))
					{
						imf.Write(b, 0, imageLength);
					}
				}
				// The imageEoLength bytes starting at offset imageLength are decoded into a new
				// Bitmap. imageEoToXml is set so that ToXml stores the bitmap again on the next
				// save.
				if (imageEoLength > 0 && b.Length >= imageLength + imageEoLength)
				{
					using (var ms = new MemoryStream(b, imageLength, imageEoLength))
					{
						ms.Write(b, imageLength, imageEoLength);
						ms.Position = 0;
						this.canv.imageEo = new Bitmap(System.Drawing.Image.FromStream(ms, true));
						this.canv.imageEoToXml = true;
					}
				}
			}
			else
			{
				this.canv.isOld = true;
				this.canv.widht = Convert.ToInt32(reader.GetAttribute("width"));
				this.canv.height = Convert.ToInt32(reader.GetAttribute("height"));
			}
			this.canv.Size = new Size(this.canv.widht, this.canv.height);
			this.canv.LoadImage();
			base.FromXml(reader, parsingContext);
			PrePainter();
			this.Invalidate();
			RequestForEvaluation();
		}

		/// <summary>
		/// Only the first semicolon-terminated entry is collected, because contains has one slot
		/// and the loop stops once it is filled. "border=true;" sets borderOn to true, while
		/// "border=true" without a semicolon, or an empty string, leaves borderOn unchanged.
		/// </summary>
		public void OptionInterpreter(string optionString)
		{
			String[] contains = new String[1];
			contains[0] = "";
			int iterator = 0;
			int section = 0;
			int i = 0;
			for (; i < optionString.Length && iterator < contains.Length; i++)
			{
				if (optionString[i] == ';')
				{
					contains[iterator] = optionString.Substring(section, i - section);
					iterator++;
					section = i + 1;
				}
			}
			if (i > 0 && contains[0] == "border=true")
			{
				this.canv.borderOn = true;
				return;
			}
			if (i > 0 && contains[0] == "border=false")
			{
				this.canv.borderOn = false;
				return;
			}
		}

        /// <summary>
        /// currentDir becomes the worksheet's folder plus a backslash. Any exception while building
        /// it is ignored so that evaluation still goes ahead.
        /// </summary>
        public override void OnEvaluation(Store store)
        {
            try
            {
                this.canv.currentDir = Path.GetDirectoryName(store.FileName) + "\\";
            }
            catch
            {
            }
            // Any exception in evaluation or file handling lands in the catch below, which makes
            // the canvas editable again. The image is reloaded afterwards in every case.
            try
            {
                Term[] terms = Decision.Preprocessing(this.Terms, ref store);

                BaseEntry unit = Expression.Calculate(terms, store).obj;
                // For a TDouble result, the text of the preprocessed terms, with its quotes
                // stripped, is taken as the file path.
                if (unit is TDouble)
                {
                    // get the argument of the function region
                    string filename = Converter.ToString(terms);

                    // absolute path of the finle file
                    string filepath;

                    // if the path of the file is not absolute, interpret it relative to the file
                    // of the worksheet
                    if (string.IsNullOrEmpty(Path.GetDirectoryName(filename.Replace("\"", ""))))
                    {
                        // Example: "pic.png" has no directory part, so with the worksheet at
                        // C:\work\sheet.sm it resolves to C:\work\pic.png.
                        filepath = Path.Combine(Path.GetDirectoryName(store.FileName), filename.Replace("\"", ""));
                    }
                    else // if the path of the file is absolute than simply store it
                    {
                        filepath = Path.GetFullPath(filename.Replace("\"", ""));
                    }

                    // store the directory of the filepath
                    string directory = Path.GetDirectoryName(filepath);

                    // store the pure name of the file
                    string purename = Path.GetFileName(filepath);


                    // If the folder does not exist, nothing is changed here apart from the reload
                    // at the end.
                    if (Directory.Exists(directory))
                    {
                        if (File.Exists(filepath))
                        {
                            // in this case store filepath and purename as they are
                            this.canv.imageFilePath = filepath;
                            this.canv.imageFileName = purename;
                        }
                        else
                        {
                            if (File.Exists(Path.Combine(directory, this.canv.imageFileName)))
                            {
                                this.canv.imageFilePath = Path.Combine(directory, this.canv.imageFileName) + this.canv.f_extension;
                            }
                            else
                            {

                                string defaultname = purename;
                                if (defaultname == "")
                                {
                                    defaultname = Path.GetRandomFileName();
                                    defaultname = Path.ChangeExtension(defaultname, ".png");
                                }

                                string newFileName = Path.Combine(directory, defaultname);


                                string msgtext = "Create new file at:" + "\n\r" + newFileName;
                                // The dialog defaults to Cancel. On OK, the current image file is
                                // copied to the new location, overwriting any file there, and the
                                // canvas is pointed at that location even if the copy failed.
                                if (MessageBox.Show(msgtext, Application.ProductName, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.OK)
                                {
                                    try
                                    {
                                        File.Copy(this.canv.imageFilePath, newFileName, true);
                                    }
                                    catch (Exception exc)
                                    {
                                        MessageBox.Show("Error: Could not save file to disk. Original error: " + exc.Message + "\n\rMaybe no permissions");
                                    }
                                    // change imageFilepath ans imageFilename to point to the new file:
                                    this.canv.imageFilePath = newFileName;
                                    this.canv.imageFileName = Path.GetFileName(defaultname);
                                }
                            }
                        }
                        // Once the folder exists, the region is locked against editing and marked
                        // changed, whichever branch was taken above.
                        this.canv.editAble = false;
                        this.canv.imageWasChanged = true;
                    }
                }
                else if (unit is TMatrix)
                {

                    // Each matrix element becomes one pixel: the rows set the height and the
                    // columns set the width.
                    TMatrix matrix = (TMatrix)unit;
                    int rows = matrix.unit.GetLength(0);
                    int columns = matrix.unit.GetLength(1);
                    if (this.canv.imageEo != null)
                    {
                        this.canv.imageEo.Dispose();
                    }
                    this.canv.imageEo = new Bitmap(columns, rows, System.Drawing.Imaging.PixelFormat.Format24bppRgb);
                    Bitmap bitmap = (Bitmap)this.canv.imageEo;
                    Rectangle rect = new Rectangle(0, 0, columns, rows);


                    System.Drawing.Imaging.BitmapData matrixData = bitmap.LockBits(rect, System.Drawing.Imaging.ImageLockMode.ReadWrite, bitmap.PixelFormat);

                    IntPtr ptr = matrixData.Scan0;
                    // Stride can be padded beyond columns × 3, so the buffer covers whole rows and
                    // each row starts at Stride × row. Example: 5 columns × 3 bytes need 15 bytes,
                    // but the stride is 16.
                    int bytes = Math.Abs(matrixData.Stride) * bitmap.Height;
                    byte[] rgb = new byte[bytes];

                    System.Runtime.InteropServices.Marshal.Copy(ptr, rgb, 0, bytes);
                    int pixelsize = (System.Drawing.Image.GetPixelFormatSize(matrixData.PixelFormat) / 8);
                    for (int row = 0; row < rows; row++)
                    {
                        int rowOffset = matrixData.Stride * row;
                        for (int column = 0; column < columns; column++)
                        {
                            // The same byte goes into all three channels, which gives gray. The
                            // cast drops any fractional part.
                            byte val = (byte)(matrix.unit[row, column].obj.ToDouble());
                            int pos = rowOffset + column * pixelsize;
                            rgb[pos++] = val;
                            rgb[pos++] = val;
                            rgb[pos] = val;
                        }
                    }
                    System.Runtime.InteropServices.Marshal.Copy(rgb, 0, ptr, bytes);
                    bitmap.UnlockBits(matrixData);
                    // The generated bitmap is saved over the current imageFilePath before the
                    // canvas reloads.
                    this.canv.imageEo.Save(this.canv.imageFilePath);
                    this.canv.editAble = false;
                    this.canv.imageWasChanged = true;
                }
                else
                {
                    // Any other result type leaves the region editable.
                    this.canv.editAble = true;
                }
            }
            catch
            {
                this.canv.editAble = true;
            }
            this.canv.LoadImage();
            this.Invalidate();
            base.OnEvaluation(store);
        }

		/// <summary>
		/// Restores the size kept in OLDwidht and OLDheight, then redraws. The "Reset to original
		/// size" menu item calls this.
		/// </summary>
		public void PublicResize()
		{
			this.canv.widht = this.canv.OLDwidht; 
			this.canv.height = this.canv.OLDheight;
			this.canv.Size = new Size(this.canv.OLDwidht, this.canv.OLDheight);
			this.PrePainter();
			this.Invalidate();
		}

		/// <summary>
		/// Rescales imageEo to the new size before the base handler runs.
		/// </summary>
		protected override void OnSizeChanged(MouseEventArgs e)
		{
			this.canv.ScalImg(this.canv.imageEo);
			base.OnSizeChanged(e);
		}
	}
}
