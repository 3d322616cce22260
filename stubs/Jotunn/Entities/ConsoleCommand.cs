// Small working replacement of the Jotunn library, part ConsoleCommand: a console command that
// CommandManager registers into the game's Terminal.
using System.Collections.Generic;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        /// <summary>What the player types.</summary>
        public abstract string Name { get; }
        public abstract string Help { get; }
        /// <summary>Only runs while cheats are on.</summary>
        public virtual bool IsCheat => false;
        public virtual bool IsNetwork => false;

        /// <summary>Runs with the words typed after the command.</summary>
        public abstract void Run(string[] args);

        /// <summary>The words the console offers after the command.</summary>
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}
