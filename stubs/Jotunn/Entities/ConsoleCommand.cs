// Replacement for Jotunn's ConsoleCommand: the base of a plugin's console command, and where it may
// run (Valid: anywhere, or only in a loaded world).
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public enum ValidObjects { Always, NotMainMenu }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;
        public virtual bool OnlyServer => false;
        public virtual bool IsSecret => false;
        public virtual ValidObjects Valid => ValidObjects.Always;
        public abstract void Run(string[] args);
        public virtual List<string> CommandOptionList() => null;
    }
}
