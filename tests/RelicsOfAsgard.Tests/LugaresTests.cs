/*
 * Tests the relic locations the plugin adds to the world: their registration, the roa_lugares
 * command, the relic object's pick-up rules and the start temple's vegvisir. Locations are read
 * from ZoneSystem's instance list by their RoA_Lugar_ prefix, and roa_lugares colocar places them
 * when a test finds none. Going to a location relies on ZoneSystem.Update generating zones around
 * the local player, which spawns the waiting location and so its relic object. Tests that move the
 * player or set defeated_eikthyr put both back in finally blocks.
 */
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace RelicsOfAsgard.Tests
{
	public class LugaresTests : EnElMundo
	{
		static readonly string[] Armas = { "Gungnir", "Hrimnir", "Tyrfing", "Gram", "Ydalir", "GeriFreki" };

		static string L(string texto) => Localization.instance.Localize(texto);
		static string UltimoMensaje => MessageHud.instance.m_messages.Last();

		static List<ZoneSystem.LocationInstance> Lugares() => ZoneSystem.instance.GetLocationList()
			.Where(l => l.m_location.m_prefabName.StartsWith("RoA_Lugar_")).ToList();

		/// <summary>Lleva al jugador al lugar del arma (la zona se genera y el lugar aparece) y da su objeto.</summary>
		static GameObject IrAlLugar(string arma)
		{
			if (Lugares().Count == 0) Consola("roa_lugares colocar");
			Consola("roa_lugares ir " + arma);
			// Single fails if the zone's location was not spawned or if two relic objects of this
			// weapon exist.
			return Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None).Single(n => n.name.StartsWith("RoA_Reliquia_" + arma)).gameObject;
		}

		[Fact]
		public void LosLugaresSeColocanSolosEnUnMundoEmpezadoYRoaLugaresLosListaYQuita()
		{
			foreach (string arma in Armas)
			{
				Assert.NotNull(ZNetScene.instance.GetPrefab("RoA_Reliquia_" + arma));
				// GetLocation by name returns the first registered type with that prefab name, or
				// null, which makes this line throw.
				Assert.Equal(Heightmap.Biome.Meadows, ZoneSystem.instance.GetLocation("RoA_Lugar_" + arma + "_Ubicacion").m_biome);
			}
			if (Lugares().Count == 0) Consola("roa_lugares colocar");
			Assert.StartsWith("Gram: lugar quitado del mundo", Consola("roa_lugares quitar Gram").Single());
			Assert.DoesNotContain(Lugares(), l => l.m_location.m_prefabName == "RoA_Lugar_Gram_Ubicacion");

			// El mundo vuelve a cargarse sin el lugar de Gram: el servidor lo coloca cuando la
			// generación ha terminado (espera de 2 s) y los ZDO han entrado (5 s más).
			ZoneSystem.instance.Start();
			// 8 s covers the 2 s wait for generation plus the 5 s for the ZDOs, with a second to
			// spare.
			GameWorld.Seconds(8);
			List<string> lista = Consola("roa_lugares");
			// The listing has one line per weapon location, so a count of 6 means Gram's was
			// placed again.
			Assert.Equal(Armas.Length, lista.Count);
			Assert.Contains(lista, l => l.StartsWith("RoA_Lugar_Gram_Ubicacion: ("));
		}

		[Fact]
		public void ElLugarDaSuArmaUnaVezPorMundoTrasVencerAEikthyr()
		{
			Vector3 antes = Jugador.transform.position;
			try
			{
				GameObject lugar = IrAlLugar("Gram");
				Hoverable hover = lugar.GetComponent<Hoverable>();
				Interactable uso = lugar.GetComponent<Interactable>();
				Assert.StartsWith(L("$roa_gram_1") + "\n", hover.GetHoverText());
				Assert.Contains(L("$roa_lugar_coger"), hover.GetHoverText());

				// Interact returns true even when it refuses. The outcome is checked through the
				// HUD message and the inventory.
				Assert.True(uso.Interact(Jugador, false, false));
				Assert.Equal(L("$roa_msg_bloqueado_eikthyr"), UltimoMensaje);
				Assert.Empty(Jugador.GetInventory().GetAllItems());

				// The stub keeps global keys in a local set, so this unlocks the relic at once.
				ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
				Assert.True(uso.Interact(Jugador, false, false));
				Assert.Equal("RoA_Gram_1", Jugador.GetInventory().GetAllItems().Single().m_dropPrefab.name);
				Assert.Equal(string.Format(L("$roa_msg_reliquia_encontrada"), L("$roa_gram_1")), UltimoMensaje);

				// Ya cogida: usarla otra vez abre su historia y no da otra arma.
				Assert.True(uso.Interact(Jugador, false, false));
				Assert.Single(Jugador.GetInventory().GetAllItems());
				Assert.Equal(L("$roa_lore_gram_titulo"), TextViewer.instance.m_topic);
				Assert.DoesNotContain(L("$roa_lugar_coger"), hover.GetHoverText());

				Assert.Equal("Gram: arma repuesta.", Consola("roa_lugares reponer").Single());
				Assert.Contains(L("$roa_lugar_coger"), hover.GetHoverText());
			}
			finally
			{
				ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
				Jugador.TeleportTo(antes, Quaternion.identity, false);
			}
		}

		[Fact]
		public void ElLugarRehusaConElInventarioLlenoOConOtraLegendariaYElComandoContestaLosErrores()
		{
			Vector3 antes = Jugador.transform.position;
			Inventory inv = Jugador.GetInventory();
			try
			{
				Interactable uso = IrAlLugar("Tyrfing").GetComponent<Interactable>();
				ZoneSystem.instance.SetGlobalKey("defeated_eikthyr");
				while (inv.HaveEmptySlot()) inv.AddItem("Wood", 999, 1, 0, 0L, "");
				Assert.True(uso.Interact(Jugador, false, false));
				Assert.Equal(L("$inventory_full"), UltimoMensaje);

				// 999 times the number of stacks removes at least all the added Wood, since each
				// stack holds at most 999.
				inv.RemoveItem("$item_wood", 999 * inv.NrOfItems());
				inv.AddItem("RoA_Gram_1", 1, 1, 0, 0L, "");
				Assert.True(uso.Interact(Jugador, false, false));
				Assert.Equal(L("$roa_msg_no_comparten"), UltimoMensaje);
				Assert.Equal(0, inv.CountItems("$roa_tyrfing_1"));

				Assert.Equal("No hay lugar de 'Nada' en este mundo.", Consola("roa_lugares ir Nada").Single());
				Assert.Equal("Nada: no hay lugar en este mundo.", Consola("roa_lugares quitar Nada").Single());
			}
			finally
			{
				ZoneSystem.instance.RemoveGlobalKey("defeated_eikthyr");
				Jugador.TeleportTo(antes, Quaternion.identity, false);
			}
		}

		[Fact]
		public void ElVegvisirDelTemploDeInicioMarcaCadaLugarEnElMapa()
		{
			if (Lugares().Count == 0) Consola("roa_lugares colocar");
			MonoBehaviour piedra = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
				.Single(m => m is Hoverable h && h.GetHoverName() == "$roa_vegvisir_nombre");
			ZDO templo = piedra.GetComponentInParent<LocationProxy>().GetComponent<ZNetView>().GetZDO();
			// SpawnLocation writes the location's hash into the proxy's ZDO, and SetupLocations
			// derives that hash from the prefab name. Matching "StartTemple" proves the stone came
			// with the start temple.
			Assert.Equal("StartTemple".GetStableHashCode(), templo.GetInt(ZDOVars.s_location));

			int antes = Minimap.instance.m_pins.Count;
			try
			{
				Assert.True(((Interactable)piedra).Interact(Jugador, false, false));
				List<Minimap.PinData> marcas = Minimap.instance.m_pins.Skip(antes).ToList();
				// The order is ignored. There must be exactly one new pin per weapon, named with
				// its localized pin text.
				Assert.Equal(Armas.Select(a => L("$roa_pin_" + a.ToLowerInvariant())).OrderBy(n => n), marcas.Select(p => p.m_name).OrderBy(n => n));
				foreach (ZoneSystem.LocationInstance lugar in Lugares())
					Assert.Contains(marcas, p => p.m_pos == lugar.m_position);
				Assert.Equal(L("$roa_vegvisir_titulo"), TextViewer.instance.m_topic);
			}
			finally
			{
				// Only the pins added after the snapshot are removed, so pins from earlier tests
				// stay.
				foreach (Minimap.PinData p in Minimap.instance.m_pins.Skip(antes).ToList()) Minimap.instance.RemovePin(p);
			}
		}
	}
}
