using System;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace RelicsOfAsgard.Tests
{
	public class GramTests : EnElMundo, IDisposable
	{
		static readonly KeyCode[] Teclas = { KeyCode.Mouse0, KeyCode.Mouse1, KeyCode.Mouse2, KeyCode.D, KeyCode.LeftShift };

		// Cada prueba empieza descansada: los ataques y bloqueos piden aguante.
		// Suelta las teclas y deja acabar el ataque en curso.
		public void Dispose()
		{
			foreach (KeyCode k in Teclas) Input.SetKey(k, false);
			GameWorld.Frames(35);
		}

		// Daño del ataque secundario sin cargar: el del arma por el multiplicador del ataque.
		static float Secundario(ItemDrop.ItemData gram) => gram.GetDamage().GetTotalDamage() * gram.m_shared.m_secondaryAttack.m_damageMultiplier;

		static void Toque(KeyCode tecla)
		{
			Input.SetKey(tecla, true);
			GameWorld.Frames(1);
			Input.SetKey(tecla, false);
		}

		static MeshRenderer Tajo() =>
			Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None).FirstOrDefault(r => r.name == "RoA_FX_GramTajo(Clone)");

		// Un golpe de frente, bloqueable, como el de una criatura.
		static void Embestida(Character de)
		{
			HitData hit = new HitData { m_blockable = true, m_dir = -Jugador.transform.forward, m_point = Jugador.GetCenterPoint() };
			hit.m_damage.m_slash = 10f;
			hit.SetAttacker(de);
			Jugador.Damage(hit);
		}

		static ItemDrop.ItemData Cambiar(ItemDrop.ItemData antes, string prefab)
		{
			Jugador.UnequipItem(antes);
			Jugador.GetInventory().RemoveItem(antes);
			return Empunar(prefab);
		}

		[Fact]
		public void CargarYSoltarRefuerzaElGolpeConTajoDeLuzYOndaDeChoque()
		{
			ItemDrop.ItemData gram = Empunar("RoA_Gram_3");
			float arma = gram.GetDamage().GetTotalDamage();
			Character jefe = Criatura("Eikthyr", 1.5f), lejos = Criatura("Greyling", 4f);
			// Mantener el clic central los 2 s de CargaTiempo carga del todo.
			Input.SetKey(KeyCode.Mouse2, true);
			GameWorld.Seconds(2.1f);
			Assert.Contains("Gram: carga 100 %", Consola("roa_gram"));
			Input.SetKey(KeyCode.Mouse2, false);
			GameWorld.Frames(18);
			// Golpe ×1,6 (CargaMultiplicador) y, desde la etapa III, la onda (20 % del arma), que llega más lejos.
			Assert.Equal(Secundario(gram) * 1.6f + arma * 0.2f, 500f - jefe.GetHealth(), 0.01);
			Assert.Equal(arma * 0.2f, 40f - lejos.GetHealth(), 0.01);
			MeshRenderer tajo = Tajo();
			Assert.True(tajo.enabled);
			Assert.Equal(2.5f + 1f, tajo.transform.localScale.x, 0.001); // alcance + TajoRadioExtra
			GameWorld.Seconds(0.5f);
			Assert.Null(Tajo());
		}

		[Fact]
		public void SinCargaNoHayRefuerzoNiOndaYUnAtaqueNormalCancelaLaCarga()
		{
			ItemDrop.ItemData gram = Empunar("RoA_Gram_3");
			Character jefe = Criatura("Eikthyr", 1.5f), lejos = Criatura("Greyling", 4f);
			// Un toque: la carga no llega a OndaCargaMinima y el golpe sale casi como el del juego.
			Toque(KeyCode.Mouse2);
			GameWorld.Frames(35);
			Assert.InRange(500f - jefe.GetHealth(), Secundario(gram), Secundario(gram) * 1.01f);
			Assert.Equal(40f, lejos.GetHealth());

			// Un ataque normal en plena carga la cancela.
			Input.SetKey(KeyCode.Mouse2, true);
			GameWorld.Seconds(1f);
			Toque(KeyCode.Mouse0);
			Assert.Contains("Gram: carga 0 %", Consola("roa_gram"));
		}

		[Fact]
		public void SoloElBloqueoATiempoConGramEnteraDaLaCargaDelParry()
		{
			ItemDrop.ItemData gram = Empunar("RoA_Gram_1");
			Character jefe = Criatura("Eikthyr", 1.5f);
			// En la etapa I (rota, antes de EtapaParry) el bloqueo a tiempo no carga.
			Input.SetKey(KeyCode.Mouse1, true);
			GameWorld.Frames(2);
			Embestida(jefe);
			Assert.Contains("Gram: carga 0 %", Consola("roa_gram"));

			gram = Cambiar(gram, "RoA_Gram_2");
			// Con el bloqueo alzado hace más de 0,25 s ya no es a tiempo.
			GameWorld.Frames(10);
			Embestida(jefe);
			Assert.Contains("Gram: carga 0 %", Consola("roa_gram"));

			Input.SetKey(KeyCode.Mouse1, false);
			GameWorld.Frames(1);
			Input.SetKey(KeyCode.Mouse1, true);
			GameWorld.Frames(2);
			Embestida(jefe);
			Input.SetKey(KeyCode.Mouse1, false);
			Assert.Contains("Gram: carga 100 %", Consola("roa_gram"));
			// Un toque suelta el golpe cargado del todo.
			float antes = jefe.GetHealth();
			Toque(KeyCode.Mouse2);
			GameWorld.Frames(18);
			Assert.Equal(Secundario(gram) * 1.6f, antes - jefe.GetHealth(), 0.01);
		}

		[Fact]
		public void CargandoAndaDespacioSinCorrerYMiraAlFrente()
		{
			Empunar("RoA_Gram_1");
			Input.SetKey(KeyCode.Mouse2, true);
			GameWorld.Frames(1);
			Vector3 antes = Jugador.transform.position;
			float aguante = Jugador.GetStamina();
			// De lado y corriendo: sin la carga iría a 7 m/s mirando a la derecha.
			Input.SetKey(KeyCode.D, true);
			Input.SetKey(KeyCode.LeftShift, true);
			GameWorld.Seconds(1f);
			Assert.Equal(4f * 0.3f, Vector3.Distance(antes, Jugador.transform.position), 0.001); // m_speed × CargaVelocidad
			Assert.True(Vector3.Angle(Jugador.transform.forward, Jugador.m_lookDir) < 1f);
			// La carrera que no se da no cuesta aguante.
			Assert.Equal(aguante, Jugador.GetStamina());
		}

		[Fact]
		public void RoaGramMuestraLaCargaDaLaDelParryYCambiaLaPostura()
		{
			Empunar("RoA_Gram_1");
			Animator animador = Jugador.GetComponentInChildren<Animator>();
			try
			{
				// "anim" sin nombre no cambia la postura: muestra la carga.
				Assert.Equal(new[] { "Gram: carga 0 %" }, Consola("roa_gram anim"));
				Assert.Contains("THSwordKrom secundario: animación 'thsword_secondary'", string.Join("\n", Consola("roa_gram anims")));
				Assert.Contains("Gram: postura de carga = 'Sneak'", Consola("roa_gram anim Sneak"));
				Input.SetKey(KeyCode.Mouse2, true);
				GameWorld.Frames(2);
				Assert.True(animador.GetBool("Sneak"));
				Assert.False(animador.GetBool("bow_aim"));
				Input.SetKey(KeyCode.Mouse2, false);
				GameWorld.Frames(2);
				Assert.False(animador.GetBool("Sneak"));
				Assert.Contains("Gram: postura de carga = '(la del .cfg)'", Consola("roa_gram anim auto"));

				Consola("roa_gram parry");
				Assert.Contains("Gram: carga 100 %", Consola("roa_gram"));
			}
			finally
			{
				Consola("roa_gram anim auto");
			}
		}
	}
}
