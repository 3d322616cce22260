using System;
using System.Linq;
using BepInEx.Configuration;
using Host;
using UnityEngine;
using Xunit;

namespace RelicsOfAsgard.Tests
{
	public class HrimnirTests : EnElMundo, IDisposable
	{
		static readonly int Congelado = "SE_RoA_Congelado".GetStableHashCode();
		static readonly int Escarcha = "SE_RoA_Escarcha".GetStableHashCode();

		static ConfigEntry<float> Ajuste(string clave) => GameWorld.Plugin.Config.Bind("6 - Hrimnir", clave, 0f);

		// Cada prueba empieza descansada (lanzar pide aguante). Cada vuelta a la mano empieza la recarga:
		// aquí de 2 s, que cada prueba espera al acabar. Sin animador que lo devuelva, el brazo que
		// alza el gesto vuelve a su postura al acabar.
		readonly float _recarga;
		readonly Transform _hombro, _codo;
		readonly Quaternion _posturaHombro, _posturaCodo;
		public HrimnirTests()
		{
			_recarga = Ajuste("Recarga").Value;
			Ajuste("Recarga").Value = 2f;
			_hombro = Jugador.transform.Find("Visual/RightArm");
			_codo = _hombro.Find("RightForeArm");
			(_posturaHombro, _posturaCodo) = (_hombro.localRotation, _codo.localRotation);
		}
		public void Dispose()
		{
			Ajuste("Recarga").Value = _recarga;
			GameWorld.Seconds(2f);
			(_hombro.localRotation, _codo.localRotation) = (_posturaHombro, _posturaCodo);
		}

		/// <summary>Pulsa la tecla del especial (clic central, también la de llamada) durante un fotograma.</summary>
		static void Pulsar(int fotogramas)
		{
			Input.SetKey(KeyCode.Mouse2, true);
			GameWorld.Frames(1);
			Input.SetKey(KeyCode.Mouse2, false);
			GameWorld.Frames(fotogramas);
		}

		static Humanoid Enemigo(string prefab, float distancia, float vida = 1000f)
		{
			Humanoid c = (Humanoid)Criatura(prefab, distancia);
			c.m_health = vida;
			c.SetHealth(vida);
			return c;
		}

		[Fact]
		public void ElHachaLanzadaCongelaAlPrimerEnemigoRompeElHieloYVuelveConLaLlamada()
		{
			ItemDrop.ItemData hacha = Empunar("RoA_Hrimnir_4");
			Humanoid jabali = Enemigo("Boar", 6f);
			jabali.EquipItem(jabali.GetInventory().AddItem("AxeFlint", 1, 1, 0, 0L, ""));
			Character vecino = Enemigo("Greyling", 6f, 40f);
			vecino.transform.position = jabali.transform.position + Jugador.transform.right * 2f;

			Pulsar(25);
			Assert.Null(Jugador.GetCurrentWeapon());
			Assert.True(Jugador.GetInventory().ContainsItem(hacha));
			Assert.True(jabali.GetSEMan().HaveStatusEffect(Congelado));
			float tras = jabali.GetHealth();
			Assert.True(tras < 1000f);

			// Congelado: ni ataca ni se mueve.
			Assert.False(jabali.StartAttack(null, false));
			Vector3 donde = jabali.transform.position;
			jabali.SetMoveDir(Jugador.transform.forward);
			GameWorld.Frames(10);
			Assert.Equal(donde, jabali.transform.position);

			// La etapa IV lo tiene 4 s; al romperse el hielo, daño y explosión de escarcha (3 m).
			GameWorld.Seconds(3.5f);
			Assert.True(jabali.GetSEMan().HaveStatusEffect(Congelado));
			GameWorld.Frames(25);
			Assert.False(jabali.GetSEMan().HaveStatusEffect(Congelado));
			Assert.True(jabali.GetHealth() < tras);
			Assert.True(vecino.GetHealth() < 40f);
			Assert.True(vecino.GetSEMan().HaveStatusEffect(Escarcha));
			jabali.SetMoveDir(Vector3.zero);
			Assert.True(jabali.StartAttack(null, false));

			Pulsar(20);
			Assert.Same(hacha, Jugador.GetCurrentWeapon());
		}

		[Fact]
		public void AlVolverGolpeaUnaVezALosQueCruzaYElBrazoSeAlzaHaciaElla()
		{
			ItemDrop.ItemData hacha = Empunar("RoA_Hrimnir_2");
			Character jabali = Enemigo("Boar", 6f);
			Pulsar(25);
			float vidaJabali = jabali.GetHealth();
			Character enMedio = Enemigo("Greyling", 3f);
			Vector3 reposo = _codo.position - _hombro.position;

			Pulsar(20);
			Assert.Same(hacha, Jugador.GetCurrentWeapon());
			// La mitad (VueltaDano) del daño del hacha, a quien cruza; no al que tenía clavada.
			Assert.Equal(1000f - hacha.GetDamage().GetTotalDamage() * 0.5f, enMedio.GetHealth(), 2);
			Assert.Equal(vidaJabali, jabali.GetHealth());
			Assert.True(Vector3.Angle(reposo, _codo.position - _hombro.position) > 5f);
		}

		[Fact]
		public void SinLlamarVuelveSolaYDuranteLaRecargaAvisaSinLanzar()
		{
			ConfigEntry<float> autoVuelta = Ajuste("AutoVuelta");
			float antes = autoVuelta.Value;
			try
			{
				autoVuelta.Value = 1f;
				ItemDrop.ItemData hacha = Empunar("RoA_Hrimnir_1");
				Enemigo("Boar", 6f);
				Pulsar(25);
				Assert.Null(Jugador.GetCurrentWeapon());
				GameWorld.Seconds(1.5f);
				Assert.Same(hacha, Jugador.GetCurrentWeapon());

				Pulsar(25);
				Assert.Same(hacha, Jugador.GetCurrentWeapon());
				Assert.Equal("Hrímnir aún no está lista (2 s)", MessageHud.instance.m_messages.Last());
			}
			finally
			{
				autoVuelta.Value = antes;
			}
		}

		[Fact]
		public void ElCongeladoSeVeQuietoYAlDescongelarseEstallaElHielo()
		{
			Empunar("RoA_Hrimnir_1");
			Character jabali = Enemigo("Boar", 6f);
			Animator animador = jabali.GetComponentInChildren<Animator>();
			Pulsar(35);
			Assert.Equal(0f, animador.speed);

			GameWorld.Seconds(1.5f);
			Assert.Equal(1f, animador.speed);
			Assert.Contains(Resources.FindObjectsOfTypeAll(typeof(ParticleSystem)).Cast<ParticleSystem>(),
				p => p.name == "vfx_ice_destroyed(Clone)" && p.gameObject.activeInHierarchy);
			Pulsar(20);
		}

		[Fact]
		public void UnJefeNoSeCongelaSoloSeRalentiza()
		{
			Empunar("RoA_Hrimnir_3");
			Character jefe = Enemigo("Eikthyr", 6f);
			Pulsar(25);
			Assert.True(jefe.GetSEMan().HaveStatusEffect(Congelado));
			float vida = jefe.GetHealth();
			Vector3 donde = jefe.transform.position;
			jefe.SetMoveDir(Jugador.transform.forward);
			GameWorld.Frames(10);
			jefe.SetMoveDir(Vector3.zero);
			// A la mitad (JefesVelocidad) de su paso de 4 m/s durante 0,2 s.
			Assert.Equal(0.4f, Vector3.Distance(donde, jefe.transform.position), 2);

			// Sin hielo que romper: al acabar los 3 s no hay daño.
			GameWorld.Seconds(3f);
			Assert.False(jefe.GetSEMan().HaveStatusEffect(Congelado));
			Assert.Equal(vida, jefe.GetHealth());
			Pulsar(20);
		}
	}
}
