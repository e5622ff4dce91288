/*
 * Static logger shared through static fields. Init opens the log file once into sw. After that, l,
 * w and e each build a timestamped header with the prefix "[- ", "[W " or "[! ", print it to the
 * console in cyan, yellow or red, print the message in gray, then append the same line to the file
 * and flush. Setting disabled turns every method into a no-op. Unless disabled is set, Init must
 * run before any write, because the write methods use sw directly.
 */
using System;

namespace TalraZo
{
    public static class Log
    {
        public static System.IO.StreamWriter sw;
        public static string logfilename = "";
        public static bool disabled = false;

        /// <summary>
        /// Returns true without opening a file when logging is disabled. Returns false only when
        /// the StreamWriter constructor throws.
        /// </summary>
        public static bool Init(string filename)
        {
            if (Log.disabled)
            {
                System.Console.WriteLine("Logging disabled via config file.");
                return true;
            }
            logfilename = filename;
            try {
                // The second argument, true, appends to an existing file instead of overwriting
                // it.
                sw = new System.IO.StreamWriter(filename, true);
            }
            catch (Exception e)
            {
                return false;
            }
            return true;
        }

        public static void divider()
        {
            if (Log.disabled)
                return;
            sw.WriteLine("-----------------------------------------------------");
            // Flushing after every write keeps the file current even if the process ends abruptly.
            sw.Flush();
        }

        public static void l(string s = "")
        {
            if (Log.disabled)
                return;
            // Two-digit year and 24-hour time, so each line starts with a header of fixed width.
            string hdr = "[- " + DateTime.Now.ToString("yy-MM-dd HH:mm:ss") + "] ";
            Console.ForegroundColor = ConsoleColor.Cyan;
            Console.Write(hdr);
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine(s);

            sw.Write(hdr + s + System.Environment.NewLine);
            sw.Flush();
        }

        public static void w(string s = "", ConsoleColor cc = ConsoleColor.Red)
        {
            if (Log.disabled)
                return;
            string hdr = "[W " + DateTime.Now.ToString("yy-MM-dd HH:mm:ss") + "] ";
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.Write(hdr);
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine(s);

            sw.Write(hdr + s + System.Environment.NewLine);
            sw.Flush();
        }

        public static void e(string s = "", ConsoleColor cc = ConsoleColor.Red)
        {
            if (Log.disabled)
                return;
            string hdr = "[! " + DateTime.Now.ToString("yy-MM-dd HH:mm:ss") + "] ";
            Console.ForegroundColor = ConsoleColor.Red;
            Console.Write(hdr);
            Console.ForegroundColor = ConsoleColor.Gray;
            Console.WriteLine(s);

            sw.Write(hdr + s + System.Environment.NewLine);
            sw.Flush();
        }
    }
}
