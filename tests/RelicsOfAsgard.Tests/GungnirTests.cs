using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RelicsOfAsgard.Tests
{
	public class GungnirTests : EnElMundo
	{
		/// <summary>Cambia un valor de la configuración mientras dura el cuerpo y luego lo devuelve.</summary>
		static void ConValor<T>(string seccion, string clave, T valor, Action cuerpo)
		{
			var entrada = GameWorld.Plugin.Config.Bind(seccion, clave, valor);
			T antes = entrada.Value;
			entrada.Value = valor;
			try { cuerpo(); }
			finally { entrada.Value = antes; }
		}

		/// <summary>Clic central, como el jugador: el ataque secundario lanza la lanza (sale a los 0,3 s).</summary>
		static void Lanzar()
		{
			Input.SetKey(KeyCode.Mouse2, true);
			GameWorld.Frames(1);
			Input.SetKey(KeyCode.Mouse2, false);
			GameWorld.Frames(20);
		}

		/// <summary>Deja pasar frames hasta que la lanza vuelve a la mano (false si no vuelve en 5 s).</summary>
		static bool EsperarEnLaMano(ItemDrop.ItemData lanza)
		{
			for (int i = 0; i < 250 && Jugador.GetCurrentWeapon() != lanza; i++) GameWorld.Frames(1);
			return Jugador.GetCurrentWeapon() == lanza;
		}

		static Projectile EnVuelo() => Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).SingleOrDefault();

		[Fact]
		public void LaLanzaAtraviesaAlPrimeroHiereAlSegundoVuelveALaManoYRecarga()
		{
			ConValor("5 - Gungnir", "Recarga", 1f, () =>
			{
				ItemDrop.ItemData lanza = Empunar("RoA_Gungnir_1");
				Character primero = Criatura("Boar", 6f), segundo = Criatura("Boar", 9f), tercero = Criatura("Boar", 12f);
				Lanzar();
				// En vuelo: fuera de la mano, sigue en el inventario y no se puede volver a empuñar.
				Assert.NotNull(EnVuelo());
				Assert.Null(Jugador.GetCurrentWeapon());
				Assert.True(Jugador.GetInventory().ContainsItem(lanza));
				Assert.False(Jugador.EquipItem(lanza));

				Assert.True(EsperarEnLaMano(lanza));
				// Etapa I: atraviesa a uno, hiere al de detrás y vuelve; al tercero no llega.
				Assert.True(primero.GetHealth() < primero.GetMaxHealth());
				Assert.True(segundo.GetHealth() < segundo.GetMaxHealth());
				Assert.Equal(tercero.GetMaxHealth(), tercero.GetHealth());
				GameWorld.Frames(2);
				Assert.Null(EnVuelo());

				// Lanzarla mientras recarga: se avisa y sigue en la mano.
				int avisos = MessageHud.instance.m_messages.Count;
				Lanzar();
				Assert.Same(lanza, Jugador.GetCurrentWeapon());
				Assert.Null(EnVuelo());
				Assert.Equal(new[] { "Gungnir aún no está lista (1 s)" }, MessageHud.instance.m_messages.Skip(avisos));
				GameWorld.Seconds(1f);
			});
		}

		[Fact]
		public void LaLanzaTuerceHaciaUnEnemigoDentroDeSuCono()
		{
			ConValor("5 - Gungnir", "Recarga", 0f, () =>
			{
				ItemDrop.ItemData lanza = Empunar("RoA_Gungnir_1");
				// A un lado de la línea de tiro: recta pasaría de largo.
				Character jabali = Criatura("Boar", 9f);
				jabali.transform.position += Jugador.transform.right * 1.2f;
				Lanzar();
				Assert.True(EsperarEnLaMano(lanza));
				Assert.True(jabali.GetHealth() < jabali.GetMaxHealth());
			});
		}

		[Fact]
		public void LaEstelaDeVueltaSoloBrillaMientrasVuelve()
		{
			// La estela de vuelta que trae el modelo de la lanza lanzada.
			GameObject prefab = ZNetScene.instance.GetPrefab("RoA_Gungnir_Lanzada_1");
			GameObject estela = new GameObject("FX_RecallTrail");
			estela.AddComponent<TrailRenderer>();
			estela.transform.SetParent(prefab.transform, false);
			try
			{
				ConValor("5 - Gungnir", "Recarga", 0f, () =>
				{
					ItemDrop.ItemData lanza = Empunar("RoA_Gungnir_1");
					Lanzar();
					Projectile p = EnVuelo();
					Transform vuelta = p.transform.Find("FX_RecallTrail");
					Assert.False(vuelta.gameObject.activeSelf);
					Assert.NotNull(p.transform.Find("RoA_Estela"));
					for (int i = 0; i < 250 && p && !vuelta.gameObject.activeSelf; i++) GameWorld.Frames(1);
					// Se enciende cuando ya viene hacia el jugador.
					Assert.True(Vector3.Dot(p.m_vel, Jugador.transform.position - p.transform.position) > 0f);
					Assert.True(vuelta.GetComponent<TrailRenderer>().emitting);
					Assert.True(EsperarEnLaMano(lanza));
				});
			}
			finally { Object.DestroyImmediate(estela); }
		}

		[Fact]
		public void EnLaEtapaVDosCuervosVuelanEnCirculoSobreElJugador()
		{
			ItemDrop.ItemData lanza = Empunar("RoA_Gungnir_5");
			GameWorld.Frames(1);
			Transform[] Cuervos() => Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Where(t => t.name.StartsWith("Cuervo")).OrderBy(t => t.name).ToArray();
			Transform[] cuervos = Cuervos();
			Assert.Equal(new[] { "Cuervo1", "Cuervo2" }, cuervos.Select(t => t.name));
			Vector3 antes = cuervos[0].position;
			GameWorld.Frames(10);
			Assert.NotEqual(antes, cuervos[0].position);
			Assert.All(cuervos, c => Assert.True(c.position.y - Jugador.transform.position.y > 30f));
			// Copias sin lógica, colisiones, luces ni partículas del pájaro del juego.
			Assert.All(cuervos, c => Assert.DoesNotContain(c.GetComponentsInChildren<Component>(true), x => x is MonoBehaviour || x is Collider || x is Light || x is ParticleSystem));
			Jugador.UnequipItem(lanza);
			GameWorld.Frames(3);
			Assert.Empty(Cuervos());
		}
	}
}
