// Stand-in for the game, which can't be had here. It writes the folder it was started in and the
// arguments it got to launch.txt in that folder and to its console, then exits.
using System;
using System.IO;

namespace Game
{
    static class Game
    {
        static void Main(string[] args)
        {
            string text = "Working folder: " + Environment.CurrentDirectory + Environment.NewLine
                + "Arguments:" + Environment.NewLine + string.Join(Environment.NewLine, args) + Environment.NewLine;
            Console.Write(text);
            File.WriteAllText(Path.Combine(Environment.CurrentDirectory, "launch.txt"), text);
        }
    }
}
