// The start: `dotnet run --project host [--without <name>]... [--root <dir>]`, then console lines on standard input.
using BepInEx.Logging;

namespace Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            BepInEx.Logging.Logger.Listeners.Add(new ConsoleLogListener());
            GameHost.Start(HostOptions.Parse(args));
            System.Console.WriteLine("> console ready: type a command (help lists them)");
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                if (line.Trim() == "quit") break;
                foreach (var output in GameHost.Run(line)) System.Console.WriteLine(output);
            }
            return 0;
        }
    }

    // Prints the log as BepInEx's console does.
    internal class ConsoleLogListener : ILogListener
    {
        public void LogEvent(object sender, LogEventArgs e) =>
            System.Console.WriteLine("[" + e.Level.ToString().PadRight(7) + ":" + e.Source.SourceName.PadLeft(10) + "] " + e.Data);
        public void Dispose() { }
    }
}
