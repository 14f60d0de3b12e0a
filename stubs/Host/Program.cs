// Stand-in for the game's executable: runs the plug-in on the demo save from a console.
//   Host                      runs the default steps
//   Host FILE                 runs the steps in FILE, one a line
//   Host "STEP; STEP" ...     runs the steps given (; between steps, or one step per argument)
using System;
using System.IO;

namespace Host
{
    public static class Program
    {
        public const string DefaultSteps = "scene Flight; map on; wait 3; show";

        public static int Main(string[] args)
        {
            try
            {
                using (Session s = new Session(FindRepo()))
                {
                    if (args.Length == 1 && File.Exists(args[0])) s.RunFile(args[0]);
                    else
                    {
                        string text = args.Length > 0 ? string.Join(";", args) : DefaultSteps;
                        foreach (string step in text.Split(';')) s.Run(step);
                    }
                }
                return 0;
            }
            catch (Exception e)
            {
                Console.Out.Flush();
                Console.Error.WriteLine("error: " + e.Message);
                return 1;
            }
        }

        // The checkout holding this host: up from the current folder, else from the program's.
        public static string FindRepo()
        {
            foreach (string start in new[] { Directory.GetCurrentDirectory(), AppContext.BaseDirectory })
            {
                for (DirectoryInfo d = new DirectoryInfo(start); d != null; d = d.Parent)
                    if (File.Exists(Path.Combine(d.FullName, "RealShipIcons.sln"))
                        && Directory.Exists(Path.Combine(d.FullName, "stubs", "demo")))
                        return d.FullName;
            }
            throw new DirectoryNotFoundException("No checkout (RealShipIcons.sln with stubs/demo) above " + Directory.GetCurrentDirectory());
        }
    }
}
