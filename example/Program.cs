// The start: runs the mods under the stand-in host and reads the player's commands, one a line, from
// standard input (so a command file can be piped in).
using System;

namespace Example
{
    public static class Program
    {
        public static void Main()
        {
            var host = new Host(Console.Out);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                if (line.Trim().Length == 0 || line.TrimStart().StartsWith("#")) continue;
                Console.WriteLine("> " + line.Trim());
                var said = host.Run(line);
                if (said != null) Console.WriteLine(said);
                if (line.Trim() == "quit") return;
            }
            host.Dispose();
        }
    }
}
