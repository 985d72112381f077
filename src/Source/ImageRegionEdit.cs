/*
 * On double-click in an editable canvas, creates the image file on first use for a new region (PNG
 * from the initial image, blank SVG sized to the canvas, or an empty file), then opens it in the
 * system's default program and marks the image as changed.
 */
using System;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using SMath.Control;
using Svg;

namespace ImageEdit
{
	internal partial class ImageRegion : RegionHolder<ImageCanvas>
	{
		public ImageRegion()
		{
		}

		public ImageRegion(ImageRegion region) : base(region)
		{
		}

		public override RegionBase Clone()
		{
			return new ImageRegion(this);
		}

		public override void OnMouseDoubleClick(MouseEventArgs e)
		{
			if (!this.canv.editAble)
			{
				return;
			}
			if (this.canv.newRegion && !File.Exists(this.canv.imageFilePath))
			{
				// Dropping the first character turns a value such as "*.png" into ".png", which is
				// then appended to both the name and the path.
				string extension = this.canv.select_ext.Substring(1);
				this.canv.imageFileName += extension;
				this.canv.imageFilePath += extension;
				if (extension == ".png")
				{
					this.canv.imageInit.Save(this.canv.imageFilePath, ImageFormat.Png);
				}
				else if (extension == ".svg")
				{
					SvgDocument svg = new SvgDocument();
					svg.Width = this.canv.Size.Width;
					svg.Height = this.canv.Size.Height;
					svg.ViewBox = new SvgViewBox(0, 0, this.canv.Size.Width, this.canv.Size.Height);
					svg.Write(this.canv.imageFilePath);
				}
				else
				{
					// Any other extension gets an empty file, so the open call below has something
					// to launch.
					File.Create(this.canv.imageFilePath).Close();
				}
				// Cleared so later double-clicks reopen the existing file instead of recreating
				// it.
				this.canv.newRegion = false;
			}
			try
			{
				Process.Start(this.canv.imageFilePath);
			}
			catch (System.ComponentModel.Win32Exception)
			{
				// Mono opens no document by itself: hand it to the desktop's opener.
				Process.Start("xdg-open", "\"" + this.canv.imageFilePath + "\"");
			}
			// Set once the file has been handed to the external program, whether or not it is
			// actually edited.
			this.canv.imageWasChanged = true;
		}
	}
}
