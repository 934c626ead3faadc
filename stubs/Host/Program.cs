// The host program's stand-in: reads typed commands (a file, or standard input) and plays them in one world.
using System;
using System.IO;

namespace RailHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string root = Path.GetFullPath(args.Length > 1 ? args[1] : "run");
            var world = World.Start(root);
            TextReader input = args.Length > 0 && args[0] != "-" ? new StreamReader(args[0]) : System.Console.In;
            for (string line; (line = input.ReadLine()) != null;)
            {
                if (line.Trim() == "quit") break;
                string said = world.Run(line);
                if (said.Length > 0) System.Console.WriteLine(said);
            }
            return 0;
        }
    }
}
