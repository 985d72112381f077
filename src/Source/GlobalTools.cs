/*
 * Keeps the shared temporary folder under the host's settings directory where image files are
 * kept, and offers helpers that write and read a text file by name inside that folder.
 */
using System;
using System.IO;
using SMath.Manager;

namespace ImageEdit
{
    public static class GlobalTools
    {
        public static string workingFolder = GlobalParams.SettingsDirectory + "extensions\\plugins\\63ddaef8-9a56-4ff6-938e-d590b638bf99\\Temp";

        public static void WriteFile(string data, string name)
        {
            StreamWriter sw = new StreamWriter(Path.Combine(workingFolder, name));
            sw.Write(data);
            sw.Close();
        }

        public static string ReadFile(string name)
        {
            try
            {
                using (StreamReader sr = new StreamReader(Path.Combine(GlobalTools.workingFolder, name)))
                {
                    return sr.ReadToEnd();
                }
            }
            catch (Exception )
            {
                // Any failure, such as a missing file, comes back as null instead of an exception,
                // so callers have to check for null.
                return null;
            }
        }
    }
}
