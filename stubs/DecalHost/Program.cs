// Stand-in for Decal and the Asheron's Call client: starts TrophyHunter2 and runs the commands
// read from standard input until quit or the end of input, then closes the game.
using System;

namespace DecalHost
{
    public static class Program
    {
        public static void Main()
        {
            Game game = new Game(Console.Out);
            game.Start();
            string line;
            while ((line = Console.ReadLine()) != null && game.Run(line))
                game.Pump(0);
            game.Stop();
        }
    }
}
