// A small replacement for GhostscriptSharp: GenerateOutput hands the work on to the
// ghostscript program (`gs`, from Debian's package ghostscript) with the same settings.
using System;
using System.Diagnostics;
using System.Drawing;
using GhostscriptSharp.Settings;

namespace GhostscriptSharp.Settings
{
    /// <summary>
    /// Only png16m is defined in this stub, while GhostscriptSharp's enum lists many output
    /// devices.
    /// </summary>
    public enum GhostscriptDevices { png16m }

    public class GhostscriptPages
    {
        public bool AllPages = true;
        public int Start = 1;
        public int End = 1;
    }

    public class GhostscriptPageSize
    {
        // The page size in points; empty: the document's own.
        public Size Manual = Size.Empty;
    }
}

namespace GhostscriptSharp
{
    public class GhostscriptSettings
    {
        public GhostscriptPages Page = new GhostscriptPages();
        public GhostscriptPageSize Size = new GhostscriptPageSize();
        public GhostscriptDevices Device = GhostscriptDevices.png16m;
        public System.Drawing.Size Resolution = new System.Drawing.Size(72, 72);
    }

    public static class GhostscriptWrapper
    {
        public static void GenerateOutput(string inputPath, string outputPath, GhostscriptSettings settings)
        {
            string args = "-q -dSAFER -dBATCH -dNOPAUSE -sDEVICE=" + settings.Device
                + " -r" + settings.Resolution.Width + "x" + settings.Resolution.Height;
            if (!settings.Page.AllPages)
                args += " -dFirstPage=" + settings.Page.Start + " -dLastPage=" + settings.Page.End;
            if (!settings.Size.Manual.IsEmpty)
                args += " -dDEVICEWIDTHPOINTS=" + settings.Size.Manual.Width + " -dDEVICEHEIGHTPOINTS="
                    + settings.Size.Manual.Height + " -dFIXEDMEDIA -dPDFFitPage";
            args += " -o \"" + outputPath + "\" \"" + inputPath + "\"";
            using (Process gs = Process.Start(new ProcessStartInfo("gs", args) { UseShellExecute = false, RedirectStandardError = true }))
            {
                string error = gs.StandardError.ReadToEnd();
                gs.WaitForExit();
                if (gs.ExitCode != 0)
                    throw new InvalidOperationException("Ghostscript failed: " + error);
            }
        }
    }
}
