using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using Host;
using UnityEngine;
using Xunit;

namespace RelicsOfAsgard.Tests
{
	public class RegistroTests : EnElMundo
	{
		// Arma del juego de la que se clona cada legendaria.
		static readonly Dictionary<string, string> Clones = new Dictionary<string, string>
		{
			["Gungnir"] = "SpearBronze", ["Hrimnir"] = "AxeBronze", ["Tyrfing"] = "SwordBronze",
			["Gram"] = "THSwordKrom", ["Ydalir"] = "BowFineWood", ["GeriFreki"] = "KnifeSkollAndHati",
		};
		static readonly string[] Estaciones = { null, "piece_workbench", "forge", "forge", "blackforge", "blackforge" };

		internal static GameObject Prefab(string nombre) => ObjectDB.instance.GetItemPrefab(nombre);
		internal static ItemDrop.ItemData.SharedData Shared(string nombre) => Prefab(nombre).GetComponent<ItemDrop>().m_itemData.m_shared;
		static Recipe Receta(string nombre) => ObjectDB.instance.m_recipes.Single(r => r.m_item != null && r.m_item.gameObject.name == nombre);
		static float Combate(HitData.DamageTypes d) =>
			d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison;

		[Fact]
		public void LasTreintaLegendariasSonClonesConNombreModeloPropioYReceta()
		{
			foreach (KeyValuePair<string, string> arma in Clones)
			{
				ItemDrop.ItemData.SharedData clon = Shared(arma.Value);
				float anterior = 0f;
				for (int etapa = 1; etapa <= 5; etapa++)
				{
					string nombre = $"RoA_{arma.Key}_{etapa}";
					GameObject prefab = Prefab(nombre);
					Assert.NotNull(prefab);
					ItemDrop.ItemData.SharedData s = Shared(nombre);
					// Clonada: la misma clase de arma, con su ataque; nombre de la traducción.
					Assert.Equal(clon.m_itemType, s.m_itemType);
					Assert.Equal(clon.m_attack.m_attackAnimation, s.m_attack.m_attackAnimation);
					Assert.Equal(4, s.m_maxQuality);
					Assert.Equal($"$roa_{arma.Key.ToLowerInvariant()}_{etapa}", s.m_name);
					Assert.DoesNotContain("$", Localization.instance.Localize(s.m_name + " " + s.m_description));
					// Daños propios que suben de etapa en etapa (su valor lo comprueba la tabla de roa_equilibrio).
					Assert.True(Combate(s.m_damages) > anterior, nombre);
					anterior = Combate(s.m_damages);
					// Modelo propio bajo attach, malla del juego oculta, icono propio.
					Transform modelo = prefab.transform.Find("attach/RoA_modelo");
					Assert.NotNull(modelo);
					Assert.False(prefab.transform.Find("attach/mesh").GetComponent<MeshRenderer>().enabled);
					Assert.Equal($"RoA_{arma.Key}_E{etapa}_Icono", s.m_icons.Single().name);
					// Receta en la estación configurada; desde la etapa 2 pide la anterior.
					Recipe receta = Receta(nombre);
					Assert.Equal(Estaciones[etapa], receta.m_craftingStation.name);
					Assert.Equal(etapa > 1, receta.m_resources.Any(r => r.m_resItem.gameObject.name == $"RoA_{arma.Key}_{etapa - 1}"));
				}
			}
			// Gungnir vuela con su propio proyectil; Hrímnir, hacha, se lanza con el de la lanza y LanzadaHrimnir.
			Assert.Equal("RoA_Gungnir_Lanzada_3", Shared("RoA_Gungnir_3").m_secondaryAttack.m_attackProjectile.name);
			GameObject lanzada = Shared("RoA_Hrimnir_2").m_secondaryAttack.m_attackProjectile;
			Assert.Equal("RoA_Hrimnir_Lanzada_2", lanzada.name);
			Assert.Contains(lanzada.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "LanzadaHrimnir");
			Assert.Equal(Attack.AttackType.Projectile, Shared("RoA_Hrimnir_2").m_secondaryAttack.m_attackType);
		}

		[Fact]
		public void RoaInfoListaLasTreintaEtapasYHrimnirTieneHieloEnTodas()
		{
			List<string> todas = Consola("roa_info");
			List<string> cabeceras = todas.Where(l => l.StartsWith("RoA_")).ToList();
			Assert.Equal(30, cabeceras.Count);
			Assert.Equal(60, todas.Count);
			Assert.Contains("RoA_Gram_1 [Swords] Gram rota", cabeceras);
			Assert.DoesNotContain(todas, l => l.Contains("$roa_") || l.Contains("no registrada"));

			List<string> hrimnir = Consola("roa_info Hrimnir");
			Assert.Equal(10, hrimnir.Count);
			for (int i = 1; i < 10; i += 2) Assert.Matches(@"hielo \d", hrimnir[i].Split('(')[0]);
			// Sin distinguir mayúsculas y por el principio del nombre: "g" da Gungnir, Gram y Geri y Freki.
			Assert.Equal(15, Consola("roa_info g").Count(l => l.StartsWith("RoA_")));
		}

		[Fact]
		public void RoaEquilibrioEscribeAmbasSeccionesConLosDaniosRegistrados()
		{
			string ruta = Path.Combine(Paths.ConfigPath, "RelicsOfAsgard_equilibrio.md");
			if (File.Exists(ruta)) File.Delete(ruta);
			Assert.Contains("Tabla de equilibrio guardada en " + ruta, Consola("roa_equilibrio"));
			string[] lineas = File.ReadAllLines(ruta);
			int referencias = Array.IndexOf(lineas, "## 1. Referencias del juego por bioma");
			int legendarias = Array.IndexOf(lineas, "## 2. Legendarias");
			Assert.True(referencias > 0 && legendarias > referencias);
			Assert.Contains("| Pradera | 45 | SpearFlint nv4 (1 mano) | perforante 45 |", lineas);

			// Cada fila de la segunda sección: el nivel 1 calculado es el daño que lleva el arma registrada.
			string arma = null;
			int filas = 0;
			foreach (string l in lineas.Skip(legendarias))
			{
				if (l.StartsWith("### ")) arma = l.Substring(4).Split(' ')[0];
				string[] c = l.Split('|').Select(x => x.Trim()).ToArray();
				if (arma == null || c.Length < 3 || !int.TryParse(c[1], out int etapa)) continue;
				float nivel1 = float.Parse(c[2], CultureInfo.InvariantCulture);
				Assert.InRange(Combate(Shared($"RoA_{arma}_{etapa}").m_damages), nivel1 - 0.3f, nivel1 + 0.3f);
				filas++;
			}
			Assert.Equal(30, filas);
		}

		[Fact]
		public void CambiarLaConfiguracionRecalculaDaniosYCostes()
		{
			var multiplicador = GameWorld.Plugin.Config.Bind("8 - Gram", "Multiplicador", 0f);
			var nivel3 = GameWorld.Plugin.Config.Bind("4 - Costes", "Etapa2_Nivel3", "");
			float antes = multiplicador.Value;
			string costeAntes = nivel3.Value;
			float danioAntes = Combate(Shared("RoA_Gram_3").m_damages);
			try
			{
				multiplicador.Value = antes * 2f;
				Assert.Equal(2f, Shared("RoA_Gram_3").m_damages.m_slash / danioAntes, 1);

				// El coste de un nivel cambia lo que pide la mejora a ese nivel; un trozo mal escrito se ignora.
				nivel3.Value = "Silver:7, Silver:mal";
				Piece.Requirement plata = Receta("RoA_Tyrfing_2").m_resources.Single(r => r.m_resItem.gameObject.name == "Silver");
				InventoryGui.instance.m_requirementLines.Clear();
				InventoryGui.instance.SetupRequirement(null, plata, Jugador, true, 3);
				Assert.Equal("[item_silver] 0/7", InventoryGui.instance.m_requirementLines.Single());
			}
			finally
			{
				multiplicador.Value = antes;
				nivel3.Value = costeAntes;
			}
			Assert.Equal(danioAntes, Combate(Shared("RoA_Gram_3").m_damages), 1);
		}
	}
}
