// Test helpers: one world per test run (the plug-in, its patches and the game's singletons are
// process-wide, as in the game), and the console lines a command prints.
using System.Collections.Generic;
using System.Linq;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RelicsOfAsgard.Tests
{
	public abstract class EnElMundo
	{
		protected EnElMundo() => GameWorld.Start();

		protected static Player Jugador => GameWorld.Player;

		/// <summary>Runs a console line and returns what the console printed for it.</summary>
		protected static List<string> Consola(string linea)
		{
			int antes = global::Console.instance.m_chatBuffer.Count;
			GameWorld.Run(linea);
			return global::Console.instance.m_chatBuffer.Skip(antes).ToList();
		}
	}
}
