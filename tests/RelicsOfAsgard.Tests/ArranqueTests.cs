/*
 * Checks that the started plugin has written a config with all fourteen numbered sections,
 * resolves its $roa_ text tokens, has registered its console commands, and has patched
 * Character.Damage under its Harmony id.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Xunit;

namespace RelicsOfAsgard.Tests
{
	public class ArranqueTests : EnElMundo
	{
		[Fact]
		public void ElPluginCargaConfiguracionTraduccionesComandosYParches()
		{
			string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "relicsofasgard.valheim.cfg"));
			string[] secciones = { "1 - General", "2 - Equilibrio", "3 - Referencias", "4 - Costes", "5 - Gungnir", "6 - Hrimnir",
				"7 - Tyrfing", "8 - Gram", "9 - Ydalir", "10 - GeriFreki", "11 - Reglas", "12 - Modelos", "13 - Lugares", "14 - Efectos" };
			foreach (string s in secciones) Assert.Contains("[" + s + "]", cfg);

			Assert.DoesNotContain("$roa_", Localization.instance.Localize("$roa_gram_3 $roa_msg_no_comparten"));

			string[] comandos = { "roa_info", "roa_equilibrio", "roa_marca", "roa_sangrado", "roa_efecto", "roa_gram",
				"roa_lugares", "roa_espalda", "roa_fx", "roa_dps" };
			foreach (string c in comandos) Assert.True(Terminal.commands.ContainsKey(c), c);

			// GetPatchInfo gives null for a method with no patches, so an unpatched Damage fails
			// on the next line with a null reference instead of a failed Contains.
			var parche = Harmony.GetPatchInfo(AccessTools.Method(typeof(Character), nameof(Character.Damage)));
			Assert.Contains("relicsofasgard.valheim", parche.Owners);
		}
	}
}
