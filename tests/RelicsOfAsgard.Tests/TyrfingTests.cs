using System;
using Host;
using UnityEngine;
using Xunit;

namespace RelicsOfAsgard.Tests
{
	public class TyrfingTests : EnElMundo, IDisposable
	{
		// Cada prueba empieza descansada: cada tajo pide aguante.
		public void Dispose() => Input.SetKey(KeyCode.Mouse0, false);

		// Un tajo con el clic izquierdo, hasta que acaba el ataque.
		static void Tajo()
		{
			Input.SetKey(KeyCode.Mouse0, true);
			GameWorld.Frames(1);
			Input.SetKey(KeyCode.Mouse0, false);
			GameWorld.Frames(35);
		}

		// Tajos hasta matar a la criatura; devuelve cuántos hicieron falta.
		static int Matar(Character criatura)
		{
			int tajos = 0;
			while (criatura && tajos < 10)
			{
				Tajo();
				tajos++;
			}
			Assert.False(criatura);
			return tajos;
		}

		[Fact]
		public void CadaTajoCuestaVidaYMatarCuraDesdeEtapaCuracion()
		{
			Empunar("RoA_Tyrfing_3");
			Jugador.SetHealth(50f);
			// Cada tajo cuesta el 3 % de la vida máxima (CosteVida); matar devuelve el 10 % (CuracionMatar).
			int tajos = Matar(Criatura());
			Assert.Equal(50f - 3f * tajos + 10f, Jugador.GetHealth(), 0.001);
		}

		[Fact]
		public void AntesDeEtapaCuracionMatarNoCura()
		{
			Empunar("RoA_Tyrfing_2");
			Jugador.SetHealth(50f);
			int tajos = Matar(Criatura());
			Assert.Equal(50f - 3f * tajos, Jugador.GetHealth(), 0.001);
		}

		[Fact]
		public void ElCosteSePagaUnaVezPorTajoYNuncaBajaDeUno()
		{
			Empunar("RoA_Tyrfing_1");
			Character uno = Criatura("Boar", 1.5f), otro = Criatura("Boar", 2f);
			Tajo();
			Assert.True(uno.GetHealth() < 60f && otro.GetHealth() < 60f);
			Assert.Equal(97f, Jugador.GetHealth(), 0.001);

			Jugador.SetHealth(2f);
			Tajo();
			Assert.Equal(1f, Jugador.GetHealth());
		}
	}
}
