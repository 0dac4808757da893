// The game's start: a console in place of Unity's window (see the README). Typed commands come in on standard input,
// one a line; the game runs on for the time the player took to type it, then the command is carried out and the screen
// is printed on standard output. The game's log goes to standard error.
using System;

namespace LannoRex.GameHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            string data = null;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == "--data" && i + 1 < args.Length) data = args[++i];
                else
                {
                    Console.WriteLine("Usage: GameHost [--data FOLDER]   (FOLDER: the persistent data folder)\nCommands, one a line:\n" + Host.Commands);
                    return args[i] == "--help" ? 0 : 2;
                }
            }
            var host = new Host();
            host.Start(data);
            Console.Write(host.Screen());
            string line;
            var idle = System.Diagnostics.Stopwatch.StartNew();
            while (!host.Quit && (line = Console.ReadLine()) != null)
            {
                // The game has gone on while the player typed (up to a minute of it).
                host.Run(TimeSpan.FromSeconds(Math.Min(idle.Elapsed.TotalSeconds, 60)));
                Console.WriteLine("> " + line);
                string problem = host.Do(line);
                if (problem != null) Console.WriteLine(problem);
                else if (!host.Quit) Console.Write(host.Screen());
                idle.Restart();
            }
            host.Do("quit");
            return 0;
        }
    }
}
