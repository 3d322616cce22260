using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using RelicsOfAsgard.Configuracion;
using UnityEngine;

namespace RelicsOfAsgard.Parches
{
	internal static class ReglasLegendarias
	{
		/// <summary>Tokens de las reliquias, con independencia del idioma.</summary>
		public static bool EsLegendaria(ItemDrop.ItemData item)
		{
			// Ordinal comparison keeps the check independent of the current culture.
			return item?.m_shared?.m_name != null && item.m_shared.m_name.StartsWith("$roa_", StringComparison.Ordinal);
		}

		/// <summary>Arma a la que pertenece una reliquia: "$roa_espada_lago_3" da "$roa_espada_lago".</summary>
		private static string Arma(ItemDrop.ItemData item)
		{
			string token = item.m_shared.m_name;
			int i = token.LastIndexOf('_');
			// A token with no underscore, or with one only at index 0, is returned whole.
			return i <= 0 ? token : token.Substring(0, i);
		}

		// Mientras se fabrica, las reliquias de la misma arma no cuentan: la etapa
		// anterior se consume al fabricar la nueva.
		private static int _fabricando;

		// Al cargar un inventario (Inventory.Load) no se aplica el límite.
		private static int _cargando;

		/// <summary>
		/// Together with _ultimoRegistro, this limits the debug log to once per item every 5 s.
		/// </summary>
		private static ItemDrop.ItemData _ultimoBloqueado;

		public static bool Bloqueado(Inventory inventario, ItemDrop.ItemData item)
		{
			Player jugador = Player.m_localPlayer;
			// Only the local player's own inventory is limited. Containers, other inventories and
			// loading are never blocked.
			if (_cargando > 0 || jugador == null || inventario == null || inventario != jugador.GetInventory())
			{
				return false;
			}
			if (!EsLegendaria(item))
			{
				return false;
			}

			int portadas = 0;
			string quien = null;
			foreach (ItemDrop.ItemData ya in inventario.GetAllItems())
			{
				// The item itself is excluded, so checking one that is already carried does not
				// count it twice.
				if (ya == item || !EsLegendaria(ya))
				{
					continue;
				}
				// Al fabricar, las reliquias de la misma arma no cuentan.
				if (_fabricando > 0 && Arma(ya) == Arma(item))
				{
					continue;
				}
				portadas++;
				quien = quien == null ? ya.m_shared.m_name : quien + ", " + ya.m_shared.m_name;
			}

			// With a limit of 1, any other relic already carried blocks the item. With 0, every
			// relic is blocked.
			bool bloquear = portadas >= ConfigReliquias.LegendariasPorInventario.Value;
			// Varios contenedores miran el inventario en la misma pasada: se registra una vez.
			if (bloquear && (item != _ultimoBloqueado || Time.time - _ultimoRegistro > 5f))
			{
				_ultimoBloqueado = item;
				_ultimoRegistro = Time.time;
				Registro.Depurar("Bloqueado " + item.m_shared.m_name + ": ya llevas " + quien + ".");
			}
			return bloquear;
		}

		/// <summary>Mensaje visible tras intentar guardar, recoger o cambiar una legendaria.</summary>
		public static void Avisar(bool forzar = false)
		{
			if (Player.m_localPlayer == null)
			{
				return;
			}
			// No se repite: un vaciado de contenedor intenta coger varias cosas seguidas.
			if (!forzar && Time.time - _ultimoAviso < 2f)
			{
				return;
			}
			_ultimoAviso = Time.time;
			Player.m_localPlayer.Message(MessageHud.MessageType.Center, "$roa_msg_no_comparten");
		}

		/// <summary>
		/// Starting at -100 keeps the first warning from being suppressed while Time.time is near
		/// zero.
		/// </summary>
		private static float _ultimoAviso = -100f;
		private static float _ultimoRegistro = -100f;

		/// <summary>Indica si se ha avisado en el último segundo.</summary>
		private static bool AvisadoHacePoco => Time.time - _ultimoAviso < 1f;

		/// <summary>Todas las vías por las que un objeto entra en un inventario.</summary>
		[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new[] { typeof(ItemDrop.ItemData) })]
		private static class Inventory_AddItem
		{
			// Each AddItem overload and CanAddItem applies the same rule. All of them must change
			// together.
			private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
			{
				if (!Bloqueado(__instance, item))
				{
					return true;
				}
				Avisar();
				__result = false;
				return false;
			}
		}

		[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
			new[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
		private static class Inventory_AddItemPosicion
		{
			private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
			{
				if (!Bloqueado(__instance, item))
				{
					return true;
				}
				Avisar();
				__result = false;
				return false;
			}
		}

		[HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem),
			new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool) })]
		private static class Inventory_AddItemCasilla
		{
			private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
			{
				if (!Bloqueado(__instance, item))
				{
					return true;
				}
				Avisar();
				__result = false;
				return false;
			}
		}

		[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem),
			new[] { typeof(ItemDrop.ItemData), typeof(int) })]
		private static class Inventory_CanAddItem
		{
			private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, ref bool __result)
			{
				if (!Bloqueado(__instance, item))
				{
					return true;
				}
				Avisar();
				__result = false;
				return false;
			}
		}

		/// <summary>Por aquí pasa recoger del suelo y de bajo el agua.</summary>
		[HarmonyPatch(typeof(Humanoid), nameof(Humanoid.Pickup))]
		private static class Humanoid_Pickup
		{
			private static bool Prefix(Humanoid __instance, GameObject go, ref bool __result)
			{
				if (__instance != Player.m_localPlayer || go == null)
				{
					return true;
				}
				ItemDrop objeto = go.GetComponent<ItemDrop>();
				if (objeto == null)
				{
					return true;
				}
				// Se cargan los datos del objeto antes de comprobarlo.
				objeto.Load();
				if (!Bloqueado(__instance.GetInventory(), objeto.m_itemData))
				{
					return true;
				}
				// Recoger del suelo avisa siempre, sin esperar el intervalo entre avisos.
				Avisar(true);
				__result = false;
				return false;
			}
		}

		[HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.DoCrafting))]
		private static class InventoryGui_DoCrafting
		{
			/// <summary>
			/// A counter rather than a flag lets nested calls balance. The Finalizer runs even on
			/// an exception, so the counter never stays raised.
			/// </summary>
			private static void Prefix() => _fabricando++;
			private static Exception Finalizer(Exception __exception)
			{
				_fabricando--;
				return __exception;
			}
		}

		[HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new[] { typeof(GameObject), typeof(int) })]
		private static class Inventory_CanAddItemPrefab
		{
			// The prefab overload counts as crafting, so checking room for a new stage ignores
			// relics of the same weapon.
			private static void Prefix() => _fabricando++;
			private static Exception Finalizer(Exception __exception)
			{
				_fabricando--;
				return __exception;
			}
		}

		[HarmonyPatch]
		private static class Inventory_Load
		{
			private static IEnumerable<MethodBase> TargetMethods()
			{
				// Both overloads lift the limit, so a saved inventory still loads when it holds
				// more relics than the limit allows.
				yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage) });
				yield return AccessTools.Method(typeof(Inventory), nameof(Inventory.Load), new[] { typeof(ZPackage), typeof(bool) });
			}
			private static void Prefix() => _cargando++;
			private static Exception Finalizer(Exception __exception)
			{
				_cargando--;
				return __exception;
			}
		}

		/// <summary>Tras vaciar una tumba se repite el aviso si algo quedó bloqueado.</summary>
		[HarmonyPatch(typeof(TombStone), nameof(TombStone.OnTakeAllSuccess))]
		private static class TombStone_OnTakeAllSuccess
		{
			private static void Postfix()
			{
				// Repeats the warning only if something was blocked during the take-all.
				if (AvisadoHacePoco)
				{
					Avisar(true);
				}
			}
		}

		/// <summary>Una legendaria en el mundo no se destruye.</summary>
		[HarmonyPatch(typeof(ZNetView), nameof(ZNetView.Destroy))]
		private static class ZNetView_Destroy
		{
			private static bool Prefix(ZNetView __instance)
			{
				ItemDrop objeto = __instance != null ? __instance.GetComponent<ItemDrop>() : null;
				if (objeto == null || !EsLegendaria(objeto.m_itemData))
				{
					return true;
				}
				Registro.Depurar("Se ha evitado destruir " + objeto.m_itemData.m_shared.m_name + " en " +
					objeto.transform.position + ".");
				// Skipping Destroy leaves any relic drop in the world, whoever makes the call.
				return false;
			}
		}

		[HarmonyPatch(typeof(Incinerator), nameof(Incinerator.OnIncinerate))]
		private static class Incinerator_OnIncinerate
		{
			private static bool Prefix(Incinerator __instance, Humanoid user, ref bool __result)
			{
				Container container = __instance.m_container;
				if (container == null)
				{
					return true;
				}
				// One relic anywhere in the incinerator stops the whole batch, including every
				// other item in it.
				foreach (ItemDrop.ItemData item in container.GetInventory().GetAllItems())
				{
					// Con una legendaria dentro, el incinerador no funciona.
					if (EsLegendaria(item))
					{
						if (user != null)
						{
							user.Message(MessageHud.MessageType.Center, "$roa_msg_incinerador");
						}
						__result = false;
						return false;
					}
				}
				return true;
			}
		}
	}
}
