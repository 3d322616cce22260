using System.Linq;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;

namespace RelicsOfAsgard.Tests
{
	public class GeriFrekiTests : EnElMundo
	{
		// Cada prueba empieza descansada: cada tajo pide aguante.
		/// <summary>Un tajo con el clic izquierdo; espera lo que tarda el ataque (y la pausa del golpe) en acabar.</summary>
		static void Golpear(int veces = 1, int fotogramas = 40)
		{
			for (int i = 0; i < veces; i++)
			{
				Input.SetKey(KeyCode.Mouse0, true);
				GameWorld.Frames(1);
				Input.SetKey(KeyCode.Mouse0, false);
				GameWorld.Frames(fotogramas);
			}
		}

		static Character Enemigo(float distancia = 1.5f)
		{
			Character c = Criatura("Boar", distancia);
			c.m_health = 1000f;
			c.SetHealth(1000f);
			return c;
		}

		static int Cargas(Character c) => c.GetComponent<ZNetView>().GetZDO().GetInt("roa_sangrado_cargas".GetStableHashCode());

		static ParticleSystem Gotas(Character c) =>
			c.GetComponentsInChildren<ParticleSystem>().FirstOrDefault(p => p.name == "RoA_Sangrado" && p.isPlaying);

		[Fact]
		public void LosTajosAcumulanSangradoQueHaceDanoYSeVeMientrasDura()
		{
			ItemDrop.ItemData arma = Empunar("RoA_GeriFreki_3");
			Character jabali = Enemigo();
			Golpear(2);
			Assert.Equal(2, Cargas(jabali));
			// Ocho gotas por segundo por carga.
			Assert.Equal(16f, Gotas(jabali).emission.rateOverTime.constantMax);

			float vida = jabali.GetHealth();
			GameWorld.Frames(25);
			Assert.True(jabali.GetHealth() < vida);

			// A los 4 s (SangradoDuracion) del último tajo se acaba: sin cargas, sin daño y sin gotas.
			GameWorld.Seconds(4f);
			vida = jabali.GetHealth();
			GameWorld.Frames(25);
			Assert.Equal(0, Cargas(jabali));
			Assert.Equal(vida, jabali.GetHealth());
			Assert.Null(Gotas(jabali));

			// Una carga sola paga todo su total (SangradoPorCarga del tajo), hasta la gota que vence a los 4 s.
			Golpear();
			GameWorld.Seconds(4f);
			Assert.Equal(arma.GetDamage().GetTotalDamage() * 1.25f, vida - jabali.GetHealth(), 0.01);
		}

		[Fact]
		public void LosTajosEncadenadosAceleranHastaElMaximoConFerocidadYSePierdenTrasLaVentana()
		{
			// +5 % por tajo, para llegar al máximo (+15 %) con el aguante de cuatro tajos.
			ConfigEntry<float> porGolpe = GameWorld.Plugin.Config.Bind("10 - GeriFreki", "VelocidadPorGolpe", 0f);
			float antes = porGolpe.Value;
			try
			{
				porGolpe.Value = 0.05f;
				Empunar("RoA_GeriFreki_3");
				Character uno = Enemigo();
				Enemigo().transform.position = uno.transform.position + Jugador.transform.right * 0.8f;
				Animator animador = Jugador.GetComponentInChildren<Animator>();

				// Un tajo que alcanza a dos cuenta una vez.
				Golpear();
				Assert.Equal("Velocidad de ataque acumulada: +5 %", Consola("roa_sangrado").Last());

				// Al tercero llega al máximo: gruñido y ferocidad 4; el cuarto va más rápido, pero no pasa de ahí.
				Golpear(2);
				Assert.Contains(Resources.FindObjectsOfTypeAll(typeof(ZSFX)).Cast<ZSFX>(),
					s => s.name == "sfx_wolf_alerted" && s.gameObject.activeInHierarchy);
				Assert.Equal(4, Jugador.GetComponent<ZNetView>().GetZDO().GetInt("roa_gerifreki_ferocidad".GetStableHashCode()));
				Golpear(1, 5);
				Assert.Equal(1.15f, animador.speed, 4);
				GameWorld.Frames(35);
				Assert.Equal("Velocidad de ataque acumulada: +15 %", Consola("roa_sangrado").Last());

				// Pasados 2 s (VelocidadVentana) sin acertar, se pierde y el siguiente tajo va a velocidad normal.
				GameWorld.Seconds(2.5f);
				Assert.Equal("Velocidad de ataque acumulada: +0 %", Consola("roa_sangrado").Last());
				Golpear(1, 5);
				Assert.Equal(1f, animador.speed);
			}
			finally
			{
				porGolpe.Value = antes;
			}
		}

		[Fact]
		public void RoaSangradoListaLosQueSangranEnSuRadioYSinNumeroUsa30()
		{
			Empunar("KnifeFlint");
			Character jabali = Enemigo();
			Golpear();
			Assert.Equal(0, Cargas(jabali));
			Assert.Contains("No hay enemigos sangrando cerca.", Consola("roa_sangrado"));

			Empunar("RoA_GeriFreki_1");
			Golpear();
			Assert.Contains("No hay enemigos sangrando cerca.", Consola("roa_sangrado 1"));
			Assert.Contains(Consola("roa_sangrado abc"), l => l.Contains(": 1 cargas,"));
		}
	}
}
