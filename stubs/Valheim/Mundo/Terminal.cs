// Stand-in for Valheim's Terminal and Console: the console's commands, run from typed lines, and its
// output, written to standard output and kept in m_chatBuffer.
using System.Collections.Generic;
using System.Linq;

public class Terminal : UnityEngine.MonoBehaviour
{
	public delegate void ConsoleEvent(ConsoleEventArgs args);

	public delegate List<string> ConsoleOptionsFetcher();

	public class ConsoleEventArgs
	{
		public ConsoleEventArgs(string line, Terminal context)
		{
			Context = context;
			Args = line.Split(' ');
		}

		// The typed words, the command first.
		public string[] Args { get; }
		public Terminal Context { get; }
	}

	public class ConsoleCommand
	{
		private readonly ConsoleEvent m_action;

		/// <summary>
		/// This stub takes isNetwork, onlyServer, allowInDevBuild and optionsFetcher and then drops
		/// them, so IsValid checks only IsCheat; the game's command keeps these settings and checks
		/// them when deciding whether it may run.
		/// </summary>
		public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false,
			bool isNetwork = false, bool onlyServer = false, bool isSecret = false, bool allowInDevBuild = false,
			ConsoleOptionsFetcher optionsFetcher = null)
		{
			Command = command.ToLowerInvariant();
			Description = description;
			IsCheat = isCheat;
			IsSecret = isSecret;
			m_action = action;
			commands[Command] = this;
		}

		public string Command { get; }
		public string Description { get; }
		public bool IsCheat { get; }
		public bool IsSecret { get; }

		public bool IsValid(Terminal context, bool skipAllowedCheck = false)
		{
			return skipAllowedCheck || !IsCheat || m_cheat;
		}

		public void RunAction(ConsoleEventArgs args) => m_action?.Invoke(args);
	}

	public static Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

	// Cheat commands run only while this is on (the command devcommands turns it on and off).
	public static bool m_cheat;

	private static bool m_terminalInitialized;

	public List<string> m_chatBuffer = new List<string>();

	public virtual void Awake()
	{
		InitTerminal();
	}

	// Registers the game's own console commands, once.
	public static void InitTerminal()
	{
		if (m_terminalInitialized)
		{
			return;
		}
		m_terminalInitialized = true;
		new ConsoleCommand("help", "Shows the commands", args =>
		{
			foreach (ConsoleCommand command in commands.Values.Where(c => !c.IsSecret && (!c.IsCheat || m_cheat)).OrderBy(c => c.Command))
			{
				args.Context.Print(command.Command + " - " + command.Description);
			}
		});
		new ConsoleCommand("devcommands", "Turns the cheat commands on or off", args =>
		{
			m_cheat = !m_cheat;
			args.Context.Print("Dev commands: " + m_cheat);
		});
	}

	public void TryRunCommand(string text, bool silentFail = false, bool skipAllowedCheck = false)
	{
		string[] words = text.Trim().Split(' ');
		if (commands.TryGetValue(words[0].ToLowerInvariant(), out ConsoleCommand command))
		{
			if (command.IsValid(this, skipAllowedCheck))
			{
				command.RunAction(new ConsoleEventArgs(text.Trim(), this));
			}
			else if (!silentFail)
			{
				Print("'" + words[0] + "' is not valid in the current context.");
			}
		}
		else if (!silentFail)
		{
			Print("'" + words[0] + "' is not a recognized command. Type 'help' to see a list of valid commands.");
		}
	}

	public void Print(string text)
	{
		m_chatBuffer.Add(text);
		System.Console.Out.WriteLine(text);
	}
}

public class Console : Terminal
{
	public static Console instance;

	public override void Awake()
	{
		instance = this;
		base.Awake();
	}

	private void OnDestroy()
	{
		if (instance == this)
		{
			instance = null;
		}
	}
}
