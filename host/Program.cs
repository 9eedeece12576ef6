// The start: boots the game the way the Unity player does, then runs frames and reads one command a line
// from standard input (see README for the commands).
using System;
using System.IO;

namespace GameHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            var session = GameSession.Start();
            TextReader input = Console.In;
            string line;
            while (!session.QuitRequested && (line = input.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                Console.WriteLine("> " + line);
                session.Execute(line, Console.Out);
            }
            return 0;
        }
    }
}
