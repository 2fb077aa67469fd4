// Console host: the stand-in for the game executable. Program only reads command lines; GameHost does the work.
using System;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: Host GAMEFOLDER [--with-ai]");
                return 2;
            }
            GameHost host = new GameHost(args[0], Array.IndexOf(args, "--with-ai") >= 0);
            string line;
            while (!host.Quit && (line = Console.ReadLine()) != null)
            {
                foreach (string output in host.Execute(line)) Console.WriteLine(output);
            }
            return 0;
        }
    }
}
