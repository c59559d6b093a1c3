using System;

namespace Example
{
    /// <summary>
    /// dotnet run --project example -- [--port N | --join N] [--mods]
    /// Plays the game's part around the plug-in: one game action a line from standard input.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            int port = 7777;
            bool join = false, mods = false;
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--port": port = int.Parse(args[++i]); break;
                    case "--join": port = int.Parse(args[++i]); join = true; break;
                    case "--mods": mods = true; break;
                    default: Console.Error.WriteLine("usage: example [--port N | --join N] [--mods]"); return 2;
                }
            }
            var game = new Game(port, join, mods);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string answer = game.Do(line);
                if (answer.Length > 0) Console.WriteLine(answer);
                if (game.Quit) break;
            }
            if (!game.Quit) game.Do("quit");
            return 0;
        }
    }
}
