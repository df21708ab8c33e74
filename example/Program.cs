using System;
using System.IO;

// The host's part: reads commands, one a line, from a file or stdin.
static class Program
{
    static int Main(string[] args)
    {
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            if (line == "quit") break;
            Console.WriteLine("  (not yet joined: " + line.Split(' ')[0] + ")");
        }
        return 0;
    }
}
