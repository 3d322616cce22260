using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RelicsOfAsgard.Tests
{
	public class YdalirTests : EnElMundo
	{
		/// <summary>Tensa el arco con el clic izquierdo durante unos frames; soltar dispara.</summary>
		static void Tensar(int frames)
		{
			Input.SetKey(KeyCode.Mouse0, true);
			GameWorld.Frames(frames);
		}

		/// <summary>Tensa, suelta y espera a que la flecha llegue; devuelve si la flecha llevaba estela.</summary>
		static bool Disparar()
		{
			Tensar(20);
			Input.SetKey(KeyCode.Mouse0, false);
			bool estela = false;
			for (int i = 0; i < 60; i++)
			{
				GameWorld.Frames(1);
				Projectile flecha = Object.FindObjectsByType<Projectile>(FindObjectsSortMode.None).FirstOrDefault();
				estela |= flecha != null && flecha.transform.Find("RoA_Estela") != null;
			}
			return estela;
		}

		/// <summary>Un arco con flechas y un blanco que aguanta varios flechazos, a 10 m.</summary>
		static Character Blanco(string arco)
		{
			Empunar(arco);
			Jugador.GetInventory().AddItem("ArrowWood", 10, 1, 0, 0L, "");
			return Criatura("Eikthyr", 10f);
		}

		/// <summary>Un golpe de espada del jugador (10 de corte); devuelve la vida que quita.</summary>
		static float Golpe(Character c)
		{
			float antes = c.GetHealth();
			HitData hit = new HitData { m_skill = Skills.SkillType.Swords };
			hit.m_damage.m_slash = 10f;
			hit.SetAttacker(Jugador);
			c.Damage(hit);
			return antes - c.GetHealth();
		}

		[Fact]
		public void YdalirSeTensaMasRapidoQueElArcoDelJuego()
		{
			Empunar("BowFineWood");
			Tensar(10);
			float delJuego = Jugador.GetAttackDrawPercentage();
			Input.SetKey(KeyCode.Mouse0, false);
			GameWorld.Frames(2);
			Jugador.UnequipItem(Jugador.GetCurrentWeapon());

			Empunar("RoA_Ydalir_1");
			Tensar(10);
			float ydalir = Jugador.GetAttackDrawPercentage();
			Input.SetKey(KeyCode.Mouse0, false);
			GameWorld.Frames(2);
			// Etapa I, nivel 1: +8 %.
			Assert.InRange(delJuego, 0.1f, 0.9f);
			Assert.Equal(delJuego * 1.08f, ydalir, 4);
		}

		[Fact]
		public void DesdeLaEtapaIIIElFlechazoMarcaALaPresaYLosGolpesSiguientesHierenMas()
		{
			Character presa = Blanco("RoA_Ydalir_3");
			Assert.Equal(10f, Golpe(presa), 3);
			// La flecha lleva la estela del arma.
			Assert.True(Disparar());
			Assert.True(presa.GetHealth() < presa.GetMaxHealth() - 10f);
			// Etapa III: +10 % a todo golpe de un jugador mientras dura la marca, que se ve sobre ella.
			Assert.Equal(11f, Golpe(presa), 3);
			Assert.NotNull(presa.transform.Find("RoA_MarcaCaza"));
			// A los 8 s caduca: golpe normal y sin marca a la vista.
			GameWorld.Seconds(8.5f);
			Assert.Equal(10f, Golpe(presa), 3);
			Assert.Null(presa.transform.Find("RoA_MarcaCaza"));
		}

		[Fact]
		public void EnLaEtapaIIElFlechazoNoMarca()
		{
			Character presa = Blanco("RoA_Ydalir_2");
			Disparar();
			Assert.True(presa.GetHealth() < presa.GetMaxHealth());
			Assert.Equal(10f, Golpe(presa), 3);
			Assert.Null(presa.transform.Find("RoA_MarcaCaza"));
		}

		[Fact]
		public void RoaMarcaListaLosMarcadosDentroDelRadio()
		{
			Character presa = Blanco("RoA_Ydalir_3");
			Assert.Equal(new[] { "No hay enemigos marcados cerca." }, Consola("roa_marca"));
			Disparar();
			Assert.Equal(new[] { "[enemy_eikthyr]: marcado (+10 %)" }, Consola("roa_marca"));
			Assert.Equal(new[] { "No hay enemigos marcados cerca." }, Consola("roa_marca 5"));
			// Un radio que no es un número vale los 30 m de siempre.
			Assert.Equal(new[] { "[enemy_eikthyr]: marcado (+10 %)" }, Consola("roa_marca diez"));
		}
	}
}
