using System;
using System.IO;

// The host's part: starts the game with the plug-in, then reads commands, one a line, from a file or stdin.
static class Program
{
    static int Main(string[] args)
    {
        var game = new Example.Game(Console.Out);
        game.Start();
        TextReader input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
        string line;
        while ((line = input.ReadLine()) != null && game.Command(line.Trim())) { }
        return 0;
    }
}
