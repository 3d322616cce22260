// Small working replacement of the Jotunn library, part CommandManager: registers the mod's console
// commands in the game's Terminal when it sets up its commands.
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        public static CommandManager Instance { get; } = new CommandManager();

        private readonly List<ConsoleCommand> _comandos = new List<ConsoleCommand>();

        static CommandManager()
        {
            Main.Init();
        }

        private CommandManager() { }

        /// <summary>Keeps the command for the game's console; a name is taken once.</summary>
        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            if (cmd == null || string.IsNullOrWhiteSpace(cmd.Name))
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, "Console command without a name.");
                return;
            }
            if (_comandos.Any(c => c.Name == cmd.Name))
            {
                Logger.Log(Logger.Nivel.Warning, Main.ModName, $"Console command {cmd.Name} already exists.");
                return;
            }
            _comandos.Add(cmd);
            // The game's console may already be set up.
            if (Terminal.commands.Count > 0) Registrar(cmd);
        }

        private static void Registrar(ConsoleCommand cmd)
        {
            // The game passes the typed words with the command first; the command gets the rest.
            new Terminal.ConsoleCommand(cmd.Name, cmd.Help,
                (Terminal.ConsoleEvent)(args => cmd.Run(args.Args.Skip(1).ToArray())),
                isCheat: cmd.IsCheat, isNetwork: cmd.IsNetwork, optionsFetcher: () => cmd.CommandOptionList());
        }

        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Terminal_InitTerminal
        {
            private static void Postfix()
            {
                foreach (ConsoleCommand cmd in Instance._comandos) Registrar(cmd);
                if (Instance._comandos.Count > 0)
                    Logger.Log(Logger.Nivel.Info, Main.ModName, $"Added {Instance._comandos.Count} custom console commands.");
            }
        }
    }
}
