/*
 * Tests, run in a live game world provided by the EnElMundo base, that the player cannot end up
 * holding two legendary items: ground pickup, every inventory add path, tombstone looting and
 * incineration are checked, plus the ground glow. Each test builds items from cloned ObjectDB
 * prefab data, advances the world through GameWorld, and compares the last HUD message with a
 * localized key. Spawned objects are destroyed in finally blocks so later tests see an unchanged
 * scene.
 */
using System.Globalization;
using System.Linq;
using Host;
using UnityEngine;
using Xunit;

namespace RelicsOfAsgard.Tests
{
	public class ReglasTests : EnElMundo
	{
		static string L(string texto) => Localization.instance.Localize(texto);
		static string UltimoMensaje => MessageHud.instance.m_messages.Last();

		/// <summary>
		/// Cloning gives each test its own ItemData instead of the prefab's instance.
		/// </summary>
		static ItemDrop.ItemData Dato(string prefab) => ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.Clone();

		/// <summary>El objeto tirado en el suelo delante del jugador.</summary>
		static ItemDrop Soltar(string prefab)
		{
			ItemDrop suelo = ItemDrop.DropItem(Dato(prefab), 1, Jugador.transform.position + Jugador.transform.forward, Quaternion.identity);
			// One frame passes before the drop is returned, so tests act on it after the world has
			// updated.
			GameWorld.Frames(1);
			return suelo;
		}

		[Fact]
		public void UnaSegundaLegendariaNoSeRecogeDelSueloYSuObjetoNoSeDestruye()
		{
			Jugador.GetInventory().AddItem("RoA_Gram_1", 1, 1, 0, 0L, "");
			ItemDrop suelo = Soltar("RoA_Tyrfing_1");
			try
			{
				Assert.False(Jugador.Pickup(suelo.gameObject));
				Assert.Equal(L("$roa_msg_no_comparten"), UltimoMensaje);
				Assert.Single(Jugador.GetInventory().GetAllItems());

				// Even an explicit network destroy must leave the refused drop alive; Assert.True
				// uses Unity's bool conversion, which is false once the object is destroyed.
				suelo.GetComponent<ZNetView>().Destroy();
				GameWorld.Frames(1);
				Assert.True(suelo);
			}
			finally
			{
				ZNetScene.instance.Destroy(suelo.gameObject);
			}
		}

		[Fact]
		public void CadaViaDeEntradaRespetaElLimiteSalvoOtroInventarioYLaCarga()
		{
			Inventory inv = Jugador.GetInventory();
			inv.AddItem("RoA_Gram_1", 1, 1, 0, 0L, "");
			ItemDrop.ItemData tyrfing = Dato("RoA_Tyrfing_1");
			// Every overload refuses the second legendary; the string overload on the next lines
			// signals refusal with null instead of false.
			Assert.False(inv.AddItem(tyrfing));
			Assert.False(inv.AddItem(tyrfing, new Vector2i(3, 3)));
			Assert.False(inv.AddItem(tyrfing, 1, 3, 3));
			Assert.False(inv.CanAddItem(tyrfing));
			Assert.Null(inv.AddItem("RoA_Tyrfing_1", 1, 1, 0, 0L, ""));
			// A separate container inventory still accepts it, so the limit applies to the
			// player's inventory.
			Assert.True(new Inventory("cofre", null, 2, 2).AddItem(tyrfing));

			// Un inventario guardado con dos legendarias se carga entero.
			Inventory guardado = new Inventory("guardado", null, 4, 4);
			guardado.AddItem(tyrfing);
			guardado.AddItem(Dato("RoA_Gram_1"));
			// Saving and reloading from the raw bytes mimics loading a stored inventory; sorting
			// the names removes any dependence on slot order.
			ZPackage paquete = new ZPackage();
			guardado.Save(paquete);
			inv.Load(new ZPackage(paquete.GetArray()));
			Assert.Equal(new[] { "RoA_Gram_1", "RoA_Tyrfing_1" }, inv.GetAllItems().Select(i => i.m_dropPrefab.name).OrderBy(n => n));
		}

		[Fact]
		public void AlVaciarUnaTumbaLaLegendariaDeMasSeQuedaYSeAvisaAlFinal()
		{
			GameWorld.Seconds(2f);   // que pase el intervalo entre avisos
			Jugador.GetInventory().AddItem("RoA_Gram_1", 1, 1, 0, 0L, "");
			GameObject go = new GameObject("Player_tombstone");
			Inventory tumba = go.AddComponent<Container>().GetInventory();
			TombStone lapida = go.AddComponent<TombStone>();
			tumba.AddItem(Dato("Wood"));
			tumba.AddItem(Dato("RoA_Tyrfing_1"));
			try
			{
				// Interaction still succeeds: the wood moves to the player and Tyrfing is left as
				// the tombstone's only item.
				Assert.True(lapida.Interact(Jugador, false, false));
				Assert.Equal("$roa_tyrfing_1", tumba.GetAllItems().Single().m_shared.m_name);
				Assert.Equal(1, Jugador.GetInventory().CountItems("$item_wood"));
				Assert.Equal(L("$roa_msg_no_comparten"), UltimoMensaje);
			}
			finally
			{
				Object.Destroy(go);
			}
		}

		[Fact]
		public void ElIncineradorNoQuemaUnaTandaConUnaLegendaria()
		{
			GameObject go = new GameObject("incinerator");
			Container cofre = go.AddComponent<Container>();
			Incinerator incinerador = go.AddComponent<Incinerator>();
			incinerador.m_container = cofre;
			Inventory dentro = cofre.GetInventory();
			dentro.AddItem(Dato("Wood"));
			dentro.AddItem(Dato("RoA_Tyrfing_1"));
			try
			{
				// The whole batch is refused, so even the wood stays; once the legendary is
				// removed, burning empties the container.
				Assert.False(incinerador.OnIncinerate(Jugador));
				Assert.Equal(2, dentro.NrOfItems());
				Assert.Equal(L("$roa_msg_incinerador"), UltimoMensaje);

				dentro.RemoveItem(dentro.GetAllItems().Single(i => i.m_shared.m_name == "$roa_tyrfing_1"));
				Assert.True(incinerador.OnIncinerate(Jugador));
				Assert.Equal(0, dentro.NrOfItems());
			}
			finally
			{
				Object.Destroy(go);
			}
		}

		[Fact]
		public void UnaLegendariaEnElSueloBrillaDelColorDeSuArma()
		{
			ItemDrop tyrfing = Soltar("RoA_Tyrfing_1"), espada = Soltar("SwordIron");
			try
			{
				Light luz = tyrfing.transform.Find("RoA_BrilloSuelo").GetComponent<Light>();
				Assert.True(luz.enabled);
				// The expected colour comes from the same config entry, parsed with the invariant
				// culture so decimal points read the same under any locale.
				float[] color = GameWorld.Plugin.Config.Bind("14 - Efectos", "Color_Tyrfing", "").Value.Split(',')
					.Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
				Assert.Equal(color, new[] { luz.color.r, luz.color.g, luz.color.b });
				// An ordinary sword gets no glow child.
				Assert.Null(espada.transform.Find("RoA_BrilloSuelo"));
			}
			finally
			{
				ZNetScene.instance.Destroy(tyrfing.gameObject);
				ZNetScene.instance.Destroy(espada.gameObject);
			}
		}
	}
}
