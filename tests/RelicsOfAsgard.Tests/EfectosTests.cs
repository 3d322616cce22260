/*
 * Tests the plugin's visual and sound effects through the roa_fx and roa_efecto console commands
 * and through the model a wielded legendary carries. Lanzados snapshots the effects of one name,
 * fires an event, and keeps only the new ones at the spot 2 m in front of and 1 m above the
 * player. EnLaMano strips the inventory before each Empunar, so only one model can be in the
 * hands. Values that roa_efecto forces are read back from the player's ZDO and reset to auto in
 * finally blocks, so later tests see the real state.
 */
using System.Collections.Generic;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace RelicsOfAsgard.Tests
{
	public class EfectosTests : EnElMundo
	{
		/// <summary>Los efectos de ese nombre que hay ahora en el mundo.</summary>
		static List<T> Vivos<T>(string nombre) where T : Component =>
			Object.FindObjectsByType<T>(FindObjectsSortMode.None).Where(p => p.name == nombre && p.gameObject.activeInHierarchy).ToList();

		/// <summary>Lo que lanza roa_fx con un evento: los efectos nuevos de cada nombre, 2 m delante.</summary>
		static List<T> Lanzados<T>(string evento, string nombre) where T : Component
		{
			List<T> antes = Vivos<T>(nombre);
			Assert.Equal(evento + ": lanzado (2 m delante).", Consola("roa_fx " + evento).Single());
			Vector3 delante = Jugador.transform.position + Jugador.transform.forward * 2f + Vector3.up;
			// The 1 cm check leaves out matching effects that already existed or appeared
			// elsewhere. Vector3.up accounts for the 1 m of height the expected spot sits above
			// the feet.
			return Vivos<T>(nombre).Except(antes).Where(p => Vector3.Distance(p.transform.position, delante) < 0.01f).ToList();
		}

		/// <summary>El jugador suelta lo que lleva y empuña una legendaria; da su modelo en la mano.</summary>
		static Transform EnLaMano(string prefab)
		{
			foreach (ItemDrop.ItemData item in Jugador.GetInventory().GetAllItems().ToList())
			{
				// Items are unequipped before removal, so the visual slots do not keep showing a
				// weapon the inventory no longer holds.
				Jugador.UnequipItem(item, false);
				Jugador.GetInventory().RemoveItem(item);
			}
			Empunar(prefab);
			// One frame lets VisEquipment attach the new model to the hand before it is searched.
			GameWorld.Frames(1);
			VisEquipment vis = Jugador.GetComponent<VisEquipment>();
			// Both hands are searched because a legendary may hang on either side. SingleOrDefault
			// gives null when neither hand holds a RoA_modelo and throws when both do.
			return vis.m_rightHand.GetComponentsInChildren<Transform>().Concat(vis.m_leftHand.GetComponentsInChildren<Transform>())
				.SingleOrDefault(t => t.name == "RoA_modelo");
		}

		static int Lanzados(string evento, string nombre) => Lanzados<ParticleSystem>(evento, nombre).Count;

		static ZDO Zdo => Jugador.GetComponent<ZNetView>().GetZDO();

		[Fact]
		public void RoaFxListaLosEventosYSonidosYLanzaUnEvento()
		{
			List<string> lista = Consola("roa_fx");
			// The prefix "Eventos: " sits inside the first of the 19 comma-separated parts, so 19
			// parts means 19 events.
			Assert.Equal(19, lista[0].Split(',').Length);
			Assert.StartsWith("Eventos: Comun_Coger, GeriFreki_Ferocidad, Gram_CargaMaxima,", lista[0]);
			Assert.Equal("Sonidos propios: RoA_sfx_acorde, RoA_sfx_susurro, RoA_sfx_tono, RoA_sfx_cuerno", lista[1]);

			// Con Color = "arma", teñido del color de Gram.
			ParticleSystem destello = Lanzados<ParticleSystem>("Gram_CargaMaxima", "vfx_perfectblock").Single();
			Assert.Equal(new Color(1f, 0.9f, 0.62f), destello.main.startColor.color);
			// Un sonido propio va antes que el del juego: suena su acorde sintetizado.
			AudioSource acorde = Lanzados<AudioSource>("Comun_Coger", "RoA_sfx_acorde").Single();
			Assert.True(acorde.isPlaying);
			// The clip length is compared to two decimals, so anything from 2.495 to 2.505 s
			// passes.
			Assert.Equal(2.5f, acorde.clip.length, 2);
			Assert.Equal("No conozco el evento 'Gram_Nada'. Escribe roa_fx para ver la lista.", Consola("roa_fx Gram_Nada").Single());
		}

		[Fact]
		public void UnaListaDeEventoCambiadaValeEnLaSiguienteLlamada()
		{
			// Binding an existing section and key returns the entry the plugin already uses, so
			// setting its Value changes the live effect list. The empty default is not applied to
			// it.
			var entrada = GameWorld.Plugin.Config.Bind("14 - Efectos", "Gram_CargaMaxima", "");
			string antes = entrada.Value;
			Assert.Equal(1, Lanzados("Gram_CargaMaxima", "vfx_perfectblock"));
			try
			{
				entrada.Value = "vfx_HitSparks";
				Assert.Equal(1, Lanzados("Gram_CargaMaxima", "vfx_HitSparks"));
				Assert.Equal(0, Lanzados("Gram_CargaMaxima", "vfx_perfectblock"));
			}
			finally { entrada.Value = antes; }
		}

		[Fact]
		public void RoaEfectoFijaYMuestraCargadoFerocidadEstelaYTensado()
		{
			int cargado = "roa_gram_cargado".GetStableHashCode();
			try
			{
				Assert.StartsWith("Relics of Asgard: efectos a mano.", Consola("roa_efecto cargado").Single());
				Assert.Equal("Gram cargado: sí", Consola("roa_efecto cargado on").Single());
				Assert.True(Zdo.GetBool(cargado));

				EnLaMano("RoA_GeriFreki_3");
				// A ferocity of 7 is clamped and stored as 4, the maximum the command accepts.
				Assert.Equal("Ferocidad forzada: 4", Consola("roa_efecto ferocidad 7").Single());
				Assert.Equal(4, Zdo.GetInt("roa_gerifreki_ferocidad".GetStableHashCode()));

				// La estela la trae el arte del modelo; el de marcador no la tiene.
				Transform gungnir = EnLaMano("RoA_Gungnir_5");
				Assert.Equal("No llevas en la mano ningún arma con estela (Gungnir).", Consola("roa_efecto estela on").Single());
				// The bare TrailRenderer stands in for the trail the real model art would bring.
				// It lets the off command find a trail and stop its emission.
				TrailRenderer estela = new GameObject("Estela").AddComponent<TrailRenderer>();
				estela.transform.SetParent(gungnir, false);
				Assert.Equal("Estela: apagada", Consola("roa_efecto estela off").Single());
				Assert.False(estela.emitting);

				EnLaMano("RoA_Ydalir_2");
				// "0,5" is accepted with a comma. The reply's separator follows the current
				// culture, hence the pattern allowing a dot or a comma.
				Assert.Matches("^Tensado forzado: 0[.,]50$", Consola("roa_efecto tensado 0,5").Single());
				Assert.Equal(0.5f, Zdo.GetFloat("roa_ydalir_tensado".GetStableHashCode()));
			}
			finally
			{
				Consola("roa_efecto cargado off");
				Consola("roa_efecto ferocidad auto");
				Assert.Equal("Tensado: el real", Consola("roa_efecto tensado auto").Single());
			}
			// After the finally block the forced flag and tension are gone from the ZDO, so "auto"
			// clears the stored values instead of only ceasing to force them.
			Assert.False(Zdo.GetBool(cargado));
			Assert.Equal(0f, Zdo.GetFloat("roa_ydalir_tensado".GetStableHashCode()));
		}

		[Fact]
		public void UnaLegendariaEmpunadaLlevaSuModeloConEfectosYGoteaDesdeSuEtapa()
		{
			Transform gram = EnLaMano("RoA_Gram_5");
			Assert.NotNull(gram);
			// The model is created under the hand attach point's cloned child, named
			// "attach(Clone)".
			Assert.Equal("attach(Clone)", gram.parent.name);
			Assert.True(gram.GetComponentInChildren<MeshRenderer>().enabled);
			Assert.Contains(gram.GetComponents<MonoBehaviour>(), c => c.GetType().Name == "EfectosLegendaria");
			ParticleSystem goteo = gram.GetComponentsInChildren<ParticleSystem>().Single(p => p.name == "RoA_Goteo");
			Assert.Equal(12f, goteo.emission.rateOverTime.constantMax);

			// La etapa III de Gram aún no gotea.
			Assert.DoesNotContain(EnLaMano("RoA_Gram_3").GetComponentsInChildren<ParticleSystem>(), p => p.name == "RoA_Goteo");
		}
	}
}
