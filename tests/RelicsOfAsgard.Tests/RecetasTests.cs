/*
 * Tests the crafting recipes of the legendary weapons through the game's own crafting panel.
 * EnEstacion spawns a station in front of the player, with extensions up to the asked level, and
 * makes it the player's current station. Dejar undoes both after each test. Lista refreshes the
 * panel before reading the recipes, so items given just before are taken into account. Indice then
 * picks a recipe by its item's prefab name, with mejora telling an upgrade of a held item from a
 * fresh craft.
 */
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace RelicsOfAsgard.Tests
{
	public class RecetasTests : EnElMundo
	{
		static readonly List<GameObject> _puestos = new List<GameObject>();

		/// <summary>Una estación del juego junto al jugador, con extensiones hasta el nivel pedido, y el jugador en ella.</summary>
		static void EnEstacion(string prefab, int nivel)
		{
			Vector3 pos = Jugador.transform.position + Jugador.transform.forward * 2f;
			GameObject go = Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), pos, Quaternion.identity);
			_puestos.Add(go);
			// A level n station needs n-1 extensions. Each is a bare StationExtension at the
			// station's spot that points at the prefab's CraftingStation.
			for (int i = 1; i < nivel; i++)
			{
				GameObject extension = new GameObject("extension");
				extension.transform.position = pos;
				extension.AddComponent<StationExtension>().m_craftingStation = ZNetScene.instance.GetPrefab(prefab).GetComponent<CraftingStation>();
				_puestos.Add(extension);
			}
			// One frame lets the extensions connect to the station before its level is read.
			GameWorld.Frames(1);
			Jugador.SetCraftingStation(go.GetComponent<CraftingStation>());
		}

		static void Dejar()
		{
			Jugador.SetCraftingStation(null);
			foreach (GameObject go in _puestos) Object.Destroy(go);
			_puestos.Clear();
			// Destroy takes effect at the end of the frame, so waiting one frame keeps destroyed
			// stations from showing in the next test.
			GameWorld.Frames(1);
		}

		static ItemDrop.ItemData Dar(string prefab, int cantidad = 1, int calidad = 1) =>
			Jugador.GetInventory().AddItem(prefab, cantidad, calidad, 0, 0L, "");

		static int Cuenta(string prefab) => Jugador.GetInventory().GetAllItems()
			.Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == prefab).Sum(i => i.m_stack);

		static List<RecipeDataPair> Lista()
		{
			InventoryGui.instance.UpdateCraftingPanel();
			return InventoryGui.instance.m_availableRecipes;
		}

		static int Indice(string prefab, bool mejora) =>
			Lista().FindIndex(r => r.Recipe.m_item.gameObject.name == prefab && (r.ItemData != null) == mejora);

		[Fact]
		public void EvolucionarPideLaEtapaAnteriorAlNivelDeEvolucionYLaConsume()
		{
			try
			{
				EnEstacion("forge", 1);
				Dar("Iron", 15);
				Dar("Feathers", 8);
				// Sin ninguna etapa de Gungnir no se descubre ninguna receta.
				Assert.Equal(-1, Indice("RoA_Gungnir_2", false));

				ItemDrop.ItemData primera = Dar("RoA_Gungnir_1", 1, 3);
				// Con la etapa 1 se descubre la 2, pero no la 3; a nivel 3 (< NivelEvolucion 4) no se fabrica.
				int i = Indice("RoA_Gungnir_2", false);
				// The stage 1 item is held at quality 3, below the evolution level of 4, so the
				// recipe is listed but cannot be crafted. DoCrafting then produces nothing.
				Assert.False(Lista()[i].CanCraft);
				Assert.Equal(-1, Indice("RoA_Gungnir_3", false));
				InventoryGui.instance.SetRecipe(i, false);
				InventoryGui.instance.DoCrafting(Jugador);
				Assert.Equal(0, Cuenta("RoA_Gungnir_2"));

				// Raising the held item's quality directly reaches the evolution level without an
				// upgrade step.
				primera.m_quality = 4;
				i = Indice("RoA_Gungnir_2", false);
				Assert.True(Lista()[i].CanCraft);
				InventoryGui.instance.SetRecipe(i, false);
				// The lines are sorted ordinally, so the order is fixed whatever order the panel
				// lists them in.
				Assert.Equal(new[] { "Gungnir, astil de fresno 1/1", "[item_feathers] 8/8", "[item_iron] 15/15" },
					InventoryGui.instance.m_requirementLines.OrderBy(l => l, System.StringComparer.Ordinal));
				InventoryGui.instance.DoCrafting(Jugador);
				Assert.Equal(1, Cuenta("RoA_Gungnir_2"));
				// Crafting consumes the previous stage along with the iron and feathers, leaving
				// none of the three.
				Assert.Equal(0, Cuenta("RoA_Gungnir_1") + Cuenta("Iron") + Cuenta("Feathers"));
			}
			finally { Dejar(); }
		}

		[Fact]
		public void MejorarANivelTresPideLasCantidadesDeNivel3()
		{
			try
			{
				EnEstacion("forge", 3);
				ItemDrop.ItemData segunda = Dar("RoA_Gungnir_2", 1, 2);
				Dar("Iron", 40);
				Dar("Silver", 4);
				int i = Indice("RoA_Gungnir_2", true);
				InventoryGui.instance.SetRecipe(i, false);
				// Etapa2_Nivel3 = "Silver:5": ni el hierro de la evolución ni el del nivel 2.
				Assert.Equal(new[] { "[item_silver] 4/5" }, InventoryGui.instance.m_requirementLines);
				Assert.False(InventoryGui.instance.m_selectedRecipe.CanCraft);

				Dar("Silver", 1);
				InventoryGui.instance.SetRecipe(i, false);
				InventoryGui.instance.DoCrafting(Jugador);
				Assert.Equal(3, segunda.m_quality);
				Assert.Equal(0, Cuenta("Silver"));
				// The 40 Iron given is untouched, proving no iron cost from evolution or level 2
				// was charged.
				Assert.Equal(40, Cuenta("Iron"));
			}
			finally { Dejar(); }
		}

		[Fact]
		public void LaEtapaUnoNoSeFabricaSoloSeMejora()
		{
			try
			{
				EnEstacion("piece_workbench", 2);
				Dar("RoA_Gungnir_1");
				Dar("Flint", 8);
				Dar("LeatherScraps", 5);
				// En la lista de fabricar no está; en la de mejorar sí, con el coste de nivel 2.
				Assert.Equal(-1, Indice("RoA_Gungnir_1", false));
				// Workbench level 2 with the flint and leather given is enough for the level 2
				// upgrade of stage I.
				Assert.True(Lista()[Indice("RoA_Gungnir_1", true)].CanCraft);
			}
			finally { Dejar(); }
		}
	}
}
