// Stand-in for the companion desktop application QuadatoPDF.exe, which is not part of this
// project: a console program that prints the arguments it was started with and appends them as
// one line to QuadatoPDF.calls.txt beside itself, so a run can be checked afterwards.
using System;
using System.IO;

namespace QuadatoPDF
{
    internal static class Program
    {
        private static int Main(string[] args)
        {
            // An argument with a space is written quoted, as it was passed.
            string[] shown = Array.ConvertAll(args, a => a.IndexOf(' ') >= 0 ? "\"" + a + "\"" : a);
            string line = string.Join(" ", shown);
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "QuadatoPDF.calls.txt"),
                line + Environment.NewLine);
            return 0;
        }
    }
}
