// The start: plays BepInEx and the game loading the plug-in, then reads console lines from
// standard input and runs each through the game's Console, ticking frames between lines.
namespace Host
{
	public static class Program
	{
		public static void Main()
		{
			GameWorld.Start();
			// The world settles before the player types (the server places missing shrines after a few seconds).
			GameWorld.Seconds(10f);
			string line;
			while ((line = System.Console.In.ReadLine()) != null)
			{
				if (line.Trim().Length == 0) continue;
				System.Console.WriteLine("> " + line);
				GameWorld.Run(line);
			}
		}
	}
}
