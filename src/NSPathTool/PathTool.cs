/*
 * Two path helpers: one turns backslashes into forward slashes, the other finds the running
 * executable's folder.
 */
using System;

namespace NSPathTool
{
    public class PathTool
    {
        public static string BackSlash2Slash (string src)
        {
            return src.Replace('\\', '/');
        }

        public static string GetCurProcessDir()
        {
            System.Diagnostics.Process currentProcess = System.Diagnostics.Process.GetCurrentProcess();
            string dir = currentProcess.MainModule.FileName;
            dir = System.IO.Path.GetDirectoryName(dir);
            // The result always ends in a backslash, so callers can append a file name directly.
            dir = dir + "\\";
            return dir;
        }
    }
}
