/*
 * Rewrites the material amounts of legendary weapon recipes for each quality level and gates their
 * stages on what the player carries. Reconstruir scans the game's recipes, records the weapon and
 * stage each one makes, and keeps an amount array per requirement, writing the level-1 amount into
 * the requirement. The Harmony prefixes then write the amounts of the requested level into those
 * same requirement objects and pass level 1 to the game's call. Their postfixes put the saved
 * amounts back. Until Reconstruir runs with ObjectDB loaded, both maps are empty and every patch
 * lets the game act unchanged.
 */
using System;
using System.Collections.Generic;
using RelicsOfAsgard.Armas;
using RelicsOfAsgard.Configuracion;
using HarmonyLib;
using UnityEngine;

namespace RelicsOfAsgard.Parches
{
	/// <summary>
	/// Parches de las recetas de las legendarias: cantidades por nivel de calidad y avance de etapa.
	/// </summary>
	internal static class ParchesRecetas
	{
		private static readonly Dictionary<Recipe, InfoReceta> _recetas = new Dictionary<Recipe, InfoReceta>();
		/// <summary>
		/// Keyed by the game's own requirement objects. Each array is indexed by quality level and
		/// needs at least five entries; index 0 is never read, since levels are clamped to 1–4.
		/// </summary>
		private static readonly Dictionary<Piece.Requirement, int[]> _cantidades = new Dictionary<Piece.Requirement, int[]>();

		private sealed class InfoReceta
		{
			public DefinicionArma Arma;
			public int Etapa;
		}

		public static void Reconstruir()
		{
			_recetas.Clear();
			_cantidades.Clear();
			if (ObjectDB.instance == null)
			{
				return;
			}

			foreach (Recipe receta in ObjectDB.instance.m_recipes)
			{
				if (receta == null || receta.m_item == null ||
					!RegistroArmas.Identificar(receta.m_item.gameObject.name, out DefinicionArma arma, out int etapa))
				{
					continue;
				}

				_recetas[receta] = new InfoReceta { Arma = arma, Etapa = etapa };
				Dictionary<string, int[]> tabla = RegistroArmas.TablaCostes(arma, etapa);
				// Collects the recipe's materials so the cost table can be checked against them
				// afterwards.
				HashSet<string> vistos = new HashSet<string>();
				foreach (Piece.Requirement req in receta.m_resources)
				{
					if (req == null || req.m_resItem == null)
					{
						continue;
					}
					string material = req.m_resItem.gameObject.name;
					vistos.Add(material);
					// A recipe material missing from the table gets zero at every level.
					_cantidades[req] = tabla.TryGetValue(material, out int[] porNivel)
						? porNivel
						: new int[] { 0, 0, 0, 0, 0 };
					req.m_amount = _cantidades[req][1];
				}

				// A table material that the recipe lacks cannot be added here, only reported.
				foreach (string material in tabla.Keys)
				{
					if (!vistos.Contains(material))
					{
						Registro.Aviso(receta.m_item.gameObject.name + ": el material '" + material +
							"' se añadió a la configuración pero no está en la receta. Reinicia el juego.");
					}
				}
			}

			Registro.Depurar("Recetas de legendarias preparadas: " + _recetas.Count);
		}

		private static bool EsNuestra(Recipe receta, out InfoReceta info)
		{
			info = null;
			return receta != null && _recetas.TryGetValue(receta, out info);
		}

		private static bool Tiene(Player jugador, DefinicionArma arma, int etapa, int nivelMinimo)
		{
			// Items are matched by the stage's name token, so any item of that stage counts if its
			// quality is at least nivelMinimo.
			string token = arma.TokenNombre(etapa);
			foreach (ItemDrop.ItemData item in jugador.GetInventory().GetAllItems())
			{
				if (item.m_shared.m_name == token && item.m_quality >= nivelMinimo)
				{
					return true;
				}
			}
			return false;
		}

		private static List<KeyValuePair<Piece.Requirement, int>> FijarNivel(IEnumerable<Piece.Requirement> reqs, int nivel)
		{
			// Stays null unless some requirement is ours, and callers use that null to leave the
			// quality level untouched.
			List<KeyValuePair<Piece.Requirement, int>> previo = null;
			if (reqs == null)
			{
				return null;
			}
			// Out-of-range levels are clamped: a request for level 0 reads index 1, and level 6
			// reads index 4.
			int i = Mathf.Clamp(nivel, 1, 4);
			foreach (Piece.Requirement req in reqs)
			{
				if (req != null && _cantidades.TryGetValue(req, out int[] porNivel))
				{
					if (previo == null)
					{
						previo = new List<KeyValuePair<Piece.Requirement, int>>();
					}
					// The current amount is saved before it is overwritten so that Restaurar can
					// undo the change after the game's call.
					previo.Add(new KeyValuePair<Piece.Requirement, int>(req, req.m_amount));
					req.m_amount = porNivel[i];
				}
			}
			return previo;
		}

		private static void Restaurar(List<KeyValuePair<Piece.Requirement, int>> previo)
		{
			if (previo == null)
			{
				return;
			}
			foreach (KeyValuePair<Piece.Requirement, int> guardado in previo)
			{
				guardado.Key.m_amount = guardado.Value;
			}
		}

		// Descubrir la receta exige tener esta etapa o la anterior. Fabricarla en nivel 1
		// exige la etapa anterior con el nivel de evolución configurado; los niveles
		// superiores siguen la regla del juego.
		[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirements), new[]
		{
			typeof(Recipe), typeof(bool), typeof(int), typeof(int)
		})]
		private static class Player_HaveRequirements
		{
			private static bool Prefix(Player __instance, Recipe recipe, bool discover, int qualityLevel, ref bool __result)
			{
				if (!EsNuestra(recipe, out InfoReceta info))
				{
					return true;
				}

				if (discover)
				{
					// Discovery needs this stage at any quality or, for stages above 1, the
					// previous stage.
					__result = Tiene(__instance, info.Arma, info.Etapa, 1) ||
						info.Etapa > 1 && Tiene(__instance, info.Arma, info.Etapa - 1, 1);
					return false;
				}

				// Nivel 1: la nueva etapa sustituye a la anterior, así que se exige la etapa anterior.
				if (qualityLevel <= 1)
				{
					// With NivelEvolucion at 3, crafting stage 2 at level 1 needs stage 1 at
					// quality 3 or more, and stage 1 never passes.
					if (info.Etapa == 1 || !Tiene(__instance, info.Arma, info.Etapa - 1, ConfigReliquias.NivelEvolucion.Value))
					{
						__result = false;
						return false;
					}
				}
				// Returning true lets the game's own check decide levels above 1 and the rest of
				// level 1.
				return true;
			}
		}

		// Los materiales se comprueban con las cantidades del nivel de calidad pedido.
		[HarmonyPatch(typeof(Player), nameof(Player.HaveRequirementItems))]
		private static class Player_HaveRequirementItems
		{
			private static void Prefix(Recipe piece, bool discover, ref int qualityLevel,
				out List<KeyValuePair<Piece.Requirement, int>> __state)
			{
				__state = null;
				if (discover || !EsNuestra(piece, out _))
				{
					return;
				}
				__state = FijarNivel(piece.m_resources, qualityLevel);
				// Passing level 1 makes the game's check run as level 1 over the amounts just
				// written.
				qualityLevel = 1;
			}
			private static void Postfix(List<KeyValuePair<Piece.Requirement, int>> __state) => Restaurar(__state);
		}

		[HarmonyPatch(typeof(Player), nameof(Player.ConsumeResources))]
		private static class Player_ConsumeResources
		{
			private static void Prefix(Piece.Requirement[] requirements, ref int qualityLevel,
				out List<KeyValuePair<Piece.Requirement, int>> __state)
			{
				// Runs on any requirement array, so qualityLevel changes only when at least one
				// requirement was ours.
				__state = FijarNivel(requirements, qualityLevel);
				if (__state != null)
				{
					qualityLevel = 1;
				}
			}
			private static void Postfix(List<KeyValuePair<Piece.Requirement, int>> __state) => Restaurar(__state);
		}

		// La lista de materiales muestra las cantidades del nivel de calidad indicado.
		[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.SetupRequirement))]
		private static class InventoryGui_SetupRequirement
		{
			private static void Prefix(Piece.Requirement req, ref int quality,
				out List<KeyValuePair<Piece.Requirement, int>> __state)
			{
				// Wrapping the single requirement in an array lets FijarNivel set the amount that
				// is displayed.
				__state = FijarNivel(new[] { req }, quality);
				if (__state != null)
				{
					quality = 1;
				}
			}
			private static void Postfix(List<KeyValuePair<Piece.Requirement, int>> __state) => Restaurar(__state);
		}

		// La primera etapa no se fabrica: su receta solo aparece al mejorar un arma ya obtenida.
		[HarmonyPatch(typeof(InventoryGui), "AddRecipeToList")]
		private static class InventoryGui_AddRecipeToList
		{
			private static bool Prefix(Recipe recipe, ItemDrop.ItemData item)
			{
				// The entry stays listed when an item is passed, when the recipe is not ours, or
				// when its stage is above 1.
				return item != null || !EsNuestra(recipe, out InfoReceta info) || info.Etapa > 1;
			}
		}
	}
}
