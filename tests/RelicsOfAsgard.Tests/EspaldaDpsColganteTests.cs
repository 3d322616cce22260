/*
 * Tests three console or cosmetic features: roa_espalda adjusting and saving a back-hung model,
 * roa_dps measuring only the player's own damage, and the Hrimnir pendant swinging. The espalda
 * test changes the live config entries and restores their original strings in finally. V parses
 * those stored "x,y,z" strings with invariant culture, so saved values are compared independently
 * of the machine's locale.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Host;
using RelicsOfAsgard.Cosmetics;
using UnityEngine;
using Xunit;

namespace RelicsOfAsgard.Tests
{
	public class EspaldaDpsColganteTests : EnElMundo
	{
		static Vector3 V(string texto)
		{
			float[] f = texto.Split(',').Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
			return new Vector3(f[0], f[1], f[2]);
		}

		[Fact]
		public void RoaEspaldaMueveYGiraElModeloColgadoYLoGuarda()
		{
			ConfigEntry<string> posicion = GameWorld.Plugin.Config.Bind("12 - Modelos", "Ydalir_PosicionEspalda", "");
			ConfigEntry<string> giro = GameWorld.Plugin.Config.Bind("12 - Modelos", "Ydalir_GiroEspalda", "");
			string posicion0 = posicion.Value, giro0 = giro.Value;
			try
			{
				Empunar("RoA_Ydalir_1");
				// Hiding the hand items moves the Ydalir model to the attach_back point. Two
				// frames let VisEquipment rebuild it there before it is looked up.
				Jugador.HideHandItems();
				GameWorld.Frames(2);
				Transform modelo = Jugador.GetComponentsInChildren<Transform>(true)
					.Single(t => t.name == "RoA_modelo" && t.parent.name.StartsWith("attach_back"));
				Vector3 antes = modelo.localPosition;
				Quaternion giroAntes = modelo.localRotation;

				Assert.Equal($"Ydalir: PosicionEspalda = {posicion0} · GiroEspalda = {giro0}", Consola("roa_espalda").Single());
				Assert.EndsWith("(guardado y aplicado)", Consola("roa_espalda 0.1 0 0").Single());
				// The offset applies to the live model's local position and is added to the saved
				// value. For example, a saved x of 0.2 becomes 0.3.
				Assert.Equal(antes.x + 0.1f, modelo.localPosition.x, 4);
				Assert.Equal(V(posicion0).x + 0.1f, V(posicion.Value).x, 3);

				Consola("roa_espalda giro 0 90 0");
				// The new rotation must equal the old one followed by 90° about local Y, so the
				// turn is applied on the model's own axes and not the world's.
				Assert.True(Vector3.Distance(giroAntes * Quaternion.Euler(0f, 90f, 0f) * Vector3.forward, modelo.localRotation * Vector3.forward) < 0.001f);
				Assert.Equal(V(giro0).y + 90f, V(giro.Value).y, 3);

				Assert.Equal("No conozco el arma 'Nada'.", Consola("roa_espalda arma Nada 1 2 3").Single());
				// A decimal comma is refused here, unlike roa_efecto, because the arguments are
				// split on spaces and parsed with a dot.
				Assert.Equal("Necesito tres números: x y z (con punto decimal).", Consola("roa_espalda 0,1 0 0").Single());
			}
			finally
			{
				posicion.Value = posicion0;
				giro.Value = giro0;
			}
		}

		[Fact]
		public void RoaDpsMideSoloElDanoDelJugadorEntreDosLlamadas()
		{
			Empunar("SwordIron");
			Character jabali = Criatura();
			Assert.StartsWith("Midiendo daño.", Consola("roa_dps").Single());
			Assert.Equal("Aún no has hecho daño.", Consola("roa_dps ver").Single());

			// Un daño sin atacante a un bicho que aún no hemos golpeado no es nuestro.
			HitData ajeno = new HitData();
			ajeno.m_damage.m_blunt = 10f;
			jabali.Damage(ajeno);
			float salud = jabali.GetHealth();
			Jugador.StartAttack(null, false);
			GameWorld.Seconds(1f);
			float hecho = salud - jabali.GetHealth();
			Assert.True(hecho > 0f);

			List<string> fin = Consola("roa_dps");
			// hecho is formatted with no decimals, the way the report writes the total, and the
			// trailing space keeps 15 from matching 150.
			Assert.Contains($"Daño total {hecho:0} ", fin[1]);
			Assert.Equal("Medición terminada.", fin.Last());
		}

		[Fact]
		public void ElColganteSeBalanceaHaciaFueraYVuelveAlReposo()
		{
			GameObject capucha = new GameObject("capucha");
			Transform colgante = new GameObject("colgante").transform;
			colgante.SetParent(capucha.transform, false);
			HrimnirPendant pendiente = colgante.gameObject.AddComponent<HrimnirPendant>();
			// The tip hangs 0.3 m below the pivot, and local forward is the hood's outside. The
			// pendant is meant to swing only where its tip would leave the hood.
			pendiente.localTip = new Vector3(0f, -0.3f, 0f);
			pendiente.localOutward = Vector3.forward;
			float Angulo() => Vector3.Angle(colgante.rotation * Vector3.down, Vector3.down);
			try
			{
				GameWorld.Frames(1);
				// Hacia su lado de fuera la punta se quedaría dentro: no se mueve.
				for (int i = 0; i < 10; i++)
				{
					capucha.transform.position += Vector3.forward * 0.1f;
					GameWorld.Frames(1);
					Assert.True(Angulo() < 1f);
				}
				float maximo = 0f;
				for (int i = 0; i < 10; i++)
				{
					capucha.transform.position += Vector3.right * 0.1f;
					GameWorld.Frames(1);
					maximo = Mathf.Max(maximo, Angulo());
				}
				// Ten sideways steps of 0.1 m must swing it at least 30° but never more than its
				// maximumAngle, with 0.5° of tolerance.
				Assert.InRange(maximo, 30f, pendiente.maximumAngle + 0.5f);
				GameWorld.Seconds(3f);
				Assert.True(Angulo() < 2f);
			}
			finally
			{
				// Destroying the hood also destroys the pendant parented under it.
				Object.Destroy(capucha);
			}
		}
	}
}
