/*
 * Registers the image region plugin with the host. Initialize fills in the dependency list, an
 * empty drag-and-drop list and an "Image" insert menu entry, and that entry or CreateNew produces
 * an ImageRegion. GetContextMenuItems builds a fresh context menu on each call, and its handlers
 * act on the clicked region's canvas: choosing a blank file type or rotation, importing or
 * exporting the image file, toggling the border, and restoring the original size. Dispose removes
 * the shared working folder when no more than one host process is running.
 */
using System;
using SMath.Manager;
using System.Windows.Forms;
using SMath.Control;

namespace ImageEdit
{
	public class Main : IPluginCustomRegion, IPlugin, IDisposable
	{
		private AssemblyInfo[] dependences;

		private MenuButton[] menuButtons;

		private DragAndDropFileType[] dragAndDropFileTypes;

		private static ButtonAction buttonMenu;

        private static ButtonAction actionFormat;

        private static ButtonAction actionRotation;

        private static ButtonAction actionExport;

        private static ButtonAction actionImport;

        private static ButtonAction actionScaleBack;

        private static ButtonAction actionSwitchBorder;


		public RegionBase CreateNew()
		{
			return new ImageRegion();
		}

		/// <summary>
		/// After Initialize this is an empty array, so no file types open as this region through
		/// drag and drop. Before Initialize it is null.
		/// </summary>
		public DragAndDropFileType[] DragAndDropFileTypes
		{
			get
			{
				return this.dragAndDropFileTypes;
			}
		}

		MenuButton[] SMath.Control.IPluginCustomRegion.GetContextMenuItems(MenuContext context)
		{
            MenuButton actionFormat = new MenuButton("Blank File Type");
            string[] types =  new string[] { "*.png", "*.svg", "*.psd", "*.pdf", "*.dxf", "*.dwg" };

            for(int i = 0; i < types.Length; i++)
{
                // The handler reads the clicked item's Data, set just below, instead of capturing
                // i. A for loop shares i across iterations, so a captured i would hold
                // types.Length by the time of a click.
                actionFormat.AppendChild(types[i], delegate(MenuButtonArgs args)
                {
                    (args.CurrentRegion as ImageRegion).GetCanvas().select_ext = (string)args.MenuButton.Data;
                });
                actionFormat.Children[i].Data = types[i];
            }

            MenuButton actionRotation = new MenuButton("Image Rotation");

            // select_rotation stores the label itself, e.g. "90°", and ToXml saves that text as
            // is.
            string[] rotations = new string[] { "0\u00B0", "90\u00B0", "180\u00B0", "270\u00B0" };
            for (int i = 0; i < rotations.Length; i++)
            {
                actionRotation.AppendChild(rotations[i], delegate(MenuButtonArgs args)
                {
                    (args.CurrentRegion as ImageRegion).GetCanvas().select_rotation = (string)args.MenuButton.Data;
                });
                actionRotation.Children[i].Data = rotations[i];
            }

            MenuButton actionExport = new MenuButton("Export...",
(SMath.Control.MenuButtonArgs args) =>
			{
				SaveFileDialog saveFileDialog = new SaveFileDialog();

                // Export copies the region's current image file unchanged. The filter offers svg
                // only for a .svg or .svgz path and png otherwise, but no conversion happens.
                string actualFileName = (args.CurrentRegion as ImageRegion).GetCanvas().imageFilePath;

                if (System.IO.Path.GetExtension(actualFileName).Equals(".svg") || System.IO.Path.GetExtension(actualFileName).Equals(".svgz"))
                {
                    saveFileDialog.Filter = "svg files (*.svg)|*.svg|All files (*.*)|*.*";
                }
                else
                {
                    saveFileDialog.Filter = "png files (*.png)|*.png|All files (*.*)|*.*";
                }
				saveFileDialog.FilterIndex = 1;
				saveFileDialog.RestoreDirectory = true;

                
                if (saveFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
				{
                    try
                    {
                        System.IO.File.Copy(actualFileName, saveFileDialog.FileName, true);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Error: Could not save file to disk. Original error: " + ex.Message);
                    }
				}
			});
			// The region keeps its base name and only takes the chosen file's extension, then the
			// chosen file is copied over that path. Example: picking D:\x\logo.svg while the path
			// is …\Temp\abcd.png gives …\Temp\abcd.svg.
			MenuButton actionImport = new MenuButton("Import...",
				(SMath.Control.MenuButtonArgs args) =>
				{
					OpenFileDialog openFileDialog = new OpenFileDialog();
					openFileDialog.InitialDirectory = "c:\\";
                    openFileDialog.Filter = "PNG files (*.png)|*.png|SVG files (*.svg)|*.svg|SVGZ files (*.svgz)|*.svgz|All files (*.*)|*.*";
					openFileDialog.FilterIndex = 1;
					openFileDialog.RestoreDirectory = true;

                    if (openFileDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
					{
                        try
                        {
                            if (System.IO.File.Exists(openFileDialog.FileName))
                            {
                                (args.CurrentRegion as ImageRegion).GetCanvas().imageFileName = System.IO.Path.ChangeExtension((args.CurrentRegion as ImageRegion).GetCanvas().imageFileName, System.IO.Path.GetExtension(openFileDialog.FileName));
                                (args.CurrentRegion as ImageRegion).GetCanvas().imageFilePath = System.IO.Path.ChangeExtension((args.CurrentRegion as ImageRegion).GetCanvas().imageFilePath, System.IO.Path.GetExtension(openFileDialog.FileName));
                                System.IO.File.Copy(openFileDialog.FileName, (args.CurrentRegion as ImageRegion).GetCanvas().imageFilePath, true);
                                (args.CurrentRegion as ImageRegion).GetCanvas().imageWasChanged = true;
                            }
                        }
                        catch (Exception ex)
                        {
                            MessageBox.Show("Error: Could not read file from disk. Original error: " + ex.Message);
                        }
					}
				});
			MenuButton actionScaleBack = new MenuButton("Reset to original size",
				(SMath.Control.MenuButtonArgs args) =>
					{
						(args.CurrentRegion as ImageRegion).PublicResize();
						
					});
			// Flips borderOn and records an undo step named "Border changed". OptionWriter stores
			// the flag on the next save.
			MenuButton actionSwitchBorder = new MenuButton("Switch border on/off",
				(SMath.Control.MenuButtonArgs args) =>
					{
                        if ((args.CurrentRegion as ImageRegion).GetCanvas().borderOn)
                        {
                            (args.CurrentRegion as ImageRegion).GetCanvas().borderOn = false;
                        }
                        else
                        {
                            (args.CurrentRegion as ImageRegion).GetCanvas().borderOn = true;
                        }
                        (args.CurrentRegion as ImageRegion).CreateHistoryStep("Border changed");
						
					});
            return new[] { actionImport, actionExport, actionFormat, actionRotation, actionSwitchBorder, actionScaleBack }; 
		}

        private string tagName = "image";

		public string TagName
		{
			get { return tagName; }
		}

		public MenuButton[] MenuItems
		{
			get
			{
				return this.menuButtons;
			}
		}

		/// <summary>
		/// Only Unicode text is reported as a clipboard format.
		/// </summary>
		public string[] SupportedClipboardFormats
		{
			get
			{
				return new string[]
				{
					DataFormats.UnicodeText
				};
			}
		}

		public AssemblyInfo[] Dependences
		{
			get
			{
				return this.dependences;
			}
		}
		private void InsertImageEditRegionHolder(MenuButtonArgs args)
		{
			args.CurrentRegion = new ImageRegion();
		}

		/// <summary>
		/// Must run before Dependences, DragAndDropFileTypes and MenuItems can return anything but
		/// null.
		/// </summary>
		public void Initialize()
		{
			this.dependences = new AssemblyInfo[]
			{
				new AssemblyInfo("SMath Studio", new Version(0, 95), new Guid("a37cba83-b69c-4c71-9992-55ff666763bd"))
			};
			this.dragAndDropFileTypes = new DragAndDropFileType[0];
			this.menuButtons = new MenuButton[]
			{
				new MenuButton("Image", delegate(MenuButtonArgs args)
				{
					args.CurrentRegion = new ImageRegion();
				})
				{
					Behavior = MenuButtonBehavior.RegionRelated
				}
			};
		}

        /// <summary>
        /// The working folder is shared by every running host instance, so it is deleted only when
        /// at most one process with that name exists. IOException, which includes a missing folder
        /// or a file in use, is ignored. Other exceptions are not caught.
        /// </summary>
        public void Dispose()
        {

            if (System.Diagnostics.Process.GetProcessesByName("SMathStudio_Desktop").Length <= 1)
            {
                try
                {
                    System.IO.Directory.Delete(GlobalTools.workingFolder, true);
                }
                catch (System.IO.IOException)
                {
                }
            }
        }
	}




}
