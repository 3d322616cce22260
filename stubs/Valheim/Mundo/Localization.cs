// Stand-in for Valheim's Localization: replaces the $tokens of a text with the words of the current
// language (English). Of the game's own word lists only the few words its code here shows are
// present; mods add theirs (AddWord), and a token with no word shows as [token], as in the game.
using System.Collections.Generic;
using System.Text.RegularExpressions;

public class Localization
{
	private static Localization m_instance;

	private static readonly Regex s_word = new Regex(@"\$([A-Za-z0-9_]+)");

	// The default keys of the actions that "$KEY_<action>" names.
	private static readonly Dictionary<string, string> s_keys = new Dictionary<string, string>
	{
		{ "Use", "E" },
		{ "AltPlace", "Shift" }
	};

	// The game's own English words for the tokens that the game's code here shows.
	private static readonly Dictionary<string, string> s_english = new Dictionary<string, string>
	{
		{ "inventory_full", "Inventory full" },
		{ "inventory_pickup", "Pick up" },
		{ "msg_added", "Added" },
		{ "msg_noroom", "No room" },
		{ "msg_outof", "Out of" },
		{ "msg_locationrevealed", "Location revealed" },
		{ "piece_tombstone_recovered", "Items recovered" },
		{ "piece_vegvisir", "Vegvisir" },
		{ "piece_register_location", "Read" },
		{ "piece_rune_read", "Read" }
	};

	private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
	private string m_language = "English";

	public static Localization instance
	{
		get
		{
			if (m_instance == null)
			{
				m_instance = new Localization();
				m_instance.SetupLanguage("English");
			}
			return m_instance;
		}
	}

	// Loads a language's words (here only English has the game's few words); mods add theirs after it.
	public bool SetupLanguage(string language)
	{
		m_language = language;
		m_translations.Clear();
		if (language == "English")
		{
			foreach (KeyValuePair<string, string> word in s_english)
			{
				m_translations[word.Key] = word.Value;
			}
		}
		return true;
	}

	public string GetSelectedLanguage() => m_language;

	public void AddWord(string key, string value)
	{
		m_translations[key.StartsWith("$") ? key.Substring(1) : key] = value;
	}

	public string Localize(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text;
		}
		return s_word.Replace(text, m => Translate(m.Groups[1].Value));
	}

	private string Translate(string word)
	{
		if (word.StartsWith("KEY_"))
		{
			string action = word.Substring(4);
			return s_keys.TryGetValue(action, out string key) ? key : action;
		}
		return m_translations.TryGetValue(word, out string value) ? value : "[" + word + "]";
	}
}
