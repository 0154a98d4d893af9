// Replacement for Jotunn's CommandManager: adds each ConsoleCommand to the game's console, which
// refuses a command that is valid only in a loaded world while none is.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly List<ConsoleCommand> m_commands = new List<ConsoleCommand>();
        public IReadOnlyList<ConsoleCommand> CustomCommands => m_commands;

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (m_commands.Any(c => c.Name == cmd.Name))
            {
                Logger.LogWarning("Cannot have two console commands with the same name: " + cmd.Name);
                return;
            }
            m_commands.Add(cmd);
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help, args =>
            {
                if (cmd.Valid == ValidObjects.NotMainMenu && !ZNet.instance) args.Context.AddString(cmd.Name + " runs only in a loaded world");
                else cmd.Run(args.Args.Skip(1).ToArray());
            },
                cmd.IsCheat, cmd.IsNetwork, cmd.OnlyServer, cmd.IsSecret, optionsFetcher: cmd.CommandOptionList);
        }
    }
}
