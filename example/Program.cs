// Starts the game's part: input lines from the file named as the first argument, or from standard
// input; a second argument names the load mode (NewGame unless told, e.g. LoadGame or NewMap).
using System;
using System.IO;
using ICities;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            LoadMode mode = args.Length > 1 ? Enum.Parse<LoadMode>(args[1]) : LoadMode.NewGame;
            using (TextReader input = args.Length > 0 && args[0] != "-" ? new StreamReader(args[0]) : Console.In)
                new Host(Console.Out).Run(input, mode);
        }
    }
}
