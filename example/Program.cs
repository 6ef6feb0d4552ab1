// Starts the plug-in as the game would, steps frames, runs each line of standard input at the
// game's console, and quits at the end of input. Usage: dotnet run --project example [folder]
using System;

namespace Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            Host host = Host.Boot(args.Length > 0 ? args[0] : "run");
            host.StartMainMenu();
            host.Step(10);
            host.StartWorld();
            host.Step(50);
            string line;
            while ((line = System.Console.In.ReadLine()) != null)
            {
                host.RunCommand(line);
                host.Step(10);
            }
            host.Shutdown();
            return 0;
        }
    }
}
