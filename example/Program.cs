// Starts the game's part: input lines from the file named as the argument, or from standard input.
using System;
using System.IO;

namespace Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using (TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In)
                new Host(Console.Out).Run(input);
        }
    }
}
