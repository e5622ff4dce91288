/*
 * Maps a path on a drive created by `subst` to the real folder behind it. It asks Windows for the
 * drive letter's target through QueryDosDevice. A target starting with `\??\` is taken to be a
 * subst drive, and the rest of the path is joined onto it. For example, `Z:\data\f.edf` with
 * target `\??\C:\work` gives `C:\work\data\f.edf` and returns true.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BrimeZo
{
    public static class MappedResolver
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern uint QueryDosDevice(string lpDeviceName,
                                  StringBuilder lpTargetPath,
                                  int ucchMax);

        public static bool IsSubstedPath(string path, out string realPath)
        {
            StringBuilder sb = new StringBuilder(250);
            string drive = null;
            realPath = null;
            try
            {
                // GetPathRoot returns something like `C:\`. The backslash is stripped because
                // QueryDosDevice expects the bare device name `C:`.
                drive = System.IO.Path.GetPathRoot(path).Replace("\\", "");
            }
            catch (ArgumentException ex)
            {
                return false;
            }

            uint i = QueryDosDevice(drive, sb, 250);
            if (i == 0)
            {
                int err = Marshal.GetLastWin32Error();
                // When the query fails, the method returns false and realPath stays null.
                return false;
            }

            if (sb.ToString().StartsWith("\\??\\"))
            {
                string ss = sb.ToString().Remove(0, 4);
                //add trailing \ if not there
                ss += sb.ToString().EndsWith("\\") ? "" : "\\";
                realPath = Path.Combine(ss, path.Replace(Path.GetPathRoot(path), ""));
                return true;
            }
            else
            {
                // Only on the non-subst branch is realPath set to the input, unchanged.
                realPath = path;
                return false;
            }
        }
    }
}
